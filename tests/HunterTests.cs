using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ProxSuitePRO.Engines;
using Xunit;

namespace ProxSuitePRO.Tests
{
    public class HunterTests
    {
        [Fact]
        public void YaraParsesHexWildcardsNocaseWideAndCountConditions()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hunt-yar-" + System.Guid.NewGuid())).FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "t.yar"), @"
// comment line
rule Two { meta: description = ""two of three"" strings:
    $h = { 4D ?? 90 00 }
    $t = ""EvilToken"" nocase
    $w = ""wideonly"" wide
  condition: 2 of them }
rule Every { strings: $a = ""alpha"" $b = ""beta"" condition: all of them }
rule Broken { strings: $x = { 4? } condition: any of them }");
                File.WriteAllText(Path.Combine(dir, "skip.txt"), "rule Ignored { strings: $a = \"alpha\" condition: any of them }");
                var y = new YaraEngine();
                y.LoadRulesFromDirectory(dir);
                Assert.Equal(new[] { "Two", "Every" }, y.Rules.Select(r => r.Name));

                byte[] hexOnly = { 1, 0x4D, 0x77, 0x90, 0x00, 2 };
                byte[] wide = Encoding.Unicode.GetBytes("wideonly");
                Assert.Empty(y.ScanMemory(hexOnly));
                Assert.Empty(y.ScanMemory(Encoding.ASCII.GetBytes("wideonly eviltoke")));
                var hit = y.ScanMemory(hexOnly.Concat(Encoding.ASCII.GetBytes("xx eVILtOKEN")).ToArray()).Single();
                Assert.Equal("Two", hit.RuleName);
                Assert.Equal("two of three", hit.Description);
                Assert.Single(y.ScanMemory(wide.Concat(hexOnly).ToArray()));
                Assert.Empty(y.ScanMemory(Encoding.ASCII.GetBytes("alpha only")));
                Assert.Equal("Every", y.ScanMemory(Encoding.ASCII.GetBytes("beta then alpha")).Single().RuleName);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void YaraDefaultRulesCatchTheNamedFamilies()
        {
            var y = new YaraEngine();
            y.LoadDefaultRules();
            Assert.Equal("Mimikatz_CredentialDumper", y.ScanMemory(Encoding.Unicode.GetBytes("SEKURLSA::logonpasswords privilege::debug")).Single().RuleName);
            Assert.Equal("Metasploit_Meterpreter", y.ScanMemory(new byte[] { 0xFC, 0xE8, 0x82, 0, 0, 0, 0x60, 0x89, 0xE5 }).Single().RuleName);
            Assert.Empty(y.ScanMemory(Encoding.ASCII.GetBytes("sekurlsa:: alone, and a plain beacon.dll")));
        }

        [Fact]
        public void DnsScoringFlagsDgaAndTunnellingButNotPlainNames()
        {
            foreach (string plain in new[] { "www.google.com", "login.microsoftonline.com", "stackoverflow.com", "r3---sn-4g5e6nsz.googlevideo.com", "outlook.office365.com" })
                Assert.True(CoreEngines.ScoreDnsName(plain, new List<string>()) < 5, plain);
            foreach (string dga in new[] { "xjw9qk3hz7lmp2vf.com", "qwkrtzplmnbvcx.net", "a8f3kd92jfk3l0q.info" })
                Assert.InRange(CoreEngines.ScoreDnsName(dga, new List<string>()), 5, 99);
            var why = new List<string>();
            Assert.True(CoreEngines.ScoreDnsName("4a6f686e20446f652073656372657420646174612e.t.example.com", why) >= 7);
            Assert.Contains(why, r => r.Contains("hex/base32"));
            Assert.True(CoreEngines.ScoreDnsName("nbswy3dpeb3w64tmmqqq2lbaon2gc4tf.dns.example.org", new List<string>()) >= 7);
            Assert.True(CoreEngines.ScoreDnsName(new string('a', 60) + ".x.example.com", new List<string>()) >= 5);
        }

        [Fact]
        public void ChainTableListsOnlyTheSuspiciousParentChildPairs()
        {
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("WINWORD.EXE", "powershell.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("excel", "mshta"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("w3wp.exe", "cmd.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("spoolsv.exe", "pwsh.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("WmiPrvSE.exe", "cmd.exe"));
            Assert.NotNull(ProcessTreeAnalyzer.MatchChain("sqlservr.exe", "cmd.exe"));
            Assert.Null(ProcessTreeAnalyzer.MatchChain("explorer.exe", "powershell.exe"));
            Assert.Null(ProcessTreeAnalyzer.MatchChain("spoolsv.exe", "cmd.exe"));
            Assert.Null(ProcessTreeAnalyzer.MatchChain("winword.exe", "notepad.exe"));
        }
    }
}
