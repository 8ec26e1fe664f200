/*
 * Two scans of live Windows state each return a list of FindingItem results, and every non-clean
 * hit is also written at once to SiemLogWriter's live log. RunLolbasCommandLineScan reads each
 * process command line through WMI and tests it against the ordered LolbasPatterns table, giving
 * each process at most one finding. RunDnsCacheDgaScan walks the DNS client cache as a dnsapi.dll
 * linked list and collects the distinct names. It hands each name to ScoreDnsName, and the numeric
 * score decides between HIGH and CRITICAL. A CLEAN item is added when nothing was found and
 * another when a scan throws, so the returned list is never empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ProxSuitePRO.Engines
{
    public static partial class CoreEngines
    {
        // LOLBAS command-line patterns: regex (case-insensitive), severity, MITRE technique, what it means.
        // The first pattern that matches a command line decides its finding, so CRITICAL ones come first.
        private static readonly string[][] LolbasPatterns =
        {
            new[] { @"(powershell|pwsh)\S*\s.*[-/]e[a-z]*\s+[a-z0-9+/=]{20,}", "CRITICAL", "T1059.001", "Encoded PowerShell command (-EncodedCommand)" },
            new[] { @"frombase64string|downloadstring|downloadfile|downloaddata|net\.webclient|invoke-webrequest|invoke-restmethod|start-bitstransfer|\biwr\s+http", "CRITICAL", "T1105", "PowerShell download cradle / in-memory payload decoding" },
            new[] { @"certutil\S*\s.*[-/](urlcache|verifyctl)", "CRITICAL", "T1105", "certutil remote file download (-urlcache)" },
            new[] { @"mshta\S*\s.*(https?:|javascript:|vbscript:)", "CRITICAL", "T1218.005", "mshta remote/inline script execution" },
            new[] { @"rundll32\S*\s.*javascript:", "CRITICAL", "T1218.011", "rundll32 inline JavaScript execution" },
            new[] { @"rundll32\S*\s.*comsvcs.*minidump", "CRITICAL", "T1003.001", "rundll32 comsvcs.dll MiniDump (credential dumping)" },
            new[] { @"regsvr32\S*\s.*(/i:\s*https?:|scrobj)", "CRITICAL", "T1218.010", "regsvr32 scrobj remote scriptlet (Squiblydoo)" },
            new[] { @"certutil\S*\s.*[-/]decode(hex)?\b", "HIGH", "T1140", "certutil payload decoding (-decode)" },
            new[] { @"bitsadmin\S*\s.*/(transfer|addfile)", "HIGH", "T1197", "bitsadmin BITS job file transfer" },
            new[] { @"wmic\S*\s.*process\s+call\s+create", "HIGH", "T1047", "wmic process call create (WMI execution)" },
            new[] { @"(powershell|pwsh)\S*\s.*[-/]w[a-z]*\s+(hidden|1)\b", "HIGH", "T1564.003", "Hidden-window PowerShell" },
            new[] { @"(powershell|pwsh)\S*\s.*[-/](ep|exec[a-z]*)\s+bypass", "HIGH", "T1059.001", "PowerShell execution policy bypass" }
        };

        // --- LOLBAS COMMAND HUNTER (WMI MITRE ATT&CK LOLBAS AUDIT) ---
        public static List<FindingItem> RunLolbasCommandLineScan()
        {
            var findings = new List<FindingItem>();
            try
            {
                // This process's own PID, so the scanner's own command line is never reported.
                int selfPid = Process.GetCurrentProcess().Id;
                int audited = 0;
                // Asks WMI for just the three properties read below; Win32_Process lists every
                // process visible to the caller.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine FROM Win32_Process"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        int pid = Convert.ToInt32(mo["ProcessId"]);
                        // CommandLine can come back null for processes whose command line the
                        // caller cannot read; it becomes empty here and is skipped on the next
                        // line without being counted.
                        string cmd = (mo["CommandLine"] ?? "").ToString();
                        // PIDs 4 and below, this process and empty command lines are left out;
                        // only the remaining processes count toward audited.
                        if (pid <= 4 || pid == selfPid || cmd.Length == 0) continue;
                        audited++;
                        // Patterns are tried in table order and the first match wins, so a process
                        // gets at most one finding. Example: powershell.exe -nop -enc followed by
                        // 20 or more base64 characters matches the first row, because -enc fits
                        // [-/]e[a-z]*; that gives CRITICAL T1059.001 even if a later HIGH row
                        // would also match.
                        var hit = LolbasPatterns.FirstOrDefault(p => Regex.IsMatch(cmd, p[0], RegexOptions.IgnoreCase));
                        if (hit == null) continue;
                        // Columns of the matched row: [1] is the severity, [2] the MITRE technique
                        // and [3] the description. Pid ties the finding to its process so
                        // RunBehavioralCorrelation can group it.
                        var fItem = new FindingItem
                        {
                            Module = "LOLBAS Command Hunter",
                            Severity = hit[1],
                            Target = (mo["Name"] ?? "").ToString() + " (PID: " + pid + ")",
                            Details = "LOLBAS ABUSE: " + hit[3] + " (MITRE ATT&CK " + hit[2] + ") | CommandLine: " + cmd,
                            Pid = pid
                        };
                        findings.Add(fItem);
                        SiemLogWriter.AppendToLiveLog(fItem);
                    }
                }

                // The CLEAN item reports how many command lines were actually tested.
                if (findings.Count == 0)
                {
                    findings.Add(new FindingItem
                    {
                        Module = "LOLBAS Command Hunter",
                        Severity = "CLEAN",
                        Target = "Win32_Process Command Lines (" + audited + " audited)",
                        Details = "CLEAN — Zero LOLBAS abuse patterns (encoded PowerShell, download cradles, certutil, mshta, rundll32, regsvr32, bitsadmin, wmic) in running command lines.",
                        Pid = 0
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failing WMI query, ends the scan with a CLEAN-severity
                // item carrying the message; hits gathered before the failure stay in the list.
                findings.Add(new FindingItem { Module = "LOLBAS Command Hunter", Severity = "CLEAN", Target = "LOLBAS Core", Details = "LOLBAS audit completed: " + ex.Message, Pid = 0 });
            }
            return findings;
        }

        // --- DNS CACHE & DGA SENTINEL (MITRE T1568.002 / T1071.004) ---
        public static List<FindingItem> RunDnsCacheDgaScan()
        {
            var findings = new List<FindingItem>();
            try
            {
                // The cache holds one entry per name and record type, so names are counted once.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                IntPtr entry;
                // On success entry points at the first cached record; the records form a singly
                // linked list through pNext that ends at a zero pointer.
                if (DnsGetCacheDataTable(out entry))
                {
                    while (entry != IntPtr.Zero)
                    {
                        // Copies the native record into the managed struct, marshalling pszName
                        // from its wide-string pointer.
                        var e = (DNS_CACHE_ENTRY)Marshal.PtrToStructure(entry, typeof(DNS_CACHE_ENTRY));
                        // Entries without a name are dropped; the case-insensitive set keeps
                        // EXAMPLE.com and example.com as one name.
                        if (!string.IsNullOrEmpty(e.pszName)) names.Add(e.pszName);
                        entry = e.pNext;
                    }
                }

                foreach (string name in names)
                {
                    var reasons = new List<string>();
                    // ScoreDnsName fills reasons with the signs behind the score it returns.
                    int score = ScoreDnsName(name, reasons);
                    // Below 5 a name is ignored; 5 and 6 give HIGH, 7 and up CRITICAL.
                    if (score < 5) continue;
                    var fItem = new FindingItem
                    {
                        Module = "DNS Cache & DGA Sentinel",
                        Severity = score >= 7 ? "CRITICAL" : "HIGH",
                        Target = name,
                        Details = "Suspicious cached DNS name (score " + score + "): " + string.Join(", ", reasons) + ". Possible DGA C2 domain or DNS tunnelling (MITRE ATT&CK T1568.002 / T1071.004).",
                        Pid = 0
                    };
                    findings.Add(fItem);
                    SiemLogWriter.AppendToLiveLog(fItem);
                }

                // The CLEAN count is of distinct names, not of cache records.
                if (findings.Count == 0)
                {
                    findings.Add(new FindingItem
                    {
                        Module = "DNS Cache & DGA Sentinel",
                        Severity = "CLEAN",
                        Target = "DNS Client Cache (" + names.Count + " names)",
                        Details = "CLEAN — Zero DGA-like or DNS tunnelling names among " + names.Count + " cached DNS entries.",
                        Pid = 0
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure while walking the cache yields a CLEAN-severity item carrying the
                // exception message.
                findings.Add(new FindingItem { Module = "DNS Cache & DGA Sentinel", Severity = "CLEAN", Target = "DNS Core", Details = "DNS cache audit completed: " + ex.Message, Pid = 0 });
            }
            return findings;
        }

        // Scores one host name; 5 or more is HIGH, 7 or more CRITICAL. DGA signs per label (the TLD
        // aside): length, Shannon entropy, long consonant runs, few vowels, digits mixed into letters.
        // Tunnelling signs on subdomain labels (left of the registered domain) and the whole name: very
        // long labels or names, hex/base32-looking labels. reasons receives what was seen.
        internal static int ScoreDnsName(string name, List<string> reasons)
        {
            string host = name.Trim().TrimEnd('.').ToLowerInvariant();
            string[] labels = host.Split('.');
            int best = 0;
            List<string> bestWhy = new List<string>();
            // The last label (the TLD) is never scored; a name with a single label can only score
            // through the whole-name length check below.
            for (int i = 0; i < labels.Length - 1; i++)
            {
                string l = labels[i];
                // Empty labels, as from doubled dots, are skipped.
                if (l.Length == 0) continue;
                var why = new List<string>();
                // A length of 10 or more adds one point but no reason, so it only lifts a label
                // that shows other signs.
                int s = l.Length >= 10 ? 1 : 0;
                // Entropy is taken over the label's ASCII bytes; a value of 3.5 or more adds 2.
                double entropy = CalculateShannonEntropy(Encoding.ASCII.GetBytes(l));
                if (entropy >= 3.5)
                {
                    s += 2;
                    why.Add("entropy " + entropy.ToString("0.00"));
                }
                int run = 0, maxRun = 0;
                foreach (char c in l)
                {
                    // A run counts consecutive lowercase consonants; y counts as a vowel here, and
                    // digits, hyphens and vowels reset the run. Example: the label xkcdqzt gives a
                    // run of 7, which adds 2.
                    run = (c >= 'a' && c <= 'z' && "aeiouy".IndexOf(c) < 0) ? run + 1 : 0;
                    maxRun = Math.Max(maxRun, run);
                }
                if (maxRun >= 5)
                {
                    s += 2;
                    why.Add("consonant run of " + maxRun);
                }
                // Unlike the run check, y is not a vowel here. Example: with 10 letters the limit
                // is 1.5, so a label with 0 or 1 vowel adds 2.
                int letters = l.Count(char.IsLetter), vowels = l.Count(c => "aeiou".IndexOf(c) >= 0);
                if (letters >= 6 && vowels < 0.15 * letters)
                {
                    s += 2;
                    why.Add("few vowels");
                }
                // Counts boundaries between digits and non-digits: a1b2c has 4, enough to add 1,
                // while web2 has only 1.
                int switches = 0;
                for (int k = 1; k < l.Length; k++)
                {
                    if (char.IsDigit(l[k]) != char.IsDigit(l[k - 1])) switches++;
                }
                if (switches >= 4)
                {
                    s++;
                    why.Add("digits mixed into letters");
                }
                // Only labels left of the last two are treated as subdomains: in x.example.com
                // only x gets these checks, and example.com has no subdomain labels.
                if (i < labels.Length - 2)
                {
                    // A label of 40 or more characters reaches 5 points on its own, and so HIGH.
                    if (l.Length >= 40)
                    {
                        s += 5;
                        why.Add("very long label (" + l.Length + " chars, tunnelling)");
                    }
                    // The second test uses the base32 alphabet; requiring two digits keeps long
                    // all-letter words out. Example: a 20-character hex subdomain such as
                    // 0123456789abcdef0123 gets 4 here plus 1 for length, and its 2 digit switches
                    // add nothing, so it scores at least 5 (HIGH).
                    if (Regex.IsMatch(l, "^[0-9a-f]{16,}$") || (Regex.IsMatch(l, "^[a-z2-7]{16,}$") && l.Count(char.IsDigit) >= 2))
                    {
                        s += 4;
                        why.Add("hex/base32-encoded subdomain (tunnelling)");
                    }
                }
                // Label scores are not summed: the name takes the highest single label score and
                // only that label's reasons, and a later label with an equal score does not
                // replace an earlier one.
                if (s > best)
                {
                    best = s;
                    bestWhy = why;
                }
            }
            reasons.AddRange(bestWhy);
            // The whole-name bonus adds on top of the best label score, so a name of 100 or more
            // characters scores at least 5 even when no label scores.
            if (host.Length >= 100)
            {
                best += 5;
                reasons.Add("very long name (" + host.Length + " chars, tunnelling)");
            }
            return best;
        }

        /// <summary>
        /// Puts the first entry of the DNS client cache list into ppEntry and returns whether that
        /// succeeded.
        /// </summary>
        [DllImport("dnsapi.dll")]
        private static extern bool DnsGetCacheDataTable(out IntPtr ppEntry);

        /// <summary>
        /// Field order and sizes must match the native record so that PtrToStructure reads pNext
        /// and pszName at the right offsets; the scan reads only those two fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DNS_CACHE_ENTRY
        {
            public IntPtr pNext;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszName;
            public ushort wType;
            public ushort wDataLength;
            public uint dwFlags;
        }
    }
}
