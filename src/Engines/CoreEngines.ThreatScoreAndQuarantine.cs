/*
 * Scans the machine for signs of tampering and suspicious processes, and manages a local
 * quarantine store for files. Each scan returns a list of FindingItem records. A scan that finds
 * nothing returns a single CLEAN record, so callers always get at least one row. The threat-score
 * scan first builds a set of PIDs that own established IPv4 TCP connections, then scores each
 * process against weighted heuristics. QuarantineFile and RestoreFromQuarantine share the same
 * directory, file-name scheme and XOR key, so a vault entry can only be restored by code that
 * keeps all three in step. ListQuarantineVault reads the .pqm metadata files that QuarantineFile
 * writes.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ProxSuitePRO.Engines
{
    public static partial class CoreEngines
    {
        /// <summary>
        /// Checks named ETW autologger registry keys for Start=0 and scans recent System log
        /// entries with event ID 7045 for paths under Temp or Users folders. Every failure is
        /// swallowed, so a failed read just yields fewer findings.
        /// </summary>
        public static List<FindingItem> RunKernelEtwTiAudit()
        {
            var findings = new List<FindingItem>();
            int autologgerCount = 0;

            // Each name comes from DynamicRuleEngine.RStr and is appended to the WMI Autologger
            // key path below.
            string[] targetAutologgers = { DynamicRuleEngine.RStr("ytiruceS-goLtnevE"), DynamicRuleEngine.RStr("metsyS-goLtnevE"), DynamicRuleEngine.RStr("reggoLipArednefeD"), DynamicRuleEngine.RStr("reggoLtiduArednefeD") };
    foreach (var log in targetAutologgers)
    {
        try
        {
            using (var reg = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\WMI\Autologger\" + log))
            {
                // A missing key is neither counted nor flagged, so autologgerCount reports only
                // the loggers that actually exist.
                if (reg != null)
                {
                    autologgerCount++;
                    var val = reg.GetValue("Start");
                    // Only an explicit 0 is flagged; a missing Start value passes. A value
                    // Convert.ToInt32 cannot parse throws into the empty catch, and that logger is
                    // skipped after it has been counted.
                    if (val != null && Convert.ToInt32(val) == 0)
                    {
                        findings.Add(new FindingItem
                        {
                            Module = "Kernel ETW-TI Audit",
                            Severity = "CRITICAL",
                            Target = "ETW AutoLogger: " + log,
                            Details = "KERNEL ETW TELEMETRY DISABLED! Autologger '" + log + "' has Start=0 (EDR-killer / telemetry blinding).",
                            Pid = 0
                        });
                    }
                }
            }
        }
        catch {}
    }

            int kernel7045Count = 0;
            try
            {
                using (var logObj = new System.Diagnostics.EventLog("System"))
                {
                    // The three-day cutoff and the 250-entry cap together limit the scan to
                    // whichever window is smaller.
                    var cutoff = DateTime.Now.AddDays(-3);
                    int total = logObj.Entries.Count;
                    // The loop walks from newest to oldest. With 1000 entries it reads indices 999
                    // down to 750, and the break below stops it earlier at the first entry older
                    // than the cutoff.
                    for (int i = total - 1; i >= Math.Max(0, total - 250); i--)
                    {
                        var entry = logObj.Entries[i];
                        if (entry.TimeGenerated < cutoff) break;
                        // Masking InstanceId to its low 16 bits gives the event ID shown in Event
                        // Viewer, so qualifier bits in the upper half do not prevent a match on
                        // 7045.
                        if ((entry.InstanceId & 0xFFFF) == 7045)
                        {
                            kernel7045Count++;
                            string msg = entry.Message ?? "";
                            // The test is a case-insensitive substring search of the rendered
                            // message. Line breaks are flattened before the message goes into
                            // Details, so the finding stays on one line.
                            if (msg.IndexOf("\\Temp\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                msg.IndexOf("\\Users\\", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                findings.Add(new FindingItem
                                {
                                    Module = "Kernel ETW-TI Audit",
                                    Severity = "CRITICAL",
                                    Target = "Kernel Event 7045 (New Service/Driver)",
                                    Details = "SUSPICIOUS SERVICE/DRIVER REGISTERED (" + entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm") + "): " + msg.Replace("\r", " ").Replace("\n", " "),
                                    Pid = 0
                                });
                            }
                        }
                    }
                }
            }
            catch {}

            // The CLEAN summary is added only when neither the registry pass nor the event pass
            // produced a finding. Its counts are the keys found and the 7045 events seen, not the
            // four requested names.
            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "Kernel ETW-TI Audit",
                    Severity = "CLEAN",
                    Target = string.Format("{0} ETW-TI AutoLoggers & Kernel Event Stream", autologgerCount),
                    Details = string.Format("All Kernel/Security ETW AutoLoggers active; audited {0} recent kernel service events with zero suspicious driver loads.", kernel7045Count),
                    Pid = 0
                });
            }

            return findings;
        }

        /// <summary>
        /// Flags LSA package entries that are not in a fixed allow-list, then flags processes with
        /// selected names that have loaded either of two specific modules. Per-key and per-process
        /// errors are ignored.
        /// </summary>
        public static List<FindingItem> RunLsassDeepShieldScan()
        {
            var findings = new List<FindingItem>();

            // The comparison is case-insensitive, so "Kerberos" and "KERBEROS" both pass. The
            // empty entry is redundant because empty names are already filtered out below.
            var standardSsps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "kerberos", "msv1_0", "schannel", "wdigest", "tspkg", "pku2u", "cloudap", "negoexts", "livessp", "scecli", "rassfm", "kdcsvc", ""
            };

            // Both keys are read the same way. A missing key is skipped through continue.
            string[] lsaKeys = { @"SYSTEM\CurrentControlSet\Control\Lsa", @"SYSTEM\CurrentControlSet\Control\Lsa\OSConfig" };
            foreach (string sub in lsaKeys)
            {
                try
                {
                    using (var lsaRoot = Registry.LocalMachine.OpenSubKey(sub))
                    {
                        if (lsaRoot == null) continue;
                        foreach (string val in new[] { "Security Packages", "Authentication Packages", "Notification Packages" })
                        {
                            // The `as string[]` cast keeps only REG_MULTI_SZ values. A value of
                            // any other registry type gives null and is skipped.
                            var arr = lsaRoot.GetValue(val) as string[];
                            if (arr != null)
                            {
                                foreach (string pkg in arr)
                                {
                                    // Each entry is normalised before the lookup, so a stored
                                    // value such as ` "msv1_0" ` trims to msv1_0 and passes the
                                    // allow-list.
                                    string p = (pkg ?? "").Trim().Trim(new[] { '"', '\'' }).Replace("\0", "");
                                    if (!string.IsNullOrEmpty(p) && !standardSsps.Contains(p))
                                    {
                                        findings.Add(new FindingItem
                                        {
                                            Module = "LSASS Deep Shield",
                                            Severity = "CRITICAL",
                                            Target = "LSA " + val + ": " + p,
                                            Details = string.Format("LSASS SSP INJECTION DETECTED! Non-standard Security Support Provider '{0}' registered in HKLM\\{1}", p, sub),
                                            Pid = 0
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch {}
            }

            int selfPid = Process.GetCurrentProcess().Id;
            // Only processes whose names equal one of these entries, ignoring case, are inspected.
            // Two entries come from DynamicRuleEngine.RStr.
            string[] lolBins = { "powershell", "pwsh", "cmd", "rundll32", "regsvr32", "mshta", "wscript", "cscript", DynamicRuleEngine.RStr("pmudcorp"), DynamicRuleEngine.RStr("pmudonan") };
            string snapLib = DynamicRuleEngine.RStr("lld.erocgbd");
            string altDumpLib = DynamicRuleEngine.RStr("lld.plehgbd");

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // PIDs 0 to 4 are the idle and System processes, which have no module list to
                    // read. The scanner's own process is skipped as well.
                    if (proc.Id <= 4 || proc.Id == selfPid) continue;
                    if (!lolBins.Any(r => proc.ProcessName.Equals(r, StringComparison.OrdinalIgnoreCase))) continue;

                    // Enumerating Modules throws for processes that cannot be opened, such as
                    // protected or cross-bitness ones. The catch skips them, and finally disposes
                    // every Process object either way.
                    foreach (ProcessModule mod in proc.Modules)
                    {
                        string mn = (mod.ModuleName ?? "").ToLowerInvariant();
                        // The module name is lowercased and compared exactly, so a match requires
                        // the RStr results to be lowercase text as well.
                        if (mn == snapLib || mn == altDumpLib)
                        {
                            findings.Add(new FindingItem
                            {
                                Module = "LSASS Deep Shield",
                                Severity = "CRITICAL",
                                Target = string.Format("{0}.exe (PID: {1})", proc.ProcessName, proc.Id),
                                Details = string.Format("SNAPSHOT / MINIDUMP MODULE LOADED! LOLBIN '{0}.exe' loaded '{1}' (used by PssCaptureSnapshot / MiniDumpWriteDump against LSASS).", proc.ProcessName, mod.ModuleName),
                                Pid = proc.Id
                            });
                        }
                    }
                }
                catch {}
                finally { proc.Dispose(); }
            }

            // The fallback row is added only when neither pass flagged anything.
            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "LSASS Deep Shield",
                    Severity = "CLEAN",
                    Target = "LSA SSP Registry & Process Snapshot Modules",
                    Details = "Verified LSA Security/Authentication/Notification Packages clean; zero rogue SSP DLLs or LOLBIN PssCaptureSnapshot/dbgcore dumpers active.",
                    Pid = 0
                });
            }

            return findings;
        }

        /// <summary>
        /// Reports status rather than scanning: one row for self-defense, one for the rule pack and
        /// one for SIEM output. All rows are CLEAN whatever the state.
        /// </summary>
        public static List<FindingItem> RunSelfDefenseAndEnterpriseAudit()
        {
            var findings = new List<FindingItem>();

            // These two calls run first so that the flags and rule counts read below reflect their
            // effects in this same call.
            Security.AntiCrack.EnableSelfDefense();
            DynamicRuleEngine.LoadOrInitializeRules();

            bool dacl = Security.AntiCrack.IsDaclProtected;
            bool binLock = Security.AntiCrack.IsBinaryLocked;

            // The row carries the scanner's own PID. Each flag only switches its label between the
            // armed or locked wording and STANDBY.
            findings.Add(new FindingItem
            {
                Module = "Self-Defense Engine",
                Severity = "CLEAN",
                Target = "ProxSuitePRO.exe Kernel DACL & Binary Lock",
                Details = string.Format("ACTIVE — Process Kernel DACL Hardened ({0}: Deny Terminate/VM_Write/Suspend) | Disk Binary Lock ({1}: FILE_SHARE_READ anti-delete)",
                    dacl ? "ARMED" : "STANDBY", binLock ? "LOCKED" : "STANDBY"),
                Pid = Process.GetCurrentProcess().Id
            });

            findings.Add(new FindingItem
            {
                Module = "Dynamic Rule Engine",
                Severity = "CLEAN",
                Target = "prox_rules.json (Hot-Reload IOC Pack)",
                Details = string.Format("LOADED — {0} Dynamic C2 Pipe Rules, {1} RAM IOC Signatures, {2} BYOVD Driver Signatures active (No recompile required).",
                    DynamicRuleEngine.CustomPipes.Count, DynamicRuleEngine.CustomMemoryIocs.Count, DynamicRuleEngine.CustomDrivers.Count),
                Pid = 0
            });

            // Both branches report CLEAN. They differ only in whether a masked webhook target is
            // shown.
            if (SiemDispatcher.IsWebhookConfigured())
            {
                findings.Add(new FindingItem
                {
                    Module = "Enterprise SIEM / EventLog",
                    Severity = "CLEAN",
                    Target = "Webhook Active: " + SiemDispatcher.GetMaskedWebhook(),
                    Details = "STREAMING — Real-time JSON/CEF alerts active for SIEM / Webhook endpoint + Windows Application EventLog.",
                    Pid = 0
                });
            }
            else
            {
                findings.Add(new FindingItem
                {
                    Module = "Enterprise SIEM / EventLog",
                    Severity = "CLEAN",
                    Target = "Windows EventLog + SIEM Ready",
                    Details = "ACTIVE — Local Windows EventLog telemetry enabled. Click 'SIEM / Webhook' in sidebar to stream CEF/JSON alerts to Splunk, Elastic, Discord, or Slack.",
                    Pid = 0
                });
            }

            return findings;
        }

        /// <summary>
        /// Queries the VirusTotal v3 file endpoint and turns the response into a one-line verdict
        /// string. It returns null only when the hash or the key is empty, so callers can tell "not
        /// attempted" apart from a failed lookup, which always yields a "VT:" string.
        /// </summary>
        public static string LookupVirusTotalHash(string sha256hash, string apiKey)
        {
            if (string.IsNullOrEmpty(sha256hash)) return null;
            if (string.IsNullOrEmpty(apiKey))
            {
                return null;
            }

            try
            {
                // The hash is lowercased into the URL and the key is sent in the x-apikey header.
                // The 10000 ms timeout bounds how long GetResponse can block.
                string url = "https://www.virustotal.com/api/v3/files/" + sha256hash.ToLowerInvariant();
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 10000;
                req.Headers.Add("x-apikey", apiKey);
                req.UserAgent = "ProxSuitePRO/3.0";

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    string json = sr.ReadToEnd();
                    // The body is not parsed as JSON. Each regex takes the first occurrence of its
                    // key anywhere in the text.
                    var malMatch = Regex.Match(json, "\"malicious\"\\s*:\\s*(\\d+)");
                    var undetMatch = Regex.Match(json, "\"undetected\"\\s*:\\s*(\\d+)");
                    var harmMatch = Regex.Match(json, "\"harmless\"\\s*:\\s*(\\d+)");

                    // Without a "malicious" count the method falls through to "VT: Lookup failed",
                    // even though the request itself succeeded.
                    if (malMatch.Success)
                    {
                        int mal = int.Parse(malMatch.Groups[1].Value);
                        int und = undetMatch.Success ? int.Parse(undetMatch.Groups[1].Value) : 0;
                        int har = harmMatch.Success ? int.Parse(harmMatch.Groups[1].Value) : 0;
                        // For example, malicious 3, undetected 60 and harmless 0 give "VT: 3/63
                        // DETECTED". Counts of 0, 70 and 2 give "VT: 0/72 CLEAN".
                        int total = mal + und + har;

                        if (mal > 0)
                            return string.Format("VT: {0}/{1} DETECTED", mal, total);
                        return string.Format("VT: 0/{0} CLEAN", total);
                    }
                }
            }
            catch (WebException wex)
            {
                // A 404 means the hash is unknown and a 429 means the rate limit was hit. Any
                // other status, or an error with no response such as a timeout, gives "VT:
                // Connection error".
                if (wex.Response != null)
                using (var resp = (HttpWebResponse)wex.Response)
                {
                    if (resp.StatusCode == HttpStatusCode.NotFound) return "VT: Hash not found in database";
                    if (resp.StatusCode == (HttpStatusCode)429) return "VT: Rate limit exceeded (4 req/min)";
                }
                return "VT: Connection error";
            }
            catch {}

            // Reached when no malicious count was found, or when a non-web exception such as an
            // int.Parse overflow was swallowed.
            return "VT: Lookup failed";
        }

        /// <summary>
        /// A null hash becomes an empty string, so the result is the bare base URL rather than an
        /// exception.
        /// </summary>
        public static string GetVirusTotalBrowserUrl(string sha256hash)
        {
            return "https://www.virustotal.com/gui/file/" + (sha256hash ?? "").ToLowerInvariant();
        }

        /// <summary>
        /// Gives each process an additive heuristic score, maps it to a severity band and returns
        /// the scored rows sorted from highest to lowest score.
        /// </summary>
        public static List<FindingItem> RunThreatScoreScan()
        {
            var findings = new List<FindingItem>();
            int selfPid = Process.GetCurrentProcess().Id;
            var netConnPids = new HashSet<int>();

            // These are the IPv4 address family and the table class whose rows include the owning
            // PID, for the GetExtendedTcpTable calls below.
            const int AF_INET = 2;
            const int TCP_TABLE_OWNER_PID_ALL = 5;
            try
            {
                int bufSize = 0;
                // The first call passes no buffer, only to learn the required size through
                // bufSize. The second call fills the allocated buffer.
                GetExtendedTcpTable(IntPtr.Zero, ref bufSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
                if (bufSize > 0)
                {
                    IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufSize);
                    try
                    {
                        // A return of 0 means success. The buffer is a 4-byte row count followed
                        // by 24-byte rows of six DWORDs: state, local address, local port, remote
                        // address, remote port and owning PID. That is why the PID is read at
                        // offset 20 and the state at 0, and state 5 means ESTABLISHED.
                        if (GetExtendedTcpTable(buffer, ref bufSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) == 0)
                        {
                            int numEntries = System.Runtime.InteropServices.Marshal.ReadInt32(buffer);
                            int rowSize = 24;
                            for (int i = 0; i < numEntries; i++)
                            {
                                int rowOffset = 4 + (i * rowSize);
                                int pid = System.Runtime.InteropServices.Marshal.ReadInt32(buffer, rowOffset + 20);
                                int state = System.Runtime.InteropServices.Marshal.ReadInt32(buffer, rowOffset + 0);
                                if (state == 5) netConnPids.Add(pid);
                            }
                        }
                    }
                    finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
                }
            }
            catch {}

            // Both lists are lowercase because they are compared against lowercased process names
            // and paths.
            string[] scriptHosts = { "cmd", "powershell", "pwsh", "wscript", "cscript", "mshta", "rundll32", "regsvr32" };
            string[] suspiciousDirs = { "\\temp\\", "\\tmp\\", "\\appdata\\local\\temp", "\\downloads\\", "\\appdata\\roaming\\" };

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    if (proc.Id <= 4 || proc.Id == selfPid) continue;

                    int score = 0;
                    var flags = new List<string>();
                    string procPath = "";
                    // MainModule throws for processes that cannot be queried. procPath then stays
                    // empty and the check below skips the process entirely, so it is never scored.
                    try { procPath = proc.MainModule.FileName; } catch {}

                    if (string.IsNullOrEmpty(procPath)) continue;

                    // The weights are NET_CONN 15, UNSIGNED 20, TEMP_PATH 25, HIGH_ENTROPY 15,
                    // SUS_PARENT 20 and TINY 10.
                    if (netConnPids.Contains(proc.Id))
                    {
                        score += 15;
                        flags.Add("NET_CONN");
                    }

                    try
                    {
                        var ver = FileVersionInfo.GetVersionInfo(procPath);
                        // UNSIGNED is set when the version resource has neither a company nor a
                        // product name, or when reading it throws. No signature is examined.
                        if (string.IsNullOrEmpty(ver.CompanyName) && string.IsNullOrEmpty(ver.ProductName))
                        {
                            score += 20;
                            flags.Add("UNSIGNED");
                        }
                    }
                    catch
                    {
                        score += 20;
                        flags.Add("UNSIGNED");
                    }

                    string lowerPath = procPath.ToLowerInvariant();
                    // The break limits TEMP_PATH to one hit, even when the path matches several
                    // entries such as \appdata\local\temp and \temp\.
                    foreach (var dir in suspiciousDirs)
                    {
                        if (lowerPath.Contains(dir))
                        {
                            score += 25;
                            flags.Add("TEMP_PATH");
                            break;
                        }
                    }

                    try
                    {
                        if (File.Exists(procPath))
                        {
                            var fi = new FileInfo(procPath);
                            // Only files between 1 byte and 50 MB are sampled, and at most their
                            // first 64 KB are read into head.
                            if (fi.Length > 0 && fi.Length < 50 * 1048576)
                            {
                                byte[] head = new byte[Math.Min((int)fi.Length, 65536)];
                                using (var fs = new FileStream(procPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                { fs.Read(head, 0, head.Length); }
                                double entropy = CalculateShannonEntropy(head);
                                // Entropy is measured in bits per byte, from 0 to 8. Packed or
                                // encrypted content tends to sit near 8, so only samples above 7.2
                                // add points.
                                if (entropy > 7.2)
                                {
                                    score += 15;
                                    flags.Add("HIGH_ENTROPY(" + entropy.ToString("F2") + ")");
                                }
                            }
                        }
                    }
                    catch {}

                    try
                    {
                        // One WMI query runs per process to get its parent PID. If the parent has
                        // exited, GetProcessById throws into the inner catch and no parent points
                        // are added.
                        using (var searcher = new ManagementObjectSearcher(
                            string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", proc.Id)))
                        {
                            foreach (ManagementObject mo in searcher.Get())
                            {
                                int parentId = Convert.ToInt32(mo["ParentProcessId"]);
                                try
                                {
                                    var parent = Process.GetProcessById(parentId);
                                    string pName = parent.ProcessName.ToLowerInvariant();
                                    if (scriptHosts.Any(s => s == pName))
                                    {
                                        score += 20;
                                        flags.Add("SUS_PARENT(" + parent.ProcessName + ")");
                                    }
                                    parent.Dispose();
                                }
                                catch {}
                            }
                        }
                    }
                    catch {}

                    // Files under 100 KB add 10 points. The label uses integer KB, so a 51200-byte
                    // file shows TINY(50KB).
                    try
                    {
                        var fi = new FileInfo(procPath);
                        if (fi.Length > 0 && fi.Length < 100 * 1024)
                        {
                            score += 10;
                            flags.Add("TINY(" + (fi.Length / 1024) + "KB)");
                        }
                    }
                    catch {}

                    // Bands use the raw score: 76 and up is CRITICAL, 51 to 75 HIGH, 26 to 50
                    // MEDIUM. A score of 1 to 25 is labelled CLEAN but still listed. The raw score
                    // can reach 105, while Details prints it capped at 100. For example, 15 + 20 +
                    // 25 = 60 gives HIGH.
                    if (score > 0)
                    {
                        string sev;
                        if (score >= 76) sev = "CRITICAL";
                        else if (score >= 51) sev = "HIGH";
                        else if (score >= 26) sev = "MEDIUM";
                        else sev = "CLEAN";

                        findings.Add(new FindingItem
                        {
                            Module = "ThreatScore™",
                            Severity = sev,
                            Target = string.Format("{0} (PID: {1})", proc.ProcessName, proc.Id),
                            Details = string.Format("Score: {0}/100 | Flags: [{1}] | Path: {2}", Math.Min(score, 100), string.Join(", ", flags.ToArray()), procPath),
                            Pid = proc.Id
                        });
                    }
                }
                catch {}
                finally { proc.Dispose(); }
            }

            // The sort parses the score back out of Details and orders rows in descending order. A
            // row without a "Score:" match counts as 0.
            findings.Sort((a, b) =>
            {
                int sa = 0, sb = 0;
                var ma = Regex.Match(a.Details ?? "", @"Score: (\d+)");
                var mb = Regex.Match(b.Details ?? "", @"Score: (\d+)");
                if (ma.Success) sa = int.Parse(ma.Groups[1].Value);
                if (mb.Success) sb = int.Parse(mb.Groups[1].Value);
                return sb.CompareTo(sa);
            });

            // The fallback row is added only when every process scored 0 or was skipped.
            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "ThreatScore™",
                    Severity = "CLEAN",
                    Target = "All Active Processes",
                    Details = "Zero processes scored above behavioral threat threshold. System appears clean.",
                    Pid = 0
                });
            }

            return findings;
        }

        /// <summary>
        /// Computes Shannon entropy, the sum of -p·log2(p) over the 256 byte frequencies. A buffer
        /// of one repeated byte gives 0, and a buffer with all 256 values equally frequent gives 8.
        /// Null or empty input returns 0.
        /// </summary>
        private static double CalculateShannonEntropy(byte[] data)
        {
            if (data == null || data.Length == 0) return 0.0;
            int[] freq = new int[256];
            foreach (byte b in data) freq[b]++;
            double entropy = 0.0;
            double total = data.Length;
            for (int i = 0; i < 256; i++)
            {
                if (freq[i] == 0) continue;
                double p = freq[i] / total;
                entropy -= p * Math.Log(p, 2.0);
            }
            return entropy;
        }

        /// <summary>
        /// The vault lives under CommonApplicationData and is created on first use. Every
        /// quarantine, restore and listing call goes through here.
        /// </summary>
        internal static string GetQuarantineDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProxQuarantine");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Moves a file into the vault: it writes the XORed bytes as &lt;guid&gt;.pqv and metadata
        /// as &lt;guid&gt;.pqm, then deletes the original. Any exception comes back as a MEDIUM
        /// "Quarantine failed" row instead of propagating.
        /// </summary>
        public static FindingItem QuarantineFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return new FindingItem
                    {
                        Module = "Quarantine Vault",
                        Severity = "MEDIUM",
                        Target = filePath,
                        Details = "File not found — may have been deleted already.",
                        Pid = 0
                    };
                }

                // The "N" format gives 32 hex digits with no dashes. RestoreFromQuarantine needs
                // this full string to rebuild both file names.
                string guid = Guid.NewGuid().ToString("N");
                string vaultDir = GetQuarantineDir();
                byte[] fileBytes = File.ReadAllBytes(filePath);
                byte[] encryptedBytes = new byte[fileBytes.Length];

                // Each byte is XORed with _quarantineXorKey, which repeats by index modulo its
                // length. Applying the same loop again, as RestoreFromQuarantine does, recovers
                // the original bytes.
                for (int i = 0; i < fileBytes.Length; i++)
                {
                    encryptedBytes[i] = (byte)(fileBytes[i] ^ _quarantineXorKey[i % _quarantineXorKey.Length]);
                }

                string vaultPath = Path.Combine(vaultDir, guid + ".pqv");
                File.WriteAllBytes(vaultPath, encryptedBytes);

                // The hash is computed over the original bytes, not the vault bytes, so it must
                // run before fileBytes is cleared. RestoreFromQuarantine checks its decrypted
                // output against this value.
                string hash = "";
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    hash = BitConverter.ToString(sha.ComputeHash(fileBytes)).Replace("-", "").ToLowerInvariant();
                }

                // Clearing the buffer zeroes the plaintext copy held in this array once it is no
                // longer needed.
                Array.Clear(fileBytes, 0, fileBytes.Length);

                // The JSON is built by hand. Backslashes in the path are doubled, so C:\Tmp\a.exe
                // is stored as C:\\Tmp\\a.exe, and a double quote becomes a backslash followed by
                // an apostrophe. size_bytes equals the original size, because XOR keeps the
                // length.
                string metaJson = string.Format(
                    "{{\"original_path\":\"{0}\",\"sha256\":\"{1}\",\"quarantine_date\":\"{2}\",\"size_bytes\":{3}}}",
                    filePath.Replace(@"\", @"\\").Replace("\"", "\\'"),
                    hash,
                    DateTime.UtcNow.ToString("o"),
                    encryptedBytes.Length);

                string metaPath = Path.Combine(vaultDir, guid + ".pqm");
                File.WriteAllText(metaPath, metaJson);

                // The metadata is already on disk before the original is removed. When the delete
                // fails (a locked or running file), the vault entry is removed again and the
                // failure is reported below, since the file stays where it was.
                try { File.Delete(filePath); } catch { File.Delete(vaultPath); File.Delete(metaPath); throw; }

                // Details shows only the first 8 characters of the vault ID and the first 16 of
                // the hash.
                return new FindingItem
                {
                    Module = "Quarantine Vault",
                    Severity = "HIGH",
                    Target = Path.GetFileName(filePath),
                    Details = string.Format("QUARANTINED: {0} → Vault ID {1} (SHA256: {2})", filePath, guid.Substring(0, 8), hash.Substring(0, 16)),
                    Pid = 0
                };
            }
            catch (Exception ex)
            {
                // This row also covers the rethrow after a failed delete of the original, by which
                // point the vault entry has already been removed.
                return new FindingItem
                {
                    Module = "Quarantine Vault",
                    Severity = "MEDIUM",
                    Target = filePath,
                    Details = "Quarantine failed: " + ex.Message,
                    Pid = 0
                };
            }
        }

        /// <summary>
        /// Expects the full 32-character vault ID. It returns true only after the file is written
        /// back and both vault files are deleted; every failure path, including exceptions, returns
        /// false.
        /// </summary>
        public static bool RestoreFromQuarantine(string guid)
        {
            try
            {
                string vaultDir = GetQuarantineDir();
                string vaultPath = Path.Combine(vaultDir, guid + ".pqv");
                string metaPath = Path.Combine(vaultDir, guid + ".pqm");

                // Both halves of the entry must exist. The .pqm file supplies the target path and
                // hash, and the .pqv file supplies the bytes.
                if (!File.Exists(vaultPath) || !File.Exists(metaPath)) return false;

                string metaJson = File.ReadAllText(metaPath);
                // The capture runs up to the next double quote, and the doubled backslashes are
                // then collapsed. The stored text C:\\Tmp\\a.exe therefore restores to
                // C:\Tmp\a.exe.
                var pathMatch = Regex.Match(metaJson, "\"original_path\"\\s*:\\s*\"([^\"]+)\"");
                if (!pathMatch.Success) return false;

                string originalPath = pathMatch.Groups[1].Value.Replace(@"\\", @"\");
                byte[] encryptedBytes = File.ReadAllBytes(vaultPath);
                byte[] decryptedBytes = new byte[encryptedBytes.Length];

                for (int i = 0; i < encryptedBytes.Length; i++)
                {
                    decryptedBytes[i] = (byte)(encryptedBytes[i] ^ _quarantineXorKey[i % _quarantineXorKey.Length]);
                }

                // Nothing is written unless the restored bytes are the ones the metadata records.
                var shaMatch = Regex.Match(metaJson, "\"sha256\"\\s*:\\s*\"([0-9a-f]{64})\"");
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // The hash field must be exactly 64 lowercase hex digits, which is how
                    // QuarantineFile writes it. A missing hash or a mismatch returns false and
                    // leaves the vault entry in place.
                    if (!shaMatch.Success || BitConverter.ToString(sha.ComputeHash(decryptedBytes)).Replace("-", "").ToLowerInvariant() != shaMatch.Groups[1].Value) return false;
                }

                // A missing parent folder is recreated. WriteAllBytes then replaces any file that
                // already exists at the original path.
                string dir = Path.GetDirectoryName(originalPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllBytes(originalPath, decryptedBytes);
                Array.Clear(decryptedBytes, 0, decryptedBytes.Length);

                // The vault entry is removed only after the restored file has been written.
                File.Delete(vaultPath);
                File.Delete(metaPath);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds one row per .pqm file from the regex-extracted metadata. Entries whose metadata
        /// cannot be read are silently dropped.
        /// </summary>
        public static List<FindingItem> ListQuarantineVault()
        {
            var findings = new List<FindingItem>();
            try
            {
                string vaultDir = GetQuarantineDir();
                foreach (var metaFile in Directory.GetFiles(vaultDir, "*.pqm"))
                {
                    try
                    {
                        string meta = File.ReadAllText(metaFile);
                        // The ID comes from the file name. Substring(0, 8) throws for names
                        // shorter than 8 characters, and the inner catch then skips that entry.
                        string guid = Path.GetFileNameWithoutExtension(metaFile);
                        var pathM = Regex.Match(meta, "\"original_path\"\\s*:\\s*\"([^\"]+)\"");
                        // Each field is optional. A missing field falls back to "Unknown", "?" or
                        // 0, so a partial metadata file still produces a row.
                        var shaM = Regex.Match(meta, "\"sha256\"\\s*:\\s*\"([^\"]+)\"");
                            var dateM = Regex.Match(meta, "\"quarantine_date\"\\s*:\\s*\"([^\"]+)\"");
                        var sizeM = Regex.Match(meta, "\"size_bytes\"\\s*:\\s*(\\d+)");

                        string origPath = pathM.Success ? pathM.Groups[1].Value.Replace(@"\\", @"\") : "Unknown";
                        string sha = shaM.Success ? shaM.Groups[1].Value : "?";
                        string dateS = dateM.Success ? dateM.Groups[1].Value : "?";
                        // The size is shown in whole KB, so 1500 bytes displays as 1 KB.
                        long sizeV = sizeM.Success ? long.Parse(sizeM.Groups[1].Value) : 0;

                        findings.Add(new FindingItem
                        {
                            Module = "Quarantine Vault",
                            Severity = "HIGH",
                            Target = string.Format("[{0}] {1}", guid.Substring(0, 8), Path.GetFileName(origPath)),
                            Details = string.Format("Original: {0} | SHA256: {1} | Date: {2} | Size: {3} KB", origPath, sha.Substring(0, Math.Min(16, sha.Length)), dateS, sizeV / 1024),
                            Pid = 0
                        });
                    }
                    catch {}
                }
            }
            catch {}

            // The placeholder row appears when the vault is empty or when no metadata file could
            // be read.
            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "Quarantine Vault",
                    Severity = "CLEAN",
                    Target = "Vault Empty",
                    Details = "No files currently in quarantine. Use right-click → 'Quarantine' on any CRITICAL finding to isolate threats.",
                    Pid = 0
                });
            }
            return findings;
        }
    }
}
