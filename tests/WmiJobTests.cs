/*
 * Each test starts a harmless sleeping process whose command line imitates a suspicious tool
 * invocation, runs a detection routine, and checks that the finding names that pid. Dummy starts
 * the process and waits until /proc shows the new command line. CleanUp kills the process and
 * removes its entries from the live log, so later runs do not see them. The ETW test registers a
 * callback instead and waits for an alert that carries the dummy's pid.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ProxSuitePRO.Engines;
using Xunit;

namespace ProxSuitePRO.Tests
{
    // Jobs that read processes through WMI Win32_Process (the stubs/wmi stand-in under Mono).
    public class WmiJobTests
    {
        // A sleeping dummy whose command line (argv[0] via exec -a) starts with the given text.
        static Process Dummy(string commandLine)
        {
            var p = Process.Start(new ProcessStartInfo("bash", "-c \"exec -a '" + commandLine + "' sleep 60\"") { UseShellExecute = false });
            // Polls at most 100 times at 50 ms, about five seconds, because argv changes only once
            // bash execs sleep. After that it returns the process even if the text never matched.
            for (int i = 0; i < 100 && !File.ReadAllText("/proc/" + p.Id + "/cmdline").StartsWith(commandLine); i++) Thread.Sleep(50);
            return p;
        }

        // Kills the dummy and takes the lines the job wrote for it back out of the live log.
        static void CleanUp(Process p)
        {
            if (p == null) return;
            try { p.Kill(); } catch { }
            string log = SiemLogWriter.GetLiveLogPath();
            // The trailing comma in the match keeps pid 12 from also removing lines for pid 123.
            if (File.Exists(log)) File.WriteAllLines(log, File.ReadAllLines(log).Where(l => !l.Contains("\"pid\":" + p.Id + ",")), Encoding.UTF8);
        }

        [Fact]
        public void LsassShieldKillsComsvcsMiniDump()
        {
            var p = Dummy("rundll32.exe C:\\Windows\\System32\\comsvcs.dll, MiniDump 624 C:\\t\\l.dmp full");
            try
            {
                // Single throws if the audit reports no finding, or more than one, for this pid.
                var hit = CoreEngines.RunLsassCredentialShieldAudit().Single(f => f.Pid == p.Id);
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.Contains("comsvcs.dll", hit.Details);
                // The dummy would sleep 60 seconds, so exiting within five shows that the audit
                // killed it.
                Assert.True(p.WaitForExit(5000));
            }
            finally { CleanUp(p); }
        }

        [Fact]
        public void CanaryAuditKillsShadowCopyWipe()
        {
            // Only canary paths missing before the test are recorded, so the finally block deletes
            // files created during the run and leaves existing ones.
            var canaries = CoreEngines.GetCanaryFilePaths().Where(c => !File.Exists(c)).ToList();
            var p = Dummy("vssadmin.exe delete shadows /all /quiet");
            try
            {
                var hit = CoreEngines.RunRansomwareCanaryAudit().Single(f => f.Pid == p.Id);
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.Contains("vssadmin.exe delete shadows", hit.Details);
                Assert.True(p.WaitForExit(5000));
            }
            finally { CleanUp(p); canaries.ForEach(File.Delete); }
        }

        [Fact]
        public void EtwGuardAlertsOnNewEncodedPowerShell()
        {
            var alerts = new BlockingCollection<int>();
            Assert.True(CoreEngines.StartEtwRealtimeGuard((msg, pid) => alerts.Add(pid)));
            // Declared outside try so finally can reach it; CleanUp returns early on null if Dummy
            // throws.
            Process p = null;
            try
            {
                p = Dummy("powershell.exe -nop -enc SQBFAFgA");
                int pid = 0;
                // Alerts for other pids are discarded. If a ten-second take times out, pid becomes
                // 0 and the assertion below fails.
                while (pid != p.Id && alerts.TryTake(out pid, 10000)) { }
                Assert.Equal(p.Id, pid);
                Assert.Contains(File.ReadAllLines(SiemLogWriter.GetLiveLogPath()), l => l.Contains("\"pid\":" + p.Id + ",") && l.Contains("ETW Real-Time Guard"));
            }
            finally { CoreEngines.StopEtwRealtimeGuard(); CleanUp(p); }
        }
    }
}
