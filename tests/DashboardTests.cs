/*
 * Drives the dashboard form through its own buttons and menu items, and the command line through
 * Cli.Run, then checks what the list, the status line, the registry and the file system show
 * afterwards. Each action goes through Click, which invokes the control and then pumps messages
 * until the form signals idle, so the assertions always see a finished run. External effects are
 * redirected or undone: the webhook goes to a loopback HttpListener, the threat-intel feed to a
 * closed local port, and the event log to a temporary store. ProgramData files, the Run value and
 * the quarantine vault are restored in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using ProxSuitePRO.Engines;
using ProxSuitePRO.UI;
using Xunit;

namespace ProxSuitePRO.Tests
{
    // The GUI dashboard, driven through its own controls (under Xvfb), and the startup install.
    public class DashboardTests
    {
        // Pumps the form's messages until its run is shown; engines may take a while.
        static void WaitIdle(MainDashboardForm form)
        {
            var sw = Stopwatch.StartNew();
            // Waits of 20 ms alternate with DoEvents, so the form keeps handling messages while
            // the test thread polls idle.
            while (!form.idle.Wait(20))
            {
                Application.DoEvents();
                // After ten minutes the assertion fails the test with a message instead of letting
                // it hang.
                Assert.True(sw.Elapsed < TimeSpan.FromMinutes(10), "dashboard run did not finish");
            }
        }

        static void Click(MainDashboardForm form, Action click)
        {
            click();
            WaitIdle(form);
        }

        static void Select(MainDashboardForm form, Func<FindingItem, bool> which)
        {
            // Each row's Tag holds its FindingItem. First throws when no row matches, and the
            // selected row is what the context menu items act on.
            form.list.Items.Cast<ListViewItem>().First(r => which((FindingItem)r.Tag)).Selected = true;
        }

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string RunValue()
        {
            // The null-conditional returns null when the key is absent, and the as cast returns
            // null when the value is missing or is not a string.
            using (var key = Registry.LocalMachine.OpenSubKey(RunKey)) return key?.GetValue("ProxSuitePRO") as string;
        }

        [Fact]
        public void InstallStartupWritesTheRunValueThatUninstallRemoves()
        {
            // The first key of the Run path missing now is removed again afterwards.
            string[] parts = RunKey.Split('\\');
            // The same prefix search as in WithValues, but each opened key is disposed. The first
            // missing prefix is the key install will create.
            string created = Enumerable.Range(1, parts.Length).Select(n => string.Join("\\", parts.Take(n)))
                .FirstOrDefault(k => { using (var key = Registry.LocalMachine.OpenSubKey(k)) return key == null; });
            string before = RunValue();
            try
            {
                // Cli.Run returns the command's output text, which is checked for the success and
                // removal wording.
                Assert.Contains("SUCCESS", Cli.Run("--install-startup"));
                // The Run value must be the quoted path of ProxSuitePRO.exe in the application
                // base directory, followed by --silent.
                Assert.Equal("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProxSuitePRO.exe") + "\" --silent", RunValue());
                Assert.Contains("removed", Cli.Run("--uninstall-startup"));
                Assert.Null(RunValue());
            }
            finally
            {
                // A tree the install created is removed. Otherwise a value present before the test
                // is written back, because uninstall has just deleted it.
                if (created != null) Registry.LocalMachine.DeleteSubKeyTree(created, false);
                else if (before != null) using (var key = Registry.LocalMachine.OpenSubKey(RunKey, true)) key.SetValue("ProxSuitePRO", before);
            }
        }

        [Fact]
        public void FullScanShowsEveryFindingAndPostsThemToTheWebhook()
        {
            // Live log, canaries and event log entries the scan writes are put back afterwards.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProxSuite");
            string log = Path.Combine(dir, "events.jsonl"), canaryDir = Path.Combine(dir, "canaries");
            bool hadDir = Directory.Exists(dir), hadCanaryDir = Directory.Exists(canaryDir);
            // The old live log is kept as bytes, so the exact file content can be put back.
            byte[] oldLog = File.Exists(log) ? File.ReadAllBytes(log) : null;
            // Only canary paths missing now are recorded, so cleanup deletes the canaries the scan
            // creates and leaves existing ones alone.
            var newCanaries = CoreEngines.GetCanaryFilePaths().Where(p => !File.Exists(p)).ToList();
            string eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            string eventLogDir = Path.Combine(Path.GetTempPath(), "pxdash_eventlog_" + Process.GetCurrentProcess().Id);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogDir);

            // Binding to port 0 makes the system pick a free loopback port. The listener is
            // stopped so HttpListener can take that port for the hook URL.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/hook/";
            port.Stop();
            var hook = new HttpListener();
            hook.Prefixes.Add(url);
            hook.Start();
            SiemDispatcher.SetWebhookUrl(url);
            // The threat-intel feed is pointed at a closed port on this machine, never outside.
            string feedCfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prox_c2feed.cfg");
            // Port 1 on loopback has nothing listening, so the feed fetch fails locally instead of
            // leaving the machine.
            File.WriteAllText(feedCfg, "http://127.0.0.1:1/ipblocklist.txt");
            try
            {
                // The hook answers on its own thread, as the post completes inside the Full Scan run.
                string method = null, body = null;
                // One request is accepted. The callback records its method and body and closes the
                // response, so the post made during the run completes.
                hook.BeginGetContext(ar => { var ctx = hook.EndGetContext(ar); method = ctx.Request.HttpMethod; body = new StreamReader(ctx.Request.InputStream).ReadToEnd(); ctx.Response.Close(); }, null);
                using (var form = new MainDashboardForm())
                {
                    form.Show();
                    Click(form, form.fullScanButton.PerformClick);
                    var shown = form.list.Items.Cast<ListViewItem>().Select(r => (FindingItem)r.Tag).ToList();
                    Assert.NotEmpty(shown);
                    // The counts are taken from the rows actually shown, and the status line must
                    // begin with exactly these numbers.
                    int crit = shown.Count(f => f.Severity == "CRITICAL"), high = shown.Count(f => f.Severity == "HIGH");
                    Assert.StartsWith("CRITICAL: " + crit + " | HIGH: " + high + " |", form.status.Text);

                    Assert.Equal("POST", method);
                    // The webhook body must carry the same counts as the list, in bold markdown.
                    Assert.Contains("Critical: **" + crit + "** | High: **" + high + "**", body);
                    form.Close();
                }
            }
            finally
            {
                hook.Close();
                // An empty URL turns the webhook off again for later tests.
                SiemDispatcher.SetWebhookUrl("");
                File.Delete(feedCfg);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
                if (Directory.Exists(eventLogDir)) Directory.Delete(eventLogDir, true);
                foreach (string c in newCanaries) File.Delete(c);
                // A ProgramData folder that did not exist is removed whole. Otherwise only a new
                // canary folder is removed, and the log is restored or deleted.
                if (!hadDir) Directory.Delete(dir, true);
                else
                {
                    if (!hadCanaryDir && Directory.Exists(canaryDir)) Directory.Delete(canaryDir, true);
                    if (oldLog != null) File.WriteAllBytes(log, oldLog); else File.Delete(log);
                }
            }
        }

        [Fact]
        public void QuarantineFromAFindingAndRestoreFromTheVaultRow()
        {
            string file = Path.Combine(Path.GetTempPath(), "pxdash_" + Guid.NewGuid().ToString("N") + ".bin");
            // 4096 bytes of i*7 wrapped to a byte give varied content, so the restore is compared
            // byte for byte.
            byte[] bytes = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, bytes);
            string vault = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProxQuarantine");
            bool hadVault = Directory.Exists(vault);
            // The vault's files are listed first, so cleanup deletes only the entries this test
            // adds.
            var vaultBefore = hadVault ? Directory.GetFiles(vault) : new string[0];
            try
            {
                using (var form = new MainDashboardForm())
                {
                    form.Show();
                    // AnalyzeFile adds a row whose Target is the full path; the newest row is at
                    // index 0, as the checks below rely on.
                    Click(form, () => form.AnalyzeFile(file));
                    Select(form, f => f.Target == file);
                    Click(form, form.quarantineItem.PerformClick);
                    Assert.False(File.Exists(file));
                    // After quarantine the top row's details begin with the original path, and the
                    // file is gone from disk.
                    Assert.StartsWith("QUARANTINED: " + file, ((FindingItem)form.list.Items[0].Tag).Details);

                    Click(form, form.vaultButton.PerformClick);
                    // Vault rows end with "] " and the file's name, so the entry is found by its
                    // name alone.
                    Select(form, f => f.Target.EndsWith("] " + Path.GetFileName(file)));
                    Click(form, form.restoreItem.PerformClick);
                    Assert.Equal(bytes, File.ReadAllBytes(file));
                    Assert.StartsWith("RESTORED", ((FindingItem)form.list.Items[0].Tag).Details);
                    // After restore, no vault row below the top one may still list the file in its
                    // third column.
                    Assert.DoesNotContain(form.list.Items.Cast<ListViewItem>().Skip(1), r => r.SubItems[2].Text.EndsWith(Path.GetFileName(file)));

                    // A file gone before it is analyzed shows as an engine error, not a crash.
                    File.Delete(file);
                    // Analyzing a deleted file must give an ERROR row and an engine-error count of
                    // 1 in the status line.
                    Click(form, () => form.AnalyzeFile(file));
                    Assert.Equal("ERROR", ((FindingItem)form.list.Items[0].Tag).Severity);
                    Assert.Contains("ENGINE ERRORS: 1", form.status.Text);
                    form.Close();
                }
            }
            finally
            {
                File.Delete(file);
                // A vault folder created by the test is removed whole; otherwise only files added
                // since the snapshot are deleted.
                if (!hadVault) Directory.Delete(vault, true);
                else foreach (string f in Directory.GetFiles(vault).Except(vaultBefore)) File.Delete(f);
            }
        }
    }
}
