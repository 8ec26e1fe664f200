/*
 * Hardens the running process against tampering, once per process. EnableSelfDefense applies a
 * restrictive DACL to the process, holds its own assembly file open, and starts a background
 * thread that logs and exits when a debugger is detected. The two status properties record whether
 * the first two steps took effect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using ProxSuitePRO.Engines;

namespace ProxSuitePRO.Security
{
    public static class AntiCrack
    {
        private const int DACL_SECURITY_INFORMATION = 0x4;
        // Everyone is denied PROCESS_TERMINATE (0x1), PROCESS_VM_WRITE (0x20) and
        // PROCESS_SUSPEND_RESUME (0x800); SYSTEM and Administrators keep full access.
        private const string ProcessSddl = "D:(D;;0x821;;;WD)(A;;GA;;;SY)(A;;GA;;;BA)";

        /// <summary>
        /// Guards _armed so that concurrent first calls still arm only once.
        /// </summary>
        private static readonly object _sync = new object();
        private static bool _armed;
        /// <summary>
        /// Stored in a static field and never closed, so the file handle lasts as long as the
        /// process.
        /// </summary>
        private static FileStream _binaryLock;
        private static Thread _watchdog;

        public static bool IsDaclProtected { get; private set; }
        public static bool IsBinaryLocked { get; private set; }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetKernelObjectSecurity(IntPtr handle, int securityInformation, byte[] securityDescriptor);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        /// <summary>
        /// Arms once: hardens this process's DACL, holds the executable open so it cannot be
        /// replaced or deleted, and starts the debugger watchdog. Later calls do nothing.
        /// </summary>
        public static void EnableSelfDefense()
        {
            lock (_sync)
            {
                if (_armed) return;
                // Set before any step runs, so a step that fails is never retried by a later call.
                _armed = true;

                try
                {
                    var sd = new RawSecurityDescriptor(ProcessSddl);
                    byte[] binary = new byte[sd.BinaryLength];
                    // SetKernelObjectSecurity takes the descriptor in its binary self-relative
                    // form, which GetBinaryForm produces.
                    sd.GetBinaryForm(binary, 0);
                    // Only the DACL part is applied; a false return or any exception leaves
                    // IsDaclProtected false.
                    IsDaclProtected = SetKernelObjectSecurity(Process.GetCurrentProcess().Handle, DACL_SECURITY_INFORMATION, binary);
                }
                catch { IsDaclProtected = false; }

                try
                {
                    // Sharing only read access makes other opens for writing or deleting fail
                    // while this stream stays open.
                    _binaryLock = new FileStream(typeof(AntiCrack).Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read);
                    IsBinaryLocked = true;
                }
                catch { IsBinaryLocked = false; }

                // As a background thread it never keeps the process alive by itself.
                _watchdog = new Thread(WatchForDebugger) { IsBackground = true, Name = "ProxSuite Debugger Watchdog" };
                _watchdog.Start();
            }
        }

        private static void WatchForDebugger()
        {
            while (true)
            {
                bool remote = false;
                // If the call throws, remote stays false and only Debugger.IsAttached can trigger
                // the exit.
                try { CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref remote); } catch { }
                if (Debugger.IsAttached || remote)
                {
                    int pid = Process.GetCurrentProcess().Id;
                    // The finding is written to the live log before the exit so that the event is
                    // recorded.
                    SiemLogWriter.AppendToLiveLog(new FindingItem
                    {
                        Module = "Self-Defense Engine",
                        Severity = "CRITICAL",
                        Target = "ProxSuitePRO.exe (PID: " + pid + ")",
                        Details = "DEBUGGER ATTACHED to the protected process! Tampering attempt blocked, process terminated.",
                        Pid = pid
                    });
                    // Ends the whole process with exit code 3 right after logging.
                    Environment.Exit(3);
                }
                // Checking every 500 ms means an attached debugger may run for up to about half a
                // second before the exit.
                Thread.Sleep(500);
            }
        }
    }
}
