/*
 * Keeps the detection lists for pipe names, memory strings and driver file names in static
 * collections, and sends audit results to the Windows event log and an optional webhook.
 * LoadOrInitializeRules rebuilds the lists from built-in entries and then merges entries from a
 * rule file next to the executable. ExportDefaultRulesFile writes that file and reloads it. The
 * webhook address is stored in its own config file. DispatchFindings reads it on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;

namespace ProxSuitePRO.Engines
{
    public static class DynamicRuleEngine
    {
        /// <summary>
        /// Keys compare without regard to case, so a file entry whose key differs from a built-in
        /// one only in case replaces it rather than adding a second entry.
        /// </summary>
        public static Dictionary<string, string> CustomPipes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared by every reader. The contents are only complete once LoadOrInitializeRules has
        /// run.
        /// </summary>
        public static List<string> CustomMemoryIocs = new List<string>();
        public static List<string> CustomDrivers = new List<string>();

        public static string RuleFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prox_rules.json");

        /// <summary>
        /// Reverses the character order, so "abc" becomes "cba".
        /// </summary>
        internal static string RStr(string s)
        {
            char[] chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        public static void LoadOrInitializeRules()
        {
            try
            {
                // Clearing first makes each call rebuild from scratch, so entries removed from the
                // file disappear on reload instead of lingering.
                CustomPipes.Clear();
                CustomMemoryIocs.Clear();
                CustomDrivers.Clear();

                // === Built-in base rules ===
                CustomPipes["demon_pipe"] = "Havoc C2 Demon Agent";
                CustomPipes["bruteratel_"] = "Brute Ratel C4 (BRC4) Badger";
                CustomPipes["mythic_"] = "Mythic C2 Agent Pipe";
                CustomPipes["nighthawk_"] = "Nighthawk C2 Implant";

                CustomMemoryIocs.Add(RStr("tob/elif/gro.margelet.ipa")); // api.telegram.org/file/bot reverse
                CustomMemoryIocs.Add(RStr("redaoLevitcelfeR"));       // ReflectiveLoader reverse
                CustomMemoryIocs.Add(RStr("amuNxEcollAlautriV"));      // VirtualAllocExNuma reverse
                CustomMemoryIocs.Add(RStr("reffuBnacSismA"));          // AmsiScanBuffer reverse

                CustomDrivers.Add(RStr("sys.251pxecorp"));       // procexp152.sys reverse
                CustomDrivers.Add(RStr("sys.e46wvqi"));          // iqvw64e.sys reverse
                CustomDrivers.Add(RStr("sys.mocpac"));          // capcom.sys reverse

                // === Load dynamic JSON rule file if present (Hot-Reload) ===
                if (File.Exists(RuleFilePath))
                {
                    // If reading throws, the catch below ends the load and only the built-in
                    // entries remain.
                    string json = File.ReadAllText(RuleFilePath, Encoding.UTF8);
                    
                    // Parse custom pipes dynamically
                    foreach (Match m in Regex.Matches(json, @"""pipe:([^""]+)""\s*:\s*""([^""]+)"""))
                    {
                        // Matches the raw text rather than parsing JSON, so any quoted
                        // "pipe:name": "label" pair anywhere in the file counts, whatever object
                        // it sits in. Neither part may contain a double quote.
                        CustomPipes[m.Groups[1].Value] = m.Groups[2].Value;
                    }

                    // Parse custom memory IOCs
                    foreach (Match m in Regex.Matches(json, @"""ioc:([^""]+)"""))
                    {
                        // List.Contains is case-sensitive, so only exact duplicates are skipped.
                        // Any quoted string starting with ioc: matches, whether it is a key or a
                        // value.
                        if (!CustomMemoryIocs.Contains(m.Groups[1].Value))
                            CustomMemoryIocs.Add(m.Groups[1].Value);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites any existing rule file. It then reloads so the static lists match what was
        /// just written, and returns the full path of the file.
        /// </summary>
        public static string ExportDefaultRulesFile()
        {
            string defaultJson = @"{
  ""version"": ""2026.09.28-APEX"",
  ""description"": ""ProxSuite PRO Hot-Reloadable Dynamic Threat Intelligence Rules (No EXE Recompile Needed)"",
  ""pipes"": {
    ""pipe:demon_pipe"": ""Havoc C2 Demon Agent"",
    ""pipe:bruteratel_"": ""Brute Ratel C4 Badger"",
    ""pipe:mythic_"": ""Mythic C2 Implant"",
    ""pipe:nighthawk_"": ""Nighthawk C2 Beacon""
  },
  ""memory_iocs"": [
    ""ioc:api.telegram.org/file/bot""
  ]
}
";
            File.WriteAllText(RuleFilePath, defaultJson, Encoding.UTF8);
            LoadOrInitializeRules();
            return RuleFilePath;
        }
    }

    public static class SiemDispatcher
    {
        private static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prox_siem.cfg");

        /// <summary>
        /// Returns the trimmed file contents. A missing file or a read error both give an empty
        /// string, never null.
        /// </summary>
        public static string GetWebhookUrl()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    return File.ReadAllText(ConfigPath, Encoding.UTF8).Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// A blank or null address deletes the file, after which GetWebhookUrl returns an empty
        /// string.
        /// </summary>
        public static void SetWebhookUrl(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                }
                else
                {
                    File.WriteAllText(ConfigPath, url.Trim(), Encoding.UTF8);
                }
            }
            catch { }
        }

        public static bool IsWebhookConfigured()
        {
            string url = GetWebhookUrl();
            return !string.IsNullOrEmpty(url) && (url.StartsWith("http://") || url.StartsWith("https://"));
        }

        public static string GetMaskedWebhook()
        {
            string url = GetWebhookUrl();
            // Only addresses longer than 28 characters are cut. A 40-character address becomes its
            // first 24 characters plus "...", 27 in all. One of 25 to 28 characters is returned
            // whole.
            if (url.Length > 28)
                return url.Substring(0, 24) + "...";
            return url;
        }

        /// <summary>
        /// Dispatches security findings:
        /// 1. Windows Event Viewer (Application log, event ID 2050).
        /// 2. The configured webhook, if any.
        /// </summary>
        public static int DispatchFindings(List<FindingItem> findings)
        {
            // Returns how many channels succeeded, from 0 to 2. Severity is matched exactly, so
            // "high" in lower case is not counted.
            if (findings == null) return 0;
            
            // Filter High/Critical alerts for active alerting channels
            var highAlerts = findings.Where(f => f.Severity == "CRITICAL" || f.Severity == "HIGH").ToList();
            int successCount = 0;

            // 1. Windows Event Viewer Logging (SIEM Agent Ingestion)
            try
            {
                string eventMsg = $"ProxSuite PRO EDR Audit completed on host {Environment.MachineName}. Critical: {findings.Count(f => f.Severity == "CRITICAL")}, High: {findings.Count(f => f.Severity == "HIGH")}, Total Findings: {findings.Count}.";
                // The entry is a warning only when at least one finding is critical. Findings that
                // are high but not critical still log as information.
                EventLogEntryType type = highAlerts.Any(a => a.Severity == "CRITICAL") ? EventLogEntryType.Warning : EventLogEntryType.Information;
                
                EventLog.WriteEntry("Application", "[ProxSuitePRO_CEF] " + eventMsg, type, 2050);
                // Any exception in this block is swallowed, and the event log then just adds
                // nothing to the count.
                successCount++;
            }
            catch { }

            // 2. Webhook Dispatcher (Real-time active alerts)
            string webhook = GetWebhookUrl();
            // Repeats the IsWebhookConfigured test on the value already read, so the file is read
            // once for this step.
            if (!string.IsNullOrEmpty(webhook) && (webhook.StartsWith("http://") || webhook.StartsWith("https://")))
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendFormat("⚡ **ProxSuite PRO SIEM Alert Stream** | Host: `{0}` | User: `{1}` | Critical: **{2}** | High: **{3}**\n", 
                        Environment.MachineName, Environment.UserName, findings.Count(f => f.Severity == "CRITICAL"), findings.Count(f => f.Severity == "HIGH"));
                    
                    // The header counts every finding, but at most 8 high or critical ones are
                    // listed. With 12, the header shows all 12 and 4 are left out.
                    foreach (var alert in highAlerts.Take(8))
                    {
                        sb.AppendFormat("- `[{0}]` **{1}** -> `{2}`: {3}\n", 
                            alert.Severity, alert.Module, alert.Target, (alert.Details ?? "").Replace("\"", "'"));
                    }
                    if (highAlerts.Count == 0)
                    {
                        sb.Append("✅ All 25 EDR & Memory Forensics engines reported 0 active threats.");
                    }

                    // The serializer escapes quotes, backslashes and line breaks in every field.
                    string jsonPayload = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "content", sb.ToString() } });
                    // Disposed after the post. A network or HTTP failure goes to the catch and
                    // leaves the count one lower.
                    using (var client = new System.Net.WebClient())
                    {
                        client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                        // The post completes before this returns, so a caller that exits right
                        // after still delivers it.
                        client.UploadString(new Uri(webhook), "POST", jsonPayload);
                        successCount++;
                    }
                }
                catch { }
            }

            return successCount;
        }
    }
}
