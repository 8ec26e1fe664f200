/*
 * Covers response and reporting: threat scoring of a live process tree, the quarantine vault round
 * trip, VirusTotal guards, JSON and SIEM exports, the webhook dispatcher, the autoscan, the live
 * event log, ransomware canaries, USB disinfection and school mode. Many tests touch shared
 * machine state: the ProgramData/ProxSuite folder, the quarantine directory, the static
 * SiemDispatcher webhook URL, environment variables and Mono's registry tree under HOME. Each test
 * saves what it changes and puts it back in finally. F builds a finding with Details "d", Pid 7
 * and a Target derived from the severity, which the JSON checks read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using ProxSuitePRO.Engines;
using Xunit;

namespace ProxSuitePRO.Tests
{
    public class ResponseAndReportingTests
    {
        /// <summary>
        /// JavaScriptSerializer yields Dictionary&lt;string, object&gt; for objects, object[] for
        /// arrays and boxed int for small integers, which the casts and the boxed-int comparisons
        /// below rely on.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static string TempDir(string tag) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), tag + "-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The "t-" + severity target lets a check tell which finding was written.
        /// </summary>
        private static FindingItem F(string module, string sev) => new FindingItem { Module = module, Severity = sev, Target = "t-" + sev, Details = "d", Pid = 7 };

        [Fact]
        public void ThreatScoreFlagsAChildOfCmdWithSusParent()
        {
            string dir = TempDir("ts");
            string cmd = Path.Combine(dir, "cmd");
            File.Copy("/bin/sh", cmd);
            // sh copied as "cmd" gives the parent that name; the trailing `; :` keeps sh from
            // exec-ing sleep, so sleep stays its child.
            var shell = Process.Start(new ProcessStartInfo(cmd, "-c \"sleep 60; :\"") { UseShellExecute = false });
            int child = 0;
            try
            {
                System.Threading.Thread.Sleep(400);
                // This /proc file lists child PIDs separated by spaces; the first is sleep. The
                // 400 ms wait before it lets the fork happen.
                child = int.Parse(File.ReadAllText("/proc/" + shell.Id + "/task/" + shell.Id + "/children").Trim().Split(' ')[0]);
                // Single requires exactly one scored row for the sleep process.
                var hit = CoreEngines.RunThreatScoreScan().Single(f => f.Pid == child);
                Assert.Contains("SUS_PARENT(cmd)", hit.Details);
                Assert.StartsWith("sleep (PID: " + child + ")", hit.Target);
            }
            finally
            {
                // Killing sleep lets the shell finish instead of waiting 60 s; errors are ignored
                // if it is already gone.
                if (child > 0) try { Process.GetProcessById(child).Kill(); } catch { }
                shell.WaitForExit(5000);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void QuarantineListRestoreGivesTheBytesBackAndRejectsMissingOrUnknown()
        {
            string dir = TempDir("qv");
            string file = Path.Combine(dir, "payload.bin");
            // 3000 bytes of (i * 7) mod 256, so a shifted, truncated or altered restore fails the
            // byte comparison.
            byte[] bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, bytes);
            string guid = null;
            try
            {
                var q = CoreEngines.QuarantineFile(file);
                Assert.Equal("HIGH", q.Severity);
                Assert.False(File.Exists(file));
                // The vault stores each item as a .pqm/.pqv pair named by a GUID whose first eight
                // hex digits are the Vault ID shown in Details.
                string id = Regex.Match(q.Details, @"Vault ID ([0-9a-f]{8})").Groups[1].Value;
                Assert.Contains(CoreEngines.ListQuarantineVault(), f => f.Target == "[" + id + "] payload.bin" && f.Details.StartsWith("Original: " + file));
                guid = Path.GetFileNameWithoutExtension(Directory.GetFiles(CoreEngines.GetQuarantineDir(), id + "*.pqm").Single());
                // Restore takes the full GUID, puts back the exact bytes and removes the .pqv
                // copy.
                Assert.True(CoreEngines.RestoreFromQuarantine(guid));
                Assert.Equal(bytes, File.ReadAllBytes(file));
                Assert.False(File.Exists(Path.Combine(CoreEngines.GetQuarantineDir(), guid + ".pqv")));

                // A file that cannot be deleted (here on a read-only mount) stays, with no vault entry.
                Func<string, int> mount = a => { using (var p = Process.Start("mount", a)) { p.WaitForExit(); return p.ExitCode; } };
                // Counting vault files first proves a failed quarantine adds none.
                int entries = Directory.GetFiles(CoreEngines.GetQuarantineDir()).Length;
                // Bind-mounting the folder onto itself and then remounting it read-only makes
                // deletion fail; this needs mount and root rights.
                Assert.Equal(0, mount("--bind " + dir + " " + dir));
                try
                {
                    Assert.Equal(0, mount("-o remount,bind,ro " + dir));
                    Assert.StartsWith("Quarantine failed", CoreEngines.QuarantineFile(file).Details);
                }
                finally { using (var p = Process.Start("umount", dir)) p.WaitForExit(); }
                Assert.Equal(bytes, File.ReadAllBytes(file));
                Assert.Equal(entries, Directory.GetFiles(CoreEngines.GetQuarantineDir()).Length);

                // A damaged vault copy is not written back.
                id = Regex.Match(CoreEngines.QuarantineFile(file).Details, @"Vault ID ([0-9a-f]{8})").Groups[1].Value;
                guid = Path.GetFileNameWithoutExtension(Directory.GetFiles(CoreEngines.GetQuarantineDir(), id + "*.pqm").Single());
                string pqv = Path.Combine(CoreEngines.GetQuarantineDir(), guid + ".pqv");
                // Dropping the first byte of the vault copy damages it; restore must then return
                // false and leave no file at the original path.
                File.WriteAllBytes(pqv, File.ReadAllBytes(pqv).Skip(1).ToArray());
                Assert.False(CoreEngines.RestoreFromQuarantine(guid));
                Assert.False(File.Exists(file));

                var missing = CoreEngines.QuarantineFile(Path.Combine(dir, "nope.bin"));
                Assert.Equal("MEDIUM", missing.Severity);
                Assert.StartsWith("File not found", missing.Details);
                // An unknown GUID cannot be restored.
                Assert.False(CoreEngines.RestoreFromQuarantine(Guid.NewGuid().ToString("N")));
            }
            finally
            {
                // Removes the pair left by the damaged-copy case.
                if (guid != null) foreach (var ext in new[] { ".pqv", ".pqm" }) File.Delete(Path.Combine(CoreEngines.GetQuarantineDir(), guid + ext));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void VirusTotalWithoutKeyOrHashLooksNothingUpAndBrowserUrlIsLowerCase()
        {
            string hash = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";
            // With no API key, null or empty, or with an empty hash, nothing is looked up and null
            // comes back.
            Assert.Null(CoreEngines.LookupVirusTotalHash(hash, null));
            Assert.Null(CoreEngines.LookupVirusTotalHash(hash, ""));
            Assert.Null(CoreEngines.LookupVirusTotalHash("", "key"));
            // The browser URL uses the hash in lower case.
            Assert.Equal("https://www.virustotal.com/gui/file/" + hash.ToLowerInvariant(), CoreEngines.GetVirusTotalBrowserUrl(hash));
        }

        [Fact]
        public void JsonExportCountsFindingsBySeverity()
        {
            string file = Path.GetTempFileName();
            try
            {
                var list = new List<FindingItem> { F("A", "CRITICAL"), F("A", "CRITICAL"), F("A", "HIGH"), F("A", "MEDIUM"), F("A", "CLEAN"), F("A", "CLEAN"), F("A", "CLEAN") };
                // ExportFindingsToJson returns the path it wrote.
                Assert.Equal(file, CoreEngines.ExportFindingsToJson(list, file));
                var r = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
                // 7 findings give counts 7 total, 2 critical, 1 high, 1 medium, 3 clean.
                Assert.Equal(new object[] { 7, 2, 1, 1, 3 }, new[] { "total_findings", "critical_count", "high_count", "medium_count", "clean_count" }.Select(k => r[k]).ToArray());
                Assert.Equal(7, ((object[])r["findings"]).Length);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void SiemExportMapsModulesToMitreAndSeverityToNumbers()
        {
            string file = Path.GetTempFileName();
            try
            {
                // One finding per module, checking both its MITRE mapping and the severity numbers
                // CRITICAL 9, HIGH 7, MEDIUM 5, CLEAN 1.
                var list = new List<FindingItem> { F("LOLBAS Command Hunter", "CRITICAL"), F("DNS Cache & DGA Sentinel", "HIGH"), F("USB Sentinel", "MEDIUM"), F("ThreatScore™", "CLEAN") };
                CoreEngines.ExportFindingsToSiemJson(list, file);
                // The SIEM file holds one JSON object per line.
                var rows = File.ReadAllLines(file).Select(l => (Dictionary<string, object>)Json.DeserializeObject(l)).ToList();
                Func<Dictionary<string, object>, string> row = d =>
                {
                    var t = (Dictionary<string, object>)d["threat"]; var e = (Dictionary<string, object>)d["event"];
                    return t["tactic"] + "/" + t["technique"] + "/" + e["severity"] + "/" + e["module"];
                };
                Assert.Equal(new[] {
                    "Execution/T1059/9/LOLBAS Command Hunter",
                    "Command and Control/T1071.004/7/DNS Cache & DGA Sentinel",
                    "Initial Access/T1091/5/USB Sentinel",
                    "Defense Evasion/T1055/1/ThreatScore™" }, rows.Select(row).ToArray());
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void SiemDispatcherPostsCountsToTheWebhookAndMasksOrRejectsUrls()
        {
            // Binding port 0 gets a free port from the OS; the listener is closed so HttpListener
            // can take the port.
            var tl = new TcpListener(IPAddress.Loopback, 0); tl.Start(); int port = ((IPEndPoint)tl.LocalEndpoint).Port; tl.Stop();
            string url = "http://127.0.0.1:" + port + "/siem-hook-for-test/";
            string evDir = TempDir("evlog");
            // MONO_EVENTLOG_TYPE "local:dir" makes Mono write event log entries as files under
            // dir, which the check after the post inspects.
            string oldEv = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            try
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + evDir);
                SiemDispatcher.SetWebhookUrl(url);
                Assert.True(SiemDispatcher.IsWebhookConfigured());
                // The mask keeps the first 24 characters of the URL and appends "...".
                Assert.Equal(url.Substring(0, 24) + "...", SiemDispatcher.GetMaskedWebhook());
                // The listener answers on its own thread: the post completes inside DispatchFindings.
                string body = null;
                // Accepts one request, stores its body and closes the response so the post
                // returns.
                http.BeginGetContext(ar => { var ctx = http.EndGetContext(ar); body = new StreamReader(ctx.Request.InputStream).ReadToEnd(); ctx.Response.Close(); }, null);
                var crit = new FindingItem { Module = "LOLBAS Command Hunter", Severity = "CRITICAL", Target = @"C:\Temp\evil.exe (PID: 9)", Details = "bad \"x\"\r\nC:\\Temp", Pid = 9 };
                // Returns 2, the non-CLEAN findings; the CLEAN one is not counted.
                Assert.Equal(2, SiemDispatcher.DispatchFindings(new List<FindingItem> { crit, F("A", "HIGH"), F("A", "CLEAN") }));
                string content = (string)((Dictionary<string, object>)Json.DeserializeObject(body))["content"];
                Assert.Contains("Critical: **1** | High: **1**", content);
                // In the post, double quotes in Details become single quotes, the CRLF is kept and
                // each finding line ends with \n.
                Assert.Contains("`[CRITICAL]` **LOLBAS Command Hunter** -> `C:\\Temp\\evil.exe (PID: 9)`: bad 'x'\r\nC:\\Temp\n", content);
                Assert.NotEmpty(Directory.GetFiles(evDir, "*", SearchOption.AllDirectories));

                SiemDispatcher.SetWebhookUrl("ftp://x");
                Assert.False(SiemDispatcher.IsWebhookConfigured());
                // A non-http URL counts as not configured and is shown unmasked.
                Assert.Equal("ftp://x", SiemDispatcher.GetMaskedWebhook());
                // Dispatch still counts the critical finding without a webhook; a null list gives
                // 0.
                Assert.Equal(1, SiemDispatcher.DispatchFindings(new List<FindingItem> { crit }));
                Assert.Equal(0, SiemDispatcher.DispatchFindings(null));
            }
            finally
            {
                // Clears the static URL so later tests post nothing.
                SiemDispatcher.SetWebhookUrl("");
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", oldEv);
                http.Close();
                Directory.Delete(evDir, true);
            }
        }

        [Fact]
        public void AutoscanDeliversTheWholeSiemPostBeforeItExits()
        {
            var tl = new TcpListener(IPAddress.Loopback, 0); tl.Start(); int port = ((IPEndPoint)tl.LocalEndpoint).Port; tl.Stop();
            string url = "http://127.0.0.1:" + port + "/autoscan-hook/";
            string evDir = TempDir("evlog"), reports = Path.Combine(ProgramData, "ProxSuite");
            string feedCfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prox_c2feed.cfg");
            // Snapshot of existing HTML reports, so cleanup deletes only those this run makes.
            string[] oldReports = Directory.Exists(reports) ? Directory.GetFiles(reports, "*.html") : new string[0];
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            string body = null;
            http.BeginGetContext(ar => { var ctx = http.EndGetContext(ar); body = new StreamReader(ctx.Request.InputStream).ReadToEnd(); ctx.Response.Close(); }, null);
            try
            {
                SiemDispatcher.SetWebhookUrl(url);
                // The threat-intel feed is pointed at a closed port on this machine, never outside.
                File.WriteAllText(feedCfg, "http://127.0.0.1:1/ipblocklist.txt");
                // /autoscan writes nothing to stdout. Cli.Run returns only after the child exits,
                // so the webhook body must already be set by then.
                Assert.Equal("", Cli.Run("/autoscan", "MONO_EVENTLOG_TYPE", "local:" + evDir));
                Assert.Matches("Host: `" + Regex.Escape(Environment.MachineName) + @"` .* Critical: \*\*\d+\*\* \| High: \*\*\d+\*\*", body);
            }
            finally
            {
                SiemDispatcher.SetWebhookUrl("");
                File.Delete(feedCfg);
                http.Close();
                Directory.Delete(evDir, true);
                // Deletes only reports that were not there before.
                if (Directory.Exists(reports)) foreach (string r in Directory.GetFiles(reports, "*.html").Except(oldReports)) File.Delete(r);
            }
        }

        [Fact]
        public void LiveLogSkipsCleanAndAppendsCriticalAsOneJsonLine()
        {
            string log = SiemLogWriter.GetLiveLogPath();
            // Keeps the previous log bytes, or null if there was no log, for restoring in finally.
            byte[] before = File.Exists(log) ? File.ReadAllBytes(log) : null;
            try
            {
                File.WriteAllText(log, "");
                SiemLogWriter.AppendToLiveLog(F("USB Sentinel", "CLEAN"));
                SiemLogWriter.AppendToLiveLog(null);
                // Neither a CLEAN finding nor null adds a line.
                Assert.Equal("", File.ReadAllText(log));
                SiemLogWriter.AppendToLiveLog(F("USB Sentinel", "CRITICAL"));
                var d = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllLines(log).Single());
                // The critical finding becomes one JSON line with pid as a number.
                Assert.Equal(new object[] { "USB Sentinel", "CRITICAL", 7, "t-CRITICAL", "d" }, new[] { "module", "severity", "pid", "target", "details" }.Select(k => d[k]).ToArray());
                // A finding with no process id is logged with pid 0.
                SiemLogWriter.AppendToLiveLog(new FindingItem { Module = "Quarantine Vault", Severity = "HIGH", Target = "f", Details = "d", Pid = null });
                Assert.Equal(0, ((Dictionary<string, object>)Json.DeserializeObject(File.ReadAllLines(log)[1]))["pid"]);
            }
            finally { if (before != null) File.WriteAllBytes(log, before); else File.Delete(log); }
        }

        [Fact]
        public void CanariesAreWrittenOnceAndTheAuditCountsThem()
        {
            string canDir = Path.Combine(ProgramData, "ProxSuite", "canaries");
            bool hadDir = Directory.Exists(canDir);
            var paths = CoreEngines.GetCanaryFilePaths();
            // Saves each canary's content, or null if absent, so finally can put every path back
            // as it was.
            var saved = paths.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);
            try
            {
                foreach (var p in paths) File.Delete(p);
                // With all canaries deleted, deploy writes every path; a second call finds them
                // present and writes none.
                Assert.Equal(paths.Count, CoreEngines.DeployCanaries());
                Assert.True(File.Exists(Path.Combine(canDir, "~crypto_wallet_seed.txt")));
                Assert.Equal(0, CoreEngines.DeployCanaries());
                File.Delete(paths.Last());
                var row = CoreEngines.RunRansomwareCanaryAudit().Single();
                Assert.Equal("CLEAN", row.Severity);
                // The target reports intact canaries over the total.
                Assert.Equal("Canary Tripwires (" + paths.Count + "/" + paths.Count + " Intact) & Shadow Fortress", row.Target);
            }
            finally
            {
                foreach (var kv in saved) { if (kv.Value != null) File.WriteAllBytes(kv.Key, kv.Value); else File.Delete(kv.Key); }
                // Removes the canaries folder only if this test created it.
                if (!hadDir) Directory.Delete(canDir);
            }
        }

        [Fact]
        public void UsbUsbBlockExecAndEtwModesReportTheirIdleStatus()
        {
            Assert.Contains("[CLEAN] Removable Storage Subsystem: ARMED - Ready for USB insertion.", Cli.Run("--usb"));
            Assert.Contains("[CLEAN] Active Running Processes vs. Removable Drives: PROTECTED", Cli.Run("--usb-block-exec"));
            Assert.Contains("[CLEAN] Kernel ETW Process Telemetry Stream: ARMED — Event-driven process creation interceptor (READY TO ARM)", Cli.Run("--etw"));
        }

        [Fact]
        public void DisinfectUsbRemovesWeaponisedLnkAndRootScriptAndCountsHiddenFolder()
        {
            string usb = TempDir("usb");
            try
            {
                // Photos.lnk points at cmd.exe and must go; plain.lnk points at a text file and
                // stays.
                File.WriteAllText(Path.Combine(usb, "Photos.lnk"), "L\0\0\0 C:\\Windows\\System32\\cmd.exe /c start x");
                File.WriteAllText(Path.Combine(usb, "plain.lnk"), "L\0\0\0 C:\\Users\\me\\notes.txt");
                File.WriteAllText(Path.Combine(usb, "worm.vbs"), "WScript.Echo 1");
                File.WriteAllText(Path.Combine(usb, "report.docx"), "doc");
                // The dot prefix makes Mono report the folder as Hidden, which the next line
                // checks.
                Directory.CreateDirectory(Path.Combine(usb, ".Photos"));
                Assert.True((new DirectoryInfo(Path.Combine(usb, ".Photos")).Attributes & FileAttributes.Hidden) != 0);
                string o = Cli.Run("--disinfect-usb " + usb);
                // One shortcut, one root script and at least one hidden entry are counted.
                Assert.Matches(@"\[CRITICAL\] USB Drive .*: DISINFECTED: Destroyed 1 weaponized shortcut \(\.lnk\) files, neutralized 1 malware payloads, and restored [1-9]\d* hidden", o);
                // Ordinal sort keeps the expected order stable; only the script and the weaponised
                // shortcut were removed.
                Assert.Equal(new[] { ".Photos", "plain.lnk", "report.docx" }, Directory.GetFileSystemEntries(usb).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            }
            finally { Directory.Delete(usb, true); }
        }

        [Fact]
        public void SchoolModeRemovesAWscriptRunValueButKeepsOthers()
        {
            string home = TempDir("home");
            // Mono keeps the current user's registry as folders under ~/.mono/registry with a
            // values.xml per key; HOME is passed to the CLI so it reads this tree.
            string run = Directory.CreateDirectory(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run")).FullName;
            try
            {
                File.WriteAllText(Path.Combine(run, "values.xml"), "<values><value name=\"UsbWorm\" type=\"string\">wscript.exe C:\\x\\worm.vbs</value><value name=\"Chat\" type=\"string\">C:\\apps\\discord.exe</value></values>");
                string o = Cli.Run("--school-mode", "HOME", home);
                // The removed value's data is reported in lower case.
                Assert.Contains(@"[CRITICAL] HKCU\Software\Microsoft\Windows\CurrentVersion\Run -> UsbWorm: CRITICAL: Removed persistent USB worm auto-starter from registry: wscript.exe c:\x\worm.vbs", o);
                string left = File.ReadAllText(Path.Combine(run, "values.xml"));
                Assert.DoesNotContain("UsbWorm", left);
                Assert.Contains("Chat", left);
            }
            finally { Directory.Delete(home, true); }
        }
    }
}
