/*
 * Parses a small subset of YARA rule text into YaraRule objects and matches them against raw byte
 * buffers. Rules come from the embedded DefaultRules text or from .yar/.yara files. Parse strips
 * comments, cuts each rule out with RuleRx, then fills in its description, strings and required
 * count from the other regexes, dropping any rule it cannot read. Each string is stored as one or
 * more int arrays, one element per byte with -1 as a wildcard. ScanMemory counts the strings that
 * have at least one form found by Contains and compares that count with Required.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ProxSuitePRO.Engines
{
    /// <summary>
    /// Pure C# YARA subset: rules with a meta description, text strings (nocase, ascii, wide), hex
    /// strings with ?? wildcards, and the conditions "any of them", "all of them" and "N of them".
    /// </summary>
    public class YaraEngine
    {
        public class YaraHit { public string RuleName; public string Description; }

        public class YaraString
        {
            // Byte forms of the string (ascii and/or wide); -1 stands for a ?? wildcard byte.
            public List<int[]> Forms = new List<int[]>();
            /// <summary>
            /// When set, the text was lowercased at parse time and Contains folds ASCII capitals in
            /// the scanned data, so case is ignored only for A to Z.
            /// </summary>
            public bool NoCase;
        }

        public class YaraRule
        {
            public string Name;
            public string Description;
            public List<YaraString> Strings = new List<YaraString>();
            /// <summary>
            /// How many distinct strings must be found: 1 for "any", the string count for "all", or
            /// N; an N larger than the string count means the rule can never fire.
            /// </summary>
            public int Required;
        }

        /// <summary>
        /// Grows with every load call and is never deduplicated, so loading the defaults twice
        /// reports each default hit twice.
        /// </summary>
        public List<YaraRule> Rules = new List<YaraRule>();

        // Built-in rules for the families the scan reports on.
        private const string DefaultRules = @"
rule CobaltStrike_Beacon
{
    meta:
        description = ""Cobalt Strike Beacon: beacon DLL names, default MSSE named pipe, admin session tag""
    strings:
        $dll = ""beacon.dll"" nocase ascii wide
        $dll64 = ""beacon.x64.dll"" nocase ascii wide
        $pipe = ""\\\\.\\pipe\\MSSE-"" ascii wide
        $admin = ""%s (admin)"" ascii
    condition:
        2 of them
}
rule Mimikatz_CredentialDumper
{
    meta:
        description = ""Mimikatz credential dumper: module::command strings (sekurlsa, lsadump, kerberos)""
    strings:
        $a = ""sekurlsa::"" nocase ascii wide
        $b = ""lsadump::"" nocase ascii wide
        $c = ""kerberos::golden"" nocase ascii wide
        $d = ""privilege::debug"" nocase ascii wide
        $e = ""gentilkiwi"" nocase ascii wide
    condition:
        2 of them
}
rule Sliver_Implant
{
    meta:
        description = ""Sliver C2 implant: Go package paths and protobuf names""
    strings:
        $a = ""bishopfox/sliver"" ascii
        $b = ""sliverpb."" ascii
    condition:
        any of them
}
rule Metasploit_Meterpreter
{
    meta:
        description = ""Metasploit Meterpreter / stager shellcode: metsrv, stdapi, block_api call prologue""
    strings:
        $a = ""metsrv"" nocase ascii wide
        $b = ""ext_server_stdapi"" nocase ascii wide
        $x86 = { FC E8 ?? 00 00 00 60 89 E5 }
        $x64 = { FC 48 83 E4 F0 E8 ?? 00 00 00 }
    condition:
        any of them
}
rule Ransomware_Note
{
    meta:
        description = ""Ransomware: ransom note phrases and shadow copy wiping""
    strings:
        $a = ""your files have been encrypted"" nocase ascii wide
        $b = ""all your files are encrypted"" nocase ascii wide
        $c = ""to decrypt your files"" nocase ascii wide
        $d = ""delete shadows /all"" nocase ascii wide
        $e = "".onion"" nocase ascii wide
        $f = ""bitcoin"" nocase ascii wide
    condition:
        2 of them
}";

        /// <summary>
        /// The rule keyword must start a line; group 2 is the body up to "condition", and group 3
        /// is the condition up to the first closing brace after it.
        /// </summary>
        private static readonly Regex RuleRx = new Regex(@"^\s*rule\s+(\w+)[^{]*\{(.*?)\bcondition\s*:\s*(.*?)\}", RegexOptions.Singleline | RegexOptions.Multiline);
        /// <summary>
        /// The lookbehind keeps a string named $description from being read as the meta
        /// description; escaped quotes are allowed inside the value.
        /// </summary>
        private static readonly Regex DescRx = new Regex(@"(?<!\$)\bdescription\s*=\s*""((?:[^""\\]|\\.)*)""");
        /// <summary>
        /// Group 1 is quoted text with group 2 its trailing modifier words; group 3 is the content
        /// of a braced hex string. String identifiers are not kept.
        /// </summary>
        private static readonly Regex StrRx = new Regex(@"\$\w*\s*=\s*(?:""((?:[^""\\]|\\.)*)""((?:[ \t]+\w+)*)|\{([0-9a-fA-F?\s]*)\})");
        /// <summary>
        /// Only whole conditions of these three forms are accepted; anything else makes Parse drop
        /// the rule.
        /// </summary>
        private static readonly Regex CondRx = new Regex(@"^(any|all|\d+)\s+of\s+them$");

        public void LoadDefaultRules()
        {
            Parse(DefaultRules);
        }

        public void LoadRulesFromDirectory(string dir)
        {
            foreach (string file in Directory.GetFiles(dir))
            {
                if (!file.EndsWith(".yar", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".yara", StringComparison.OrdinalIgnoreCase)) continue;
                // A file that cannot be read or parsed adds nothing, and the remaining files still
                // load.
                try { Parse(File.ReadAllText(file)); } catch { }
            }
        }

        // Adds every rule of the text it can read; a rule using anything outside the subset is skipped.
        private void Parse(string text)
        {
            // Removes block comments and whole-line // comments before rules are matched; a //
            // after code on the same line is left in place.
            text = Regex.Replace(text, @"/\*.*?\*/|^\s*//[^\n]*", "", RegexOptions.Singleline | RegexOptions.Multiline);
            foreach (Match m in RuleRx.Matches(text))
            {
                try
                {
                    var rule = new YaraRule { Name = m.Groups[1].Value };
                    Match d = DescRx.Match(m.Groups[2].Value);
                    // Regex.Unescape resolves backslash escapes in the value; a rule without a
                    // description gets an empty string.
                    rule.Description = d.Success ? Regex.Unescape(d.Groups[1].Value) : "";
                    foreach (Match s in StrRx.Matches(m.Groups[2].Value))
                    {
                        var ys = new YaraString();
                        // A hex string loses its whitespace, and each pair of characters becomes
                        // one byte, with "??" becoming -1; e.g. "4D ??" gives [77, -1].
                        if (s.Groups[3].Success)
                        {
                            string hex = Regex.Replace(s.Groups[3].Value, @"\s", "");
                            // An empty or odd-length hex string throws, and the catch below then
                            // skips the whole rule; a half-wildcard pair such as "A?" also throws,
                            // inside Convert.ToInt32.
                            if (hex.Length == 0 || hex.Length % 2 != 0) throw new FormatException(hex);
                            ys.Forms.Add(Enumerable.Range(0, hex.Length / 2).Select(k => hex.Substring(2 * k, 2))
                                .Select(t => t == "??" ? -1 : Convert.ToInt32(t, 16)).ToArray());
                        }
                        else
                        {
                            string txt = Regex.Unescape(s.Groups[1].Value);
                            string mods = s.Groups[2].Value;
                            // Modifiers are found by substring, so any word containing "nocase",
                            // "wide" or "ascii" counts.
                            ys.NoCase = mods.Contains("nocase");
                            // The pattern is lowercased once here, and Contains lowercases only
                            // the scanned data.
                            if (ys.NoCase) txt = txt.ToLowerInvariant();
                            // Checked after unescaping; without this an empty pattern would match
                            // every buffer, because Contains returns true for a zero-length
                            // pattern.
                            if (txt.Length == 0) throw new FormatException("empty string");
                            bool wide = mods.Contains("wide");
                            // The ascii form is the UTF-8 bytes, identical to ASCII for plain
                            // text; it is kept when wide is absent or when ascii is also given.
                            if (!wide || mods.Contains("ascii")) ys.Forms.Add(Encoding.UTF8.GetBytes(txt).Select(b => (int)b).ToArray());
                            // The wide form is UTF-16 little-endian, two bytes per character, e.g.
                            // "ab" gives 61 00 62 00.
                            if (wide) ys.Forms.Add(Encoding.Unicode.GetBytes(txt).Select(b => (int)b).ToArray());
                        }
                        rule.Strings.Add(ys);
                    }
                    Match c = CondRx.Match(Regex.Replace(m.Groups[3].Value.Trim(), @"\s+", " "));
                    // A rule with an unreadable condition or no strings is dropped without an
                    // error.
                    if (!c.Success || rule.Strings.Count == 0) continue;
                    string n = c.Groups[1].Value;
                    // For "2 of them" Required is 2; int.Parse sees only digits here, and an
                    // overflowing number throws into the catch, which skips the rule.
                    rule.Required = n == "any" ? 1 : n == "all" ? rule.Strings.Count : int.Parse(n);
                    Rules.Add(rule);
                }
                catch { }
            }
        }

        public List<YaraHit> ScanMemory(byte[] data)
        {
            var hits = new List<YaraHit>();
            foreach (var rule in Rules)
            {
                // Each string counts once, however many of its forms or positions match. Every
                // form is scanned over the whole buffer, so the cost grows with data length times
                // total pattern length.
                if (rule.Strings.Count(s => s.Forms.Any(f => Contains(data, f, s.NoCase))) >= rule.Required)
                    hits.Add(new YaraHit { RuleName = rule.Name, Description = rule.Description });
            }
            return hits;
        }

        private static bool Contains(byte[] data, int[] pattern, bool noCase)
        {
            // Tries every start offset in turn; a pattern longer than the data never matches, so
            // an empty buffer gives false.
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int k = 0;
                for (; k < pattern.Length; k++)
                {
                    int b = data[i + k];
                    // Only A to Z are folded (adding 32 maps 'A' to 'a'), so other bytes,
                    // including the zero bytes of wide forms, compare exactly.
                    if (noCase && b >= 'A' && b <= 'Z') b += 32;
                    // A -1 pattern entry accepts any byte.
                    if (pattern[k] != -1 && pattern[k] != b) break;
                }
                if (k == pattern.Length) return true;
            }
            return false;
        }
    }
}
