/*
 * Picks how the program runs from its first command-line argument. An autoscan argument runs a
 * fixed set of CoreEngines scans with no console output, then writes an HTML report and dispatches
 * the findings. Any other argument first attaches to the parent console and then runs one of the
 * console modes. With no argument, or with one that matches no mode, the GUI dashboard starts.
 * Every console mode follows the same path: engines return lists of FindingItem, which
 * RunSingleModuleCli or RunCliScan print and colour by the exact Severity string. The daemon and
 * canary modes instead loop forever after starting background guards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ProxSuitePRO.Engines;
using ProxSuitePRO.Security;

namespace ProxSuitePRO.UI
{
    internal static class Program
    {
        /// <summary>
        /// These are the Win32 constants: -1 tells AttachConsole to use the parent process's
        /// console, and -11 and -12 select the standard output and standard error handles for
        /// GetStdHandle.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        private const int STD_OUTPUT_HANDLE = -11;
        private const int STD_ERROR_HANDLE = -12;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why the attach failed, for
        /// example when the parent has no console.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        /// <summary>
        /// Sends Console.Out and Console.Error to the parent process's console, so console modes
        /// print into the terminal that launched the program. If AttachConsole fails, or no output
        /// handle comes back, nothing changes and Console writes keep their previous targets.
        /// </summary>
        private static void RebindConsole()
        {
            if (AttachConsole(ATTACH_PARENT_PROCESS))
            {
                // The handle is fetched after attaching, so it belongs to the parent's console
                // rather than to any handle the process started with.
                IntPtr h = GetStdHandle(STD_OUTPUT_HANDLE);
                if (h != IntPtr.Zero)
                {
                    // ownsHandle is false, so disposing or finalizing the wrapper never closes the
                    // console's output handle.
                    Microsoft.Win32.SafeHandles.SafeFileHandle sfh = new Microsoft.Win32.SafeHandles.SafeFileHandle(h, false);
                    System.IO.FileStream fs = new System.IO.FileStream(sfh, FileAccess.Write);
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(fs, Encoding.Default);
                    // The writer is never disposed. Without AutoFlush, text still buffered when
                    // Main returns would never reach the console.
                    sw.AutoFlush = true;
                    Console.SetOut(sw);
                    // Both streams share one writer, so error text goes to the same standard
                    // output handle and appears in order with normal output.
                    Console.SetError(sw);
                }
            }
        }

        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded COM apartment. Without
        /// STAThread, dialogs and drag-drop in the dashboard can fail.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 0. SILENT BACKGROUND SCHEDULED TASK SCAN
            if (args != null && args.Length > 0)
            {
                // Only args[0] selects the mode, and the invariant lower-casing makes "/AutoScan"
                // and "--SCAN" match. Later arguments are parameters of the chosen mode.
                string cmd = args[0].ToLowerInvariant();
                // This branch is checked before RebindConsole, so a scheduled run never touches a
                // console and never reaches the GUI.
                if (cmd == "/autoscan" || cmd == "--autoscan")
                {
                    // The whole branch sits in one try. An exception from any engine stops the
                    // remaining scans and also skips the report and the dispatch, and the process
                    // still exits quietly.
                    try
                    {
                        List<FindingItem> findings = new List<FindingItem>();
                        findings.AddRange(CoreEngines.RunMemGuardScan());
                        findings.AddRange(CoreEngines.RunDefenderAndHostsScan());
                        findings.AddRange(CoreEngines.AuditOsHardening());
                        findings.AddRange(CoreEngines.RunThreatScoreScan());
                        findings.AddRange(CoreEngines.RunThreatIntelCorrelation());
                        findings.AddRange(CoreEngines.RunNetSentinelScan());
                        findings.AddRange(CoreEngines.RunLolbasCommandLineScan());
                        findings.AddRange(CoreEngines.RunDnsCacheDgaScan());
                        // Passes null as the rules directory, as RunCliScan does.
                        findings.AddRange(CoreEngines.RunYaraScan(null));
                        findings.AddRange(CoreEngines.RunProcessTreeBehaviorScan());
                        findings.AddRange(CoreEngines.RunEtwProcessEventAudit());
                        // The "AutoScan" label and the hardware id go into the report. The
                        // returned report path is not used here, unlike in the --html flag.
                        CoreEngines.ExportExecutiveHtmlReport(findings, CGAuthEngine.GetHardwareId(), "AutoScan");
                        SiemDispatcher.DispatchFindings(findings);
                    }
                    catch { }
                    return;
                }

                // CLI MODES
                RebindConsole();
                // The checks below are a chain of exact comparisons, and the first match returns.
                // An argument that matches none falls through to the GUI boot with the console
                // already attached.
                if (cmd == "--help" || cmd == "-h" || cmd == "/?")
                {
                    PrintCliHelp();
                    return;
                }
                if (cmd == "--version" || cmd == "-v")
                {
                    Console.WriteLine("\n[+] ProxSuite Community Edition v3.0 (MIT License - 100% Free & Open Source)");
                    Console.WriteLine("[+] 45-in-1 Windows Native x64 EDR, Live Memory Forensics & SIEM Command Center");
                    Console.WriteLine("[+] GitHub: https://code.example/ProxSuite-PRO\n");
                    return;
                }
                // Expects a PID in args[1] and an optional output directory in args[2]. For
                // "--dump-rwx 8412 C:\dumps", pid is 8412 and outDir is "C:\dumps". Without the
                // third argument, outDir is null and DumpProcessRwxMemory chooses the location.
                if (cmd == "--dump-rwx" || cmd == "-d")
                {
                    if (args.Length < 2)
                    {
                        Console.WriteLine("\n[!] Usage: ProxSuitePRO.exe --dump-rwx <PID> [output_directory]\n");
                        return;
                    }
                    int pid;
                    // TryParse rejects non-numeric input such as "abc" before any process is
                    // touched.
                    if (!int.TryParse(args[1], out pid))
                    {
                        Console.WriteLine("\n[!] Invalid PID: " + args[1] + "\n");
                        return;
                    }
                    string outDir = args.Length >= 3 ? args[2] : null;
                    Console.WriteLine($"\n[*] Searching unbacked RWX memory regions in PID {pid}...");
                    // The result is the list of written dump paths. An empty list is the only
                    // failure signal the engine gives this branch, which is why the message below
                    // names several possible causes.
                    List<string> dumps = CoreEngines.DumpProcessRwxMemory(pid, outDir);
                    if (dumps.Count > 0)
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine($"[✓] Success! Dumped {dumps.Count} suspicious memory page(s):");
                        Console.ResetColor();
                        foreach (string d in dumps) Console.WriteLine("  -> " + d);
                    }
                    else
                    {
                        Console.WriteLine("[i] Zero unbacked RWX pages found (or PID terminated / access denied).");
                    }
                    Console.WriteLine();
                    return;
                }
                // The whole args array is passed on, so RunCliScan can find --json, --siem and
                // --html after the mode argument.
                if (cmd == "--scan" || cmd == "-s")
                {
                    RunCliScan(args);
                    return;
                }
                if (cmd == "--lolbas")
                {
                    // The engine runs here, while the argument is evaluated, before
                    // RunSingleModuleCli prints its "Running" header. The header therefore appears
                    // only after the scan has finished.
                    RunSingleModuleCli("LOLBAS Command Hunter", CoreEngines.RunLolbasCommandLineScan());
                    return;
                }
                if (cmd == "--dns")
                {
                    RunSingleModuleCli("DNS Cache & DGA Sentinel", CoreEngines.RunDnsCacheDgaScan());
                    return;
                }
                if (cmd == "--yara")
                {
                    // The optional rules directory is args[1]. When it is absent, null goes to
                    // RunYaraScan.
                    string yDir = args.Length >= 2 ? args[1] : null;
                    RunSingleModuleCli("YARA Signature Scanner", CoreEngines.RunYaraScan(yDir));
                    return;
                }
                if (cmd == "--proctree")
                {
                    RunSingleModuleCli("Process Tree Behavioral Hunter", CoreEngines.RunProcessTreeBehaviorScan());
                    return;
                }
                if (cmd == "--etw")
                {
                    RunSingleModuleCli("ETW Event-Driven Guard", CoreEngines.RunEtwProcessEventAudit());
                    return;
                }
                if (cmd == "--canary" || cmd == "--ransomware")
                {
                    RunSingleModuleCli("Ransomware Canary Sentinel", CoreEngines.RunRansomwareCanaryAudit());
                    return;
                }
                if (cmd == "--syscalls")
                {
                    RunSingleModuleCli("Direct Syscall Hunter", CoreEngines.RunDirectSyscallScan());
                    return;
                }
                if (cmd == "--lsass-guard")
                {
                    RunSingleModuleCli("LSASS Credential Shield", CoreEngines.RunLsassCredentialShieldAudit());
                    return;
                }
                if (cmd == "--usb" || cmd == "--usb-scan")
                {
                    RunSingleModuleCli("USB Sentinel & Auto-Vaccine", CoreEngines.RunUsbSentinelScan());
                    return;
                }
                if (cmd == "--disinfect-usb" || cmd == "--unhide")
                {
                    // The optional args[1] limits disinfection to that drive. Null is also what
                    // --scan and --school-mode pass.
                    string usbDriveOnly = args.Length >= 2 ? args[1] : null;
                    RunSingleModuleCli("LNK Worm Disinfector & File Unhider", CoreEngines.DisinfectUsbDrive(usbDriveOnly));
                    return;
                }
                if (cmd == "--usb-block-exec")
                {
                    RunSingleModuleCli("USB Execution Blocker", CoreEngines.RunUsbExecutionAudit());
                    return;
                }
                // Without admin rights, the program relaunches itself with the same argument
                // through the "runas" verb, which shows the UAC prompt, and this instance returns
                // at once without waiting. UseShellExecute must be true, or the Verb is ignored.
                if (cmd == "--install-startup")
                {
                    if (!MainDashboardForm.IsRunningAsAdmin())
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[!] Requesting Administrator privileges (UAC prompt)...");
                        Console.ResetColor();
                        try
                        {
                            System.Diagnostics.ProcessStartInfo elevInfo = new System.Diagnostics.ProcessStartInfo()
                            {
                                FileName = Application.ExecutablePath,
                                Arguments = "--install-startup",
                                Verb = "runas",
                                UseShellExecute = true
                            };
                            // If the user declines the prompt, Process.Start throws, and the catch
                            // prints the exception message.
                            System.Diagnostics.Process.Start(elevInfo);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[!] Elevation denied: " + ex.Message);
                        }
                        return;
                    }
                    string msg;
                    // InstallToStartup fills msg on both outcomes, so the same variable holds
                    // either the success text or the error text.
                    if (MainDashboardForm.InstallToStartup(out msg))
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("\n[+] SUCCESS: " + msg + "\n");
                        Console.ResetColor();
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("\n[!] ERROR: " + msg + "\n");
                        Console.ResetColor();
                    }
                    return;
                }
                if (cmd == "--uninstall-startup")
                {
                    string msg;
                    // Only the text returned through msg is shown, and it is always printed in
                    // green.
                    MainDashboardForm.UninstallFromStartup(out msg);
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\n[+] " + msg + "\n");
                    Console.ResetColor();
                    return;
                }
                // Headless mode never returns. Both guards report through callbacks that write
                // CRITICAL findings to the live log, and the infinite loop keeps the process alive
                // for them.
                if (cmd == "--silent" || cmd == "--background")
                {
                    // Headless background protection daemon mode
                    CoreEngines.StartCanaryGuard((alert, pid) => {
                        // The callback gets the alert text and the PID, and wraps them in a
                        // FindingItem with a fixed module, severity and target so the live log
                        // gets a uniform record.
                        SiemLogWriter.AppendToLiveLog(new FindingItem { Module = "Ransomware Canary Sentinel", Severity = "CRITICAL", Target = "System Storage", Details = alert, Pid = pid });
                    });
                    CoreEngines.StartEtwRealtimeGuard((alert, pid) => {
                        SiemLogWriter.AppendToLiveLog(new FindingItem { Module = "ETW Event-Driven Guard", Severity = "CRITICAL", Target = "Kernel Telemetry", Details = alert, Pid = pid });
                    });
                    // These two one-off scans run once at start. Their returned finding lists are
                    // discarded in this mode.
                    CoreEngines.RunSchoolEndpointDisinfectScan();
                    CoreEngines.RunUsbSentinelScan();
                    // Every 5000 ms RunUsbExecutionAudit runs again, so drives inserted after
                    // start are also checked. Its result is discarded as well.
                    while (true)
                    {
                        Thread.Sleep(5000);
                        CoreEngines.RunUsbExecutionAudit();
                    }
                }
                // Runs the host immunizer, then the USB execution audit, then LNK disinfection on
                // all drives (null drive). Each prints as its own block.
                if (cmd == "--school-mode" || cmd == "--disinfect-host")
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine("\n[*] [SCHOOL DEFENSE SUITE] Sanitizing Host & Disinfecting USB Subsystem...\n");
                    Console.ResetColor();
                    RunSingleModuleCli("School Endpoint Immunizer", CoreEngines.RunSchoolEndpointDisinfectScan());
                    RunSingleModuleCli("USB Execution Blocker", CoreEngines.RunUsbExecutionAudit());
                    RunSingleModuleCli("LNK Worm Disinfector", CoreEngines.DisinfectUsbDrive(null));
                    return;
                }
                if (cmd == "--arm-canary")
                {
                    // Alerts are printed in red. The PID the guard passes is not used by this
                    // callback.
                    CoreEngines.StartCanaryGuard((alert, pid) => {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("\n" + alert);
                        Console.ResetColor();
                    });
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\n[+] Autonomous Ransomware Canary Guard ARMED in background. Press Ctrl+C to exit.\n");
                    Console.ResetColor();
                    while (true) Thread.Sleep(1000);
                }
                if (cmd == "--anti-tamper")
                {
                    // EnableSelfDefense is called in this process, which returns right after the
                    // message is printed.
                    AntiCrack.EnableSelfDefense();
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\n[✓] Anti-Tamper Shield Armed: Process DACL hardened, executable locked, debugger watchdog active.\n");
                    Console.ResetColor();
                    return;
                }
            }

            // 1. DEFAULT GUI DASHBOARD BOOT
            Application.EnableVisualStyles();
            // This must come before the first window is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the dashboard form closes, and then Main ends.
            Application.Run(new MainDashboardForm());
        }

        /// <summary>
        /// Prints fixed usage text. Its list of switches must be edited by hand whenever the
        /// comparison chain in Main changes.
        /// </summary>
        private static void PrintCliHelp()
        {
            Console.WriteLine(@"
=============================================================================
  PROXSUITE COMMUNITY EDITION v3.0 [Open Source - MIT License]
  45-in-1 Native x64 Windows EDR & USB Endpoint Shield, Ransomware Auto-Kill & Forensics Command Center
  GitHub: https://code.example/ProxSuite-PRO
=============================================================================

USAGE:
  ProxSuitePRO.exe                      Boot GUI Dashboard (Default)
  ProxSuitePRO.exe --scan [options]     Run full 45-engine terminal forensic scan
  ProxSuitePRO.exe --dump-rwx <PID>     Extract unbacked RWX shellcode from PID to disk
  ProxSuitePRO.exe --lolbas             Run WMI MITRE ATT&CK LOLBAS command audit
  ProxSuitePRO.exe --dns                Run DNS Cache & DGA/Tunneling sentinel
  ProxSuitePRO.exe --yara [rules_dir]   Run YARA signature scan on process RAM & disk
  ProxSuitePRO.exe --proctree           Hunt malicious process parent-child execution chains
  ProxSuitePRO.exe --etw                Display ETW event-driven sentinel status
  ProxSuitePRO.exe --canary             Run autonomous ransomware canary audit & status
  ProxSuitePRO.exe --arm-canary         Run live background ransomware canary sentinel
  ProxSuitePRO.exe --syscalls           Hunt unbacked direct syscalls (Hell's Gate/SysWhispers)
  ProxSuitePRO.exe --lsass-guard        Audit LSASS credential dumping attempts (MiniDump/comsvcs)
  ProxSuitePRO.exe --usb                Audit and immunize connected removable drives
  ProxSuitePRO.exe --disinfect-usb      Purge .LNK shortcut worms & restore all hidden user files
  ProxSuitePRO.exe --usb-block-exec     Block all binary execution directly from USB drives
  ProxSuitePRO.exe --school-mode        Full school/smartboard immunizer (cleans host + USBs)
  ProxSuitePRO.exe --install-startup    Install to Windows Startup with elevated UAC permissions
  ProxSuitePRO.exe --uninstall-startup  Remove ProxSuite from Windows Startup
  ProxSuitePRO.exe --silent             Run headless background protection daemon on boot
  ProxSuitePRO.exe --anti-tamper        Arm process DACL security & binary lock
  ProxSuitePRO.exe --scan --siem <file> Export findings to SIEM ECS/Wazuh format
  ProxSuitePRO.exe --version            Show version and license info
  ProxSuitePRO.exe --help               Show this help message

SCAN OPTIONS:
  --json <file.json>                    Export full telemetry findings to JSON
  --html                                Generate and open 1-Click HTML5 Dashboard

EXAMPLES:
  ProxSuitePRO.exe --scan
  ProxSuitePRO.exe --scan --json audit.json --html
  ProxSuitePRO.exe --dump-rwx 8412 C:\malware_dumps
");
        }

        /// <summary>
        /// Runs every engine one after another into a single list, prints severity totals, lists
        /// CRITICAL and HIGH findings in detail, and then handles the export flags. Each progress
        /// label uses Write so that "Done." lands on the same line once that step's engines return.
        /// </summary>
        private static void RunCliScan(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(@"
  _____                  _____       _ _        
 |  __ \                / ____|     (_) |       
 | |__) | __ _____  __ | (___  _   _ _| |_ ___  
 |  ___/ '__/ _ \ \/ /  \___ \| | | | | __/ _ \ 
 | |   | | | (_) >  <   ____) | |_| | | ||  __/ 
 |_|   |_|  \___/_/\_\ |_____/ \__,_|_|\__\___| 
 ⚡ 45-in-1 Windows EDR & USB Endpoint Shield (v3.5 MIT)
");
            Console.ResetColor();
            Console.WriteLine("[*] Initializing forensic engines...");
            // Every engine appends to this list, and the correlation step, the totals and every
            // export read it.
            List<FindingItem> all = new List<FindingItem>();

            Console.Write("[*] [1/8] Memory Guard & HollowHunter (RWX Shellcode)... ");
            all.AddRange(CoreEngines.RunMemGuardScan());
            all.AddRange(CoreEngines.RunHollowHunterScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [2/8] EvasionHunter & LSASS Deep Shield... ");
            all.AddRange(CoreEngines.RunModuleStompAndGhostScan());
            all.AddRange(CoreEngines.RunLsassDeepShieldScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [3/8] Kernel ETW-TI & Driver Integrity... ");
            all.AddRange(CoreEngines.RunKernelEtwTiAudit());
            all.AddRange(CoreEngines.RunDriverRadarScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [4/8] LOLBAS & Suspicious Command-Line Hunter... ");
            all.AddRange(CoreEngines.RunLolbasCommandLineScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [5/8] DNS Cache & DGA Sentinel... ");
            all.AddRange(CoreEngines.RunDnsCacheDgaScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [6/8] Pure C# YARA Signature Scanner... ");
            all.AddRange(CoreEngines.RunYaraScan(null));
            Console.WriteLine("Done.");

            Console.Write("[*] [7/8] Process Attack Tree & Ancestry Hunter... ");
            all.AddRange(CoreEngines.RunProcessTreeBehaviorScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [8/11] ETW Event-Driven Real-Time Guard... ");
            all.AddRange(CoreEngines.RunEtwProcessEventAudit());
            Console.WriteLine("Done.");

            Console.Write("[*] [9/11] Ransomware Canary & VSS Fortress... ");
            all.AddRange(CoreEngines.RunRansomwareCanaryAudit());
            Console.WriteLine("Done.");

            Console.Write("[*] [10/11] Direct Syscall Hunter (Hell's Gate/SysWhispers)... ");
            all.AddRange(CoreEngines.RunDirectSyscallScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [11/15] LSASS Credential Theft Shield & MiniDump Interceptor... ");
            all.AddRange(CoreEngines.RunLsassCredentialShieldAudit());
            Console.WriteLine("Done.");

            Console.Write("[*] [12/15] USB Sentinel & Removable Storage Immunizer... ");
            all.AddRange(CoreEngines.RunUsbSentinelScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [13/15] LNK Shortcut Worm & Hidden File Unhider... ");
            all.AddRange(CoreEngines.DisinfectUsbDrive(null));
            Console.WriteLine("Done.");

            Console.Write("[*] [14/15] Removable Drive Execution Blocker (Zero-Trust)... ");
            all.AddRange(CoreEngines.RunUsbExecutionAudit());
            Console.WriteLine("Done.");

            Console.Write("[*] [15/15] School Endpoint & Host Spreader Immunizer... ");
            all.AddRange(CoreEngines.RunSchoolEndpointDisinfectScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [6/8] NetSentinel & abuse.ch C2 Radar... ");
            all.AddRange(CoreEngines.RunNetSentinelScan());
            all.AddRange(CoreEngines.RunThreatIntelCorrelation());
            Console.WriteLine("Done.");

            Console.Write("[*] [7/8] ThreatScore Live Behavioral Scoring... ");
            all.AddRange(CoreEngines.RunThreatScoreScan());
            Console.WriteLine("Done.");

            Console.Write("[*] [8/8] Cross-Engine Behavioral Correlation... ");
            // Correlation is fed the findings of all earlier engines, so it must stay last. Its
            // argument is evaluated fully before AddRange changes the list.
            all.AddRange(CoreEngines.RunBehavioralCorrelation(all));
            Console.WriteLine("Done.\n");

            // Severity is matched by exact, case-sensitive string. A finding with any other value,
            // or different casing, counts toward none of the four totals.
            int crit = all.Count(f => f.Severity == "CRITICAL");
            int high = all.Count(f => f.Severity == "HIGH");
            int med = all.Count(f => f.Severity == "MEDIUM");
            int clean = all.Count(f => f.Severity == "CLEAN");

            Console.WriteLine("=============================================================================");
            // CRITICAL shows red when above zero and green at zero. HIGH shows yellow when above
            // zero and gray at zero.
            Console.ForegroundColor = crit > 0 ? ConsoleColor.Red : ConsoleColor.Green;
            Console.Write($" CRITICAL: {crit} ");
            Console.ForegroundColor = high > 0 ? ConsoleColor.Yellow : ConsoleColor.Gray;
            Console.Write($"| HIGH: {high} ");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write($"| MEDIUM: {med} ");
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"| CLEAN/VERIFIED: {clean}");
            Console.ResetColor();
            Console.WriteLine("=============================================================================\n");

            // Only CRITICAL and HIGH findings are listed, in the order the engines returned them.
            List<FindingItem> threats = all.Where(f => f.Severity == "CRITICAL" || f.Severity == "HIGH").ToList();
            if (threats.Count > 0)
            {
                foreach (var t in threats)
                {
                    Console.ForegroundColor = t.Severity == "CRITICAL" ? ConsoleColor.Red : ConsoleColor.Yellow;
                    Console.Write($"[{t.Severity}] ");
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.Write($"{t.Module} -> {t.Target}");
                    // The PID suffix is printed only for positive values, so a zero PID leaves the
                    // line as module and target alone.
                    if (t.Pid.Value > 0) Console.Write($" (PID: {t.Pid.Value})");
                    Console.WriteLine();
                    Console.ForegroundColor = ConsoleColor.Gray;
                    Console.WriteLine("  " + t.Details);
                    Console.ResetColor();
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[✓] Zero critical or high-risk threats detected on this host.");
                Console.ResetColor();
            }

            // Export flags
            for (int i = 0; i < args.Length; i++)
            {
                // A trailing --json or --siem with no path after it is skipped silently, because
                // of the bounds check.
                if (args[i] == "--json" && i + 1 < args.Length)
                {
                    string fp = args[i + 1];
                    CoreEngines.ExportFindingsToJson(all, fp);
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\n[✓] Telemetry exported to JSON: " + fp);
                    Console.ResetColor();
                }
                if (args[i] == "--siem" && i + 1 < args.Length)
                {
                    string fp = args[i + 1];
                    CoreEngines.ExportFindingsToSiemJson(all, fp);
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\n[✓] SIEM ECS/Wazuh Telemetry exported: " + fp);
                    Console.ResetColor();
                }
                if (args[i] == "--html")
                {
                    // The report path comes back from the exporter, so the location is decided
                    // there, not by a command-line value.
                    string fp = CoreEngines.ExportExecutiveHtmlReport(all, CGAuthEngine.GetHardwareId(), "Community Edition (MIT)");
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("[✓] Executive HTML Dashboard exported: " + fp);
                    Console.ResetColor();
                    // The report is opened through Process.Start. A failure to open it is ignored,
                    // and the path printed above is left for the user.
                    try { Process.Start(fp); } catch { }
                }
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Prints a header, then one line per finding. CRITICAL shows red, HIGH yellow, and any
        /// other severity green, MEDIUM included. An empty list prints only the header and a blank
        /// line. The engine has already run by the time this is called.
        /// </summary>
        private static void RunSingleModuleCli(string name, List<FindingItem> items)
        {
            Console.WriteLine($"\n[*] Running [{name}]...");
            foreach (var f in items)
            {
                // Only the severity tag is coloured, and ResetColor runs before the target and
                // details so they keep the default colour.
                Console.ForegroundColor = f.Severity == "CRITICAL" ? ConsoleColor.Red : (f.Severity == "HIGH" ? ConsoleColor.Yellow : ConsoleColor.Green);
                Console.Write($"[{f.Severity}] ");
                Console.ResetColor();
                Console.WriteLine($"{f.Target}: {f.Details}");
            }
            Console.WriteLine();
        }
    }
}
