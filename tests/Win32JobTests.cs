/*
 * Runs the jobs that read other processes' memory, sockets and open files against real processes:
 * a compiled "cmd" with an executable anonymous page, sleep, python sockets across a network
 * namespace, and shells rewriting a canary. StartCmd compiles CmdSource once into Tmp, and Clean
 * removes that folder. KeepingProgramData wraps jobs that write under ProgramData/ProxSuite and
 * restores the log and canaries. Network namespaces, setpriv and the mount of processes need root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ProxSuitePRO.Engines;
using Xunit;

namespace ProxSuitePRO.Tests
{
    // The jobs that read other processes through the Windows API (the stubs/win32 stand-in here).
    public class Win32JobTests
    {
        // A tiny "cmd" that keeps a private RWX page holding a direct syscall stub: mov eax, 0x18; syscall; ret.
        const string CmdSource = @"#include <string.h>
#include <sys/mman.h>
#include <unistd.h>
int main(void) {
    unsigned char stub[] = { 0xB8, 0x18, 0, 0, 0, 0x0F, 0x05, 0xC3 };
    void *p = mmap(0, 4096, PROT_READ | PROT_WRITE | PROT_EXEC, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    memcpy(p, stub, sizeof stub);
    pause();
}";
        /// <summary>
        /// The runner's PID in the name keeps concurrent test runs from sharing files.
        /// </summary>
        static readonly string Tmp = Path.Combine(Path.GetTempPath(), "pxw32_" + Process.GetCurrentProcess().Id);

        static Process Start(string file, string args, string home = null)
        {
            // The base directory as working directory lets "mono ProxSuitePRO.exe" resolve.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A separate HOME makes the child put its home-folder canaries in a temporary tree.
            if (home != null) psi.EnvironmentVariables["HOME"] = home;
            return Process.Start(psi);
        }

        static Process StartCmd()
        {
            Directory.CreateDirectory(Tmp);
            string exe = Path.Combine(Tmp, "cmd");
            // Compiles only on first use; later calls reuse the binary.
            if (!File.Exists(exe))
            {
                File.WriteAllText(exe + ".c", CmdSource);
                using (var cc = Process.Start("cc", "-o " + exe + " " + exe + ".c")) cc.WaitForExit();
            }
            var p = Start(exe, "");
            // Gives the program time to map and fill its page before a scan.
            Thread.Sleep(300);
            return p;
        }

        /// <summary>
        /// Errors are ignored if the process has already exited; Dispose always runs.
        /// </summary>
        static void End(Process p) { try { p.Kill(); p.WaitForExit(); } catch { } p.Dispose(); }

        static void Clean() { if (Directory.Exists(Tmp)) Directory.Delete(Tmp, true); }

        // The jobs write the live log and canaries under ProgramData; this puts both back as they were.
        static void KeepingProgramData(Action job)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProxSuite");
            string log = Path.Combine(dir, "events.jsonl"), canaries = Path.Combine(dir, "canaries");
            bool hadDir = Directory.Exists(dir), hadCanaries = Directory.Exists(canaries);
            byte[] oldLog = File.Exists(log) ? File.ReadAllBytes(log) : null;
            try { job(); }
            finally
            {
                // If the folder did not exist before, everything the job made is removed.
                if (!hadDir) Directory.Delete(dir, true);
                else
                {
                    if (!hadCanaries && Directory.Exists(canaries)) Directory.Delete(canaries, true);
                    if (oldLog != null) File.WriteAllBytes(log, oldLog); else File.Delete(log);
                }
                Clean();
            }
        }

        [Fact]
        public void DumpRwxWritesTheRwxPagesOfAProcess()
        {
            var cmd = StartCmd();
            try
            {
                string outDir = Path.Combine(Tmp, "dumps");
                string output = Cli.Run("--dump-rwx " + cmd.Id + " " + outDir);
                Assert.Contains("Dumped 1 suspicious memory page(s)", output);
                // Each dump file name carries PID, page address and size.
                byte[] dump = File.ReadAllBytes(Directory.GetFiles(outDir, "dump_pid" + cmd.Id + "_0x*_4KB.bin").Single());
                // The page starts with the seven stub bytes copied in by the C program.
                Assert.Equal(new byte[] { 0xB8, 0x18, 0, 0, 0, 0x0F, 0x05 }, dump.Take(7));
            }
            finally { End(cmd); Clean(); }
        }

        [Fact]
        public void DumpRwxReportsZeroPagesAndUsage()
        {
            var sleeper = Start("sleep", "30");
            // sleep has no unbacked RWX page to dump.
            try { Assert.Contains("Zero unbacked RWX pages found", Cli.Run("--dump-rwx " + sleeper.Id + " " + Path.Combine(Tmp, "none"))); }
            finally { End(sleeper); Clean(); }
            // Without a PID the mode prints its usage line.
            Assert.Contains("Usage: ProxSuitePRO.exe --dump-rwx <PID>", Cli.Run("--dump-rwx"));
        }

        [Fact]
        public void SyscallHunterFindsTheStubInACmdProcess()
        {
            KeepingProgramData(() =>
            {
                var cmd = StartCmd();
                try
                {
                    // Exactly one finding for the cmd process.
                    var hit = CoreEngines.RunDirectSyscallScan().Single(f => f.Pid == cmd.Id);
                    Assert.Equal("CRITICAL", hit.Severity);
                    Assert.StartsWith("cmd (PID: " + cmd.Id + ") @ 0x", hit.Target);
                }
                finally { End(cmd); }
            });
        }

        [Fact]
        public void NetSentinelFlagsPort4444OfAHostInANetworkNamespace()
        {
            // A test host at 10.231.44.2 in its own namespace, joined to this one by a veth pair.
            Func<string, int> ip = a => { using (var p = Start("ip", a)) { p.WaitForExit(); return p.ExitCode; } };
            Process server = null, client = null;
            try
            {
                // Setup steps fail the test early; address and link steps are not checked.
                Assert.Equal(0, ip("netns add pxw32t"));
                Assert.Equal(0, ip("link add pxw32a type veth peer name pxw32b netns pxw32t"));
                ip("addr add 10.231.44.1/30 dev pxw32a"); ip("link set pxw32a up");
                ip("-n pxw32t addr add 10.231.44.2/30 dev pxw32b"); ip("-n pxw32t link set pxw32b up");
                server = Start("ip", "netns exec pxw32t python3 -c \"import socket,time;s=socket.create_server(('10.231.44.2',4444));time.sleep(60)\"");
                // The client retries up to 50 times at 0.1 s, then keeps the connection open for
                // 60 s.
                client = Start("python3", "-c \"import socket,time\nfor i in range(50):\n  try: s=socket.create_connection(('10.231.44.2',4444),1); break\n  except OSError: time.sleep(0.1)\ntime.sleep(60)\"");
                FindingItem hit = null;
                // Polls for up to 5 s because the connection is made asynchronously.
                for (int i = 0; i < 50 && hit == null; i++, Thread.Sleep(100))
                    hit = CoreEngines.RunNetSentinelScan().FirstOrDefault(f => f.Pid == client.Id);
                Assert.NotNull(hit);
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.StartsWith("Remote: 10.231.44.2:4444 (Local :", hit.Details);
            }
            finally
            {
                if (client != null) End(client);
                if (server != null) End(server);
                // Deleting the namespace also removes the veth pair.
                ip("netns del pxw32t");
            }
        }

        [Fact]
        public void CanaryGuardKillsTheProcessRewritingACanary()
        {
            KeepingProgramData(() =>
            {
                string home = Path.Combine(Tmp, "home");
                Directory.CreateDirectory(home);
                // The guard may kill root's processes but not another user's (no CAP_KILL).
                var guard = Start("setpriv", "--bounding-set=-kill mono ProxSuitePRO.exe --arm-canary", home);
                var output = new System.Text.StringBuilder();
                guard.OutputDataReceived += (o, e) => { lock (output) output.AppendLine(e.Data); };
                guard.BeginOutputReadLine();
                // Polls the collected output for up to 10 s.
                Func<string, bool> printed = text => { for (int i = 0; i < 100; i++, Thread.Sleep(100)) lock (output) if (output.ToString().Contains(text)) return true; return false; };
                try
                {
                    Assert.True(printed("ARMED"));
                    // Holds the Documents canary open and keeps rewriting it (the sleeps do not inherit it).
                    var writer = Start("bash", "-c 'exec 3<>\"$HOME/~canary_vault_financials.xlsx\"; while :; do echo x >&3; sleep 0.2 3>&-; done'", home);
                    int pid = writer.Id;
                    // Returns true only if the guard kills the writer within 15 s.
                    bool killed = writer.WaitForExit(15000);
                    End(writer);
                    Assert.True(killed);
                    Assert.True(printed("Terminated process bash (PID: " + pid + ")"));

                    // A locker that cannot be killed is not reported as terminated.
                    var locker = Start("setpriv", "--reuid=65534 --regid=65534 --clear-groups bash -c 'exec 3<\"$HOME/~canary_vault_financials.xlsx\"; exec sleep 30'", home);
                    try
                    {
                        // Lets the locker open the canary first.
                        Thread.Sleep(500);
                        // Clears output so the next match comes from this write.
                        lock (output) output.Clear();
                        File.AppendAllText(Path.Combine(home, "~canary_vault_financials.xlsx"), "x");
                        // The guard reports the generic name and no PID when it could not kill the
                        // holder.
                        Assert.True(printed("Terminated process Unknown Ransomware (PID: Terminated/Blocked)"));
                        Assert.False(locker.HasExited);
                        lock (output) Assert.DoesNotContain("(PID: " + locker.Id + ")", output.ToString());
                    }
                    finally { End(locker); }
                }
                finally { End(guard); }
            });
        }
    }
}
