/*
 * Exercises the hunting modes end to end. Real child processes are spawned whose command lines,
 * image names or memory carry what each mode looks for, the CLI is run in that mode through
 * Cli.Run, and the printed report lines are checked. YaraEngine, CoreEngines.ScoreDnsName and
 * ProcessTreeAnalyzer.MatchChain are also called directly. Start and Stop bracket every spawned
 * process, with Stop always in finally so no shell is left blocked on read. Copy gives a Linux
 * binary a Windows image name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ProxSuitePRO.Engines;
using Xunit;

namespace ProxSuitePRO.Tests
{
    public class HunterTests
    {
        // Starts a dummy process that lives until Stop closes its stdin (its shell's `read` then ends).
        private static Process Start(string file, string args)
        {
            // Redirecting stdin makes the shell's `read` block until Stop closes the pipe. Words
            // after the -c script become $0 and positional arguments, so they show in the process
            // command line but are never executed.
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true });
            // Gives the child time to exec before a scan reads the process list; without it the
            // scan can miss the process.
            System.Threading.Thread.Sleep(300);
            return p;
        }

        /// <summary>
        /// Closing stdin ends `read x`, and WaitForExit lets the shell exit fully so later scans no
        /// longer see its PID. The null check covers a Start that never returned because an earlier
        /// step threw.
        /// </summary>
        private static void Stop(Process p) { if (p != null) { p.StandardInput.Close(); p.WaitForExit(); } }

        // Copies a system binary under a Windows process name into dir.
        private static string Copy(string dir, string from, string name) { string to = Path.Combine(dir, name); File.Copy(from, to); return to; }

        [Fact]
        public void LolbasModeReportsEncodedPowerShellAndCertutilDownloadThenStaysClean()
        {
            // The script is only `read x`, so the suspicious powershell and certutil arguments sit
            // in the command line with nothing acting on them.
            var ps = Start("sh", "-c \"read x\" powershell.exe -nop -w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQA");
            var cu = Start("sh", "-c \"read x\" certutil.exe -urlcache -split -f http://127.0.0.1/p.exe p.exe");
            string hit;
            // The scan runs while both processes are alive; finally stops them even if Run throws.
            try { hit = Cli.Run("--lolbas"); }
            finally { Stop(ps); Stop(cu); }
            Assert.Contains("(PID: " + ps.Id + "): LOLBAS ABUSE: Encoded PowerShell command (-EncodedCommand) (MITRE ATT&CK T1059.001)", hit);
            Assert.Contains("(PID: " + cu.Id + "): LOLBAS ABUSE: certutil remote file download (-urlcache) (MITRE ATT&CK T1105)", hit);
            // After both processes are stopped, a fresh run must print the CLEAN row, which ties
            // the earlier hits to these two processes.
            Assert.Contains("[CLEAN] Win32_Process Command Lines", Cli.Run("--lolbas"));
        }

        [Fact]
        public void DnsModeScoresDgaAndTunnelNamesFromTheCache()
        {
            string file = Path.GetTempFileName();
            try
            {
                // One ordinary name, one random-looking name and one long hex label under a
                // subdomain; the mode reads them from the file named by DNS_CACHE_FILE, which
                // Cli.Run sets for the child.
                File.WriteAllText(file, "www.google.com\nxjw9qk3hz7lmp2vf.com\n4a6f686e20446f652073656372657420646174612e.t.example.com\n");
                string o = Cli.Run("--dns", "DNS_CACHE_FILE", file);
                // The random name may score HIGH or CRITICAL, while the hex label must be
                // CRITICAL.
                Assert.Matches(@"\[(HIGH|CRITICAL)\] xjw9qk3hz7lmp2vf\.com: ", o);
                Assert.Contains("[CRITICAL] 4a6f686e20446f652073656372657420646174612e.t.example.com: ", o);
                // A name below the threshold is not printed at all.
                Assert.DoesNotContain("google", o);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void YaraModeHitsAFolderRuleInATargetProcessMemory()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hunt-yara-" + Guid.NewGuid())).FullName;
            Process target = null;
            try
            {
                // The process holds the marker in lower case, so the hit depends on the rule's
                // nocase modifier.
                File.WriteAllText(Path.Combine(dir, "m.yara"), "rule HuntMarker { meta: description = \"test marker\" strings: $a = \"PROXHUNT-MARKER\" nocase condition: any of them }");
                // bash copied as "cmdhost" so the report names it that way; the variable
                // assignment places the marker text in the shell's memory.
                target = Start(Copy(dir, "/bin/bash", "cmdhost"), "-c \"m=proxhunt-marker; read x\"");
                // A hit line gives image name, PID and the match address after "@ 0x".
                Assert.Contains("cmdhost (PID: " + target.Id + ") @ 0x", Cli.Run("--yara " + dir));
            }
            finally { Stop(target); Directory.Delete(dir, true); }
        }

        [Fact]
        public void ProcTreeModeReportsWinwordStartingPowerShell()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hunt-tree-" + Guid.NewGuid())).FullName;
            Process word = null;
            try
            {
                string ps = Copy(dir, "/bin/sh", "powershell");
                // winword runs powershell as its child. The trailing `; :` keeps the outer shell
                // from replacing itself with the child, so winword stays the parent.
                word = Start(Copy(dir, "/bin/sh", "winword"), "-c \"" + ps + " -c 'read x'; :\"");
                string o = Cli.Run("--proctree");
                // The .exe suffix is optional because the copied binaries have none; the child PID
                // is not known to the test, hence \d+.
                Assert.Matches(@"\[CRITICAL\] winword(\.exe)? \(PID: " + word.Id + @"\) -> powershell(\.exe)? \(PID: \d+\): .*Office", o);
            }
            finally { Stop(word); Directory.Delete(dir, true); }
        }

        [Fact]
        public void YaraParsesHexWildcardsNocaseWideAndCountConditions()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hunt-yar-" + System.Guid.NewGuid())).FullName;
            try
            {
                // Three rules after a comment line; Broken uses the half-byte token "4?" and must
                // not be loaded, since only Two and Every appear afterwards.
                File.WriteAllText(Path.Combine(dir, "t.yar"), @"
// comment line
rule Two { meta: description = ""two of three"" strings:
    $h = { 4D ?? 90 00 }
    $t = ""EvilToken"" nocase
    $w = ""wideonly"" wide
  condition: 2 of them }
rule Every { strings: $a = ""alpha"" $b = ""beta"" condition: all of them }
rule Broken { strings: $x = { 4? } condition: any of them }");
                // The rule in this .txt file never shows up, so files with that extension are not
                // read as rules.
                File.WriteAllText(Path.Combine(dir, "skip.txt"), "rule Ignored { strings: $a = \"alpha\" condition: any of them }");
                var y = new YaraEngine();
                y.LoadRulesFromDirectory(dir);
                Assert.Equal(new[] { "Two", "Every" }, y.Rules.Select(r => r.Name));

                // Matches $h only: 4D, any byte (here 0x77), then 90 00; one string of three falls
                // short of "2 of them".
                byte[] hexOnly = { 1, 0x4D, 0x77, 0x90, 0x00, 2 };
                byte[] wide = Encoding.Unicode.GetBytes("wideonly");
                Assert.Empty(y.ScanMemory(hexOnly));
                // ASCII "wideonly" does not satisfy the wide string, and "eviltoke" is one letter
                // short of the token, so nothing matches.
                Assert.Empty(y.ScanMemory(Encoding.ASCII.GetBytes("wideonly eviltoke")));
                // Hex pattern plus the mixed-case token gives two of three strings, so exactly one
                // hit on Two.
                var hit = y.ScanMemory(hexOnly.Concat(Encoding.ASCII.GetBytes("xx eVILtOKEN")).ToArray()).Single();
                Assert.Equal("Two", hit.RuleName);
                Assert.Equal("two of three", hit.Description);
                // UTF-16 "wideonly" plus the hex pattern is again two of three.
                Assert.Single(y.ScanMemory(wide.Concat(hexOnly).ToArray()));
                Assert.Empty(y.ScanMemory(Encoding.ASCII.GetBytes("alpha only")));
                // "all of them" needs both strings but not in rule order.
                Assert.Equal("Every", y.ScanMemory(Encoding.ASCII.GetBytes("beta then alpha")).Single().RuleName);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void YaraDefaultRulesCatchTheNamedFamilies()
        {
            var y = new YaraEngine();
            y.LoadDefaultRules();
            // The Mimikatz text is given as UTF-16 and must hit that rule alone.
            Assert.Equal("Mimikatz_CredentialDumper", y.ScanMemory(Encoding.Unicode.GetBytes("SEKURLSA::logonpasswords privilege::debug")).Single().RuleName);
            Assert.Equal("Metasploit_Meterpreter", y.ScanMemory(new byte[] { 0xFC, 0xE8, 0x82, 0, 0, 0, 0x60, 0x89, 0xE5 }).Single().RuleName);
            // A single indicator string in ASCII triggers neither default rule.
            Assert.Empty(y.ScanMemory(Encoding.ASCII.GetBytes("sekurlsa:: alone, and a plain beacon.dll")));
        }

        [Fact]
        public void DnsScoringFlagsDgaAndTunnellingButNotPlainNames()
        {
            // Every plain name stays below 5, including a CDN host label full of digits and
            // dashes.
            foreach (string plain in new[] { "www.google.com", "login.microsoftonline.com", "stackoverflow.com", "r3---sn-4g5e6nsz.googlevideo.com", "outlook.office365.com" })
                Assert.True(CoreEngines.ScoreDnsName(plain, new List<string>()) < 5, plain);
            // Random-looking names score from 5 to 99 inclusive.
            foreach (string dga in new[] { "xjw9qk3hz7lmp2vf.com", "qwkrtzplmnbvcx.net", "a8f3kd92jfk3l0q.info" })
                Assert.InRange(CoreEngines.ScoreDnsName(dga, new List<string>()), 5, 99);
            var why = new List<string>();
            // ScoreDnsName appends its reasons to the list passed in; a long hex label must reach
            // 7 and give a hex/base32 reason.
            Assert.True(CoreEngines.ScoreDnsName("4a6f686e20446f652073656372657420646174612e.t.example.com", why) >= 7);
            Assert.Contains(why, r => r.Contains("hex/base32"));
            Assert.True(CoreEngines.ScoreDnsName("nbswy3dpeb3w64tmmqqq2lbaon2gc4tf.dns.example.org", new List<string>()) >= 7);
            // A 60-letter label with no randomness still reaches 5 from length alone.
            Assert.True(CoreEngines.ScoreDnsName(new string('a', 60) + ".x.example.com", new List<string>()) >= 5);
        }

        [Fact]
        public void ChainTableListsOnlyTheSuspiciousParentChildPairs()
        {
            // Matching ignores case and an .exe suffix, as the bare "excel" and "mshta" show.
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("WINWORD.EXE", "powershell.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("excel", "mshta"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("w3wp.exe", "cmd.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("spoolsv.exe", "pwsh.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("WmiPrvSE.exe", "cmd.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("sqlservr.exe", "cmd.exe"));
            Assert.Null(ProcessTreeAnalyzer.MatchChain("explorer.exe", "powershell.exe"));
            // Only listed pairs match: spoolsv starting pwsh is flagged, spoolsv starting cmd is
            // not.
            Assert.Null(ProcessTreeAnalyzer.MatchChain("spoolsv.exe", "cmd.exe"));
            Assert.Null(ProcessTreeAnalyzer.MatchChain("winword.exe", "notepad.exe"));
        }
    }
}
