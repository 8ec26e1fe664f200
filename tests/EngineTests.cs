/*
 * Checks the scan engines on Linux against real child processes: an anonymous executable mapping,
 * an image header changed through /proc, a deleted executable, and a TCP connection to a feed
 * address. Each test finds the row carrying that child's pid. Pure functions are tested too: feed
 * parsing, cross-module correlation, the HTML report and coin address detection. xUnit builds a
 * new instance per test, so the field initializers snapshot the ProgramData folder before each
 * test, and Dispose restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ProxSuitePRO.Engines;
using Xunit;

namespace ProxSuitePRO.Tests
{
    // The engines log what they flag to ProgramData\ProxSuite and the report is written there:
    // every test leaves that folder as it found it.
    public class EngineTests : IDisposable
    {
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProxSuite");
        static readonly string Log = Path.Combine(Dir, "events.jsonl");
        /// <summary>
        /// These initializers run at construction, which is right before each test.
        /// </summary>
        readonly bool _dirExisted = Directory.Exists(Dir);
        readonly string[] _files = Directory.Exists(Dir) ? Directory.GetFiles(Dir) : new string[0];
        readonly byte[] _log = File.Exists(Log) ? File.ReadAllBytes(Log) : null;

        public void Dispose()
        {
            // A folder that did not exist before is deleted whole, with all the logs and reports
            // the test wrote.
            if (!_dirExisted) { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); return; }
            // Files added since the snapshot are deleted, including a log that was absent before.
            // An existing log then gets its old bytes back.
            foreach (string f in Directory.GetFiles(Dir).Except(_files)) File.Delete(f);
            if (_log != null) File.WriteAllBytes(Log, _log);
        }

        static Process Start(string file, string args)
        {
            // UseShellExecute is false so the program is started directly and its pid is the one
            // the engines see.
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            // The fixed 800 ms pause gives the child time to map memory or open its socket before
            // a scan runs.
            Thread.Sleep(800);
            return p;
        }

        /// <summary>
        /// Target is derived from pid so rows for different pids stay distinct; Details is a fixed
        /// placeholder.
        /// </summary>
        static FindingItem F(string module, string severity, int pid) =>
            new FindingItem { Module = module, Severity = severity, Target = "t" + pid, Details = "d", Pid = pid };

        [Fact]
        public void MemGuardReportsAnonymousRwxMemoryOfAProcess()
        {
            // prot=7 is PROT_READ|PROT_WRITE|PROT_EXEC (1|2|4), and the 8192-byte private
            // anonymous mapping must appear with its size in the details.
            var p = Start("python3", "-c \"import mmap,time; m = mmap.mmap(-1, 8192, flags=mmap.MAP_PRIVATE, prot=7); time.sleep(30)\"");
            try
            {
                // First is used because one process can have more than one such region.
                var hit = CoreEngines.RunMemGuardScan().First(f => f.Pid == p.Id);
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.Contains("MemGuard", hit.Module);
                Assert.Contains("(8192 bytes)", hit.Details);
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void HollowHunterReportsAnImageHeaderRewrittenInMemory()
        {
            var p = Start("sleep", "30");
            try
            {
                using (var mem = new FileStream("/proc/" + p.Id + "/mem", FileMode.Open, FileAccess.ReadWrite))
                {
                    // Offset 0x28 inside the main module's in-memory image is changed. Writing the
                    // complement of the byte read guarantees the value differs from the file on
                    // disk.
                    long at = p.MainModule.BaseAddress.ToInt64() + 0x28;
                    mem.Seek(at, SeekOrigin.Begin);
                    int b = mem.ReadByte();
                    mem.Seek(at, SeekOrigin.Begin);
                    mem.WriteByte((byte)~b);
                }
                // Exactly one row may name this pid, and it must cite the changed offset.
                var hit = Assert.Single(CoreEngines.RunHollowHunterScan(), f => f.Pid == p.Id);
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.Contains("offset 0x28", hit.Details);
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void EvasionHunterReportsAProcessWhoseImageWasDeleted()
        {
            string exe = Path.Combine(Path.GetTempPath(), "ghost_" + Guid.NewGuid().ToString("N"));
            // Copying and then deleting the binary while it runs leaves a live process whose image
            // file no longer exists.
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x " + exe).WaitForExit();
            var p = Start(exe, "30");
            File.Delete(exe);
            try
            {
                var hit = Assert.Single(CoreEngines.RunModuleStompAndGhostScan(), f => f.Pid == p.Id);
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.Contains("GHOSTING", hit.Details);
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void ThreatIntelReportsConnectionsToFeedAddressesAndAnUnreachableFeed()
        {
            string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prox_c2feed.cfg");
            // The private static timestamp is set to DateTime.MinValue through reflection, so the
            // feed counts as never fetched and is fetched on this call.
            typeof(CoreEngines).GetField("_lastFeedFetch", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            File.WriteAllText(cfg, "http://127.0.0.1:" + port + "/");
            var http = new HttpListener();
            Process p = null;
            try
            {
                // Nothing listens yet: reported, not thrown.
                Assert.Contains(CoreEngines.RunThreatIntelCorrelation(), f => f.Severity == "MEDIUM" && f.Details.Contains("unreachable"));

                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                http.BeginGetContext(ar =>
                {
                    var ctx = http.EndGetContext(ar);
                    byte[] body = Encoding.ASCII.GetBytes("# Feodo Tracker test feed\n127.0.0.1\n");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }, null);
                // bash opens descriptor 3 as a TCP connection to the feed port, then execs sleep
                // in the same pid, keeping the socket open.
                p = Start("bash", "-c \"exec 3<>/dev/tcp/127.0.0.1/" + port + "; exec sleep 30\"");
                var hit = Assert.Single(CoreEngines.RunThreatIntelCorrelation(), f => f.Pid == p.Id);
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.Contains("127.0.0.1:" + port, hit.Details);
            }
            finally
            {
                p?.Kill();
                http.Close();
                File.Delete(cfg);
            }
        }

        [Fact]
        public void FeedParserSkipsCommentsBlankLinesAndNonAddresses()
        {
            // Surrounding spaces and the \r are trimmed, while comment lines, blank lines and
            // non-addresses are dropped. The result has no set order, so it is sorted before
            // comparing.
            var ips = CoreEngines.ParseC2Feed("# Feodo Tracker\n#\n\n 203.0.113.7 \r\n198.51.100.1\nnot-an-ip\n");
            Assert.Equal(new[] { "198.51.100.1", "203.0.113.7" }, ips.OrderBy(x => x));
        }

        [Fact]
        public void CorrelationNeedsTwoDifferentModulesFlaggingOnePid()
        {
            var all = new List<FindingItem>
            {
                F("MemGuard", "CRITICAL", 100), F("MemGuard", "CRITICAL", 100),      // one module twice
                F("MemGuard", "CRITICAL", 200), F("HollowHunter", "HIGH", 200),      // two modules
                F("NetSentinel", "CLEAN", 300), F("MemGuard", "CRITICAL", 300),      // CLEAN does not count
                F("EvasionHunter", "CRITICAL", 0), F("MemGuard", "CRITICAL", 0)      // no process
            };
            // Only pid 200 has non-CLEAN rows from two different modules. Pid 100 has one module
            // twice, pid 300 counts only once because CLEAN is ignored, and pid 0 is no process.
            var hit = Assert.Single(CoreEngines.RunBehavioralCorrelation(all));
            Assert.Equal(200, hit.Pid);
            Assert.Equal("CRITICAL", hit.Severity);
            Assert.Contains("MemGuard, HollowHunter", hit.Details);
            // With only the two same-module rows, the result is a single CLEAN row instead of
            // nothing.
            Assert.Equal("CLEAN", Assert.Single(CoreEngines.RunBehavioralCorrelation(all.Take(2).ToList())).Severity);
        }

        [Fact]
        public void HtmlReportEncodesFindingsBesideTheLiveLog()
        {
            var findings = new List<FindingItem>
            {
                new FindingItem { Module = "MemGuard", Severity = "CRITICAL", Target = "<script>alert(1)</script>", Details = "a & b", Pid = 42 },
                F("HollowHunter", "CLEAN", 0)
            };
            // The returned path must sit in the same folder as the live log, which Dispose cleans
            // up.
            string path = CoreEngines.ExportExecutiveHtmlReport(findings, "HW-123", "Test Edition");
            string html = File.ReadAllText(path);
            Assert.Equal(Path.GetDirectoryName(SiemLogWriter.GetLiveLogPath()), Path.GetDirectoryName(path));
            Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
            Assert.DoesNotContain("<script>", html);
            Assert.Contains("a &amp; b", html);
            Assert.Contains("HW-123", html);
            Assert.Contains("Test Edition", html);
            // The "<" after each count makes sure the whole number matches: one CRITICAL row and
            // no HIGH row, with the CLEAN row counted in neither.
            Assert.Contains("CRITICAL: 1<", html);
            Assert.Contains("HIGH: 0<", html);
        }

        [Theory]
        [InlineData("1A1zP1eP5QGefi2DMPTfTL5SLmv7DivfNa", "BTC")]
        [InlineData("bc1qw508d6qejxtdg4y5r3zarvary0c5xw7kv8f3t4", "BTC")]
        [InlineData(" 0x52908400098527886E0F7030069857D2E4169EE7\n", "ETH")]
        [InlineData("44AFFq5kSiGBoZ4NMDwYtN18obc8AemS33DBLWs3H7otXft3XjrpDtQGv7SqSsaBYBb98uNbr2VBBEt7f2wfn3RVGQBEP3A", "XMR")]
        [InlineData("LVg2kJoFNg45Nbpy53h7Fe1wKyeXVRhMH9", "LTC")]
        [InlineData("0x52908400098527886E0F7030069857D2E4169EE", null)]
        [InlineData("send 1A1zP1eP5QGefi2DMPTfTL5SLmv7DivfNa now", null)]
        [InlineData("", null)]
        public void DetectCryptoCoinNamesTheAddressFormat(string text, string coin)
        {
            // Surrounding whitespace is trimmed, but the whole text must be one address. A hex
            // address one digit short, an address inside a sentence, and an empty string all give
            // null.
            Assert.Equal(coin, CoreEngines.DetectCryptoCoin(text));
        }
    }
}
