/*
 * Hunts for suspicious parent-to-child launches among running processes. AnalyzeLineage takes one
 * WMI snapshot of every process's PID, parent PID and name into two dictionaries keyed by PID. It
 * then checks each pair against the Chains table through MatchChain and reports every hit as a
 * critical finding. Bare normalises names so that case and a trailing ".exe" do not matter, but
 * the table itself must stay lowercase and suffix-free for lookups to match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace ProxSuitePRO.Engines
{
    /// <summary>
    /// Parent -> child execution chain hunter: a running process whose parent is one of the listed
    /// hosts and whose own name is a shell or script host the parent should never start.
    /// </summary>
    public class ProcessTreeAnalyzer
    {
        // Parents, children they must not start, what the chain means, MITRE technique. Names are
        // lowercase without ".exe".
        internal static readonly string[][][] Chains =
        {
            new[] { new[] { "winword", "excel", "powerpnt", "outlook", "msaccess", "mspub", "onenote", "visio" },
                    new[] { "cmd", "powershell", "pwsh", "wscript", "cscript", "mshta" },
                    new[] { "Office document spawned a shell/script host (malicious macro)", "T1204.002" } },
            new[] { new[] { "w3wp", "httpd", "nginx", "tomcat", "tomcat7", "tomcat8", "tomcat9", "php-cgi" },
                    new[] { "cmd", "powershell", "pwsh" },
                    new[] { "Web server spawned a shell (web shell)", "T1505.003" } },
            new[] { new[] { "spoolsv" }, new[] { "powershell", "pwsh" },
                    new[] { "Print Spooler spawned PowerShell (spooler exploitation)", "T1068" } },
            new[] { new[] { "wmiprvse" }, new[] { "cmd" },
                    new[] { "WMI provider host spawned cmd (remote WMI execution)", "T1047" } },
            new[] { new[] { "sqlservr" }, new[] { "cmd" },
                    new[] { "SQL Server spawned cmd (xp_cmdshell)", "T1505.001" } }
        };

        // The chain's meaning and technique when parent -> child is listed, null otherwise.
        internal static string[] MatchChain(string parentName, string childName)
        {
            // Both names pass through Bare, so "WINWORD.EXE" and "winword" compare equal. Table
            // entries are compared exactly as stored, so an entry with capitals or ".exe" would
            // never match.
            string parent = Bare(parentName), child = Bare(childName);
            // The first row whose parent list and child list both contain the names wins, so if a
            // pair were listed in two rows only the earlier row's meaning would be returned.
            var chain = Chains.FirstOrDefault(c => c[0].Contains(parent) && c[1].Contains(child));
            // Index 2 holds the meaning text and the MITRE technique ID, which AnalyzeLineage
            // reads as chain[0] and chain[1].
            return chain == null ? null : chain[2];
        }

        private static string Bare(string name)
        {
            // A null name becomes empty, which matches no table entry.
            name = (name ?? "").ToLowerInvariant();
            // Stripping only a lowercase ".exe" is enough because the name was lowercased first,
            // e.g. "PowerShell.EXE" becomes "powershell".
            return name.EndsWith(".exe") ? name.Substring(0, name.Length - 4) : name;
        }

        public List<FindingItem> AnalyzeLineage()
        {
            var findings = new List<FindingItem>();
            int selfPid = Process.GetCurrentProcess().Id;
            var names = new Dictionary<int, string>();
            var parents = new Dictionary<int, int>();
            // One snapshot of all processes; a process that starts or exits after the query is
            // simply absent or stale in it.
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, Name FROM Win32_Process"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Convert.ToInt32 turns WMI's numeric IDs into int keys; a repeated PID
                    // overwrites the earlier entry.
                    int pid = Convert.ToInt32(mo["ProcessId"]);
                    names[pid] = (mo["Name"] ?? "").ToString();
                    parents[pid] = Convert.ToInt32(mo["ParentProcessId"]);
                }
            }

            foreach (var p in parents)
            {
                string parentName;
                // Skips PIDs up to 4, this process itself, and any process whose parent PID has no
                // entry in names (the parent is gone), since there is then no parent name to
                // match.
                if (p.Key <= 4 || p.Key == selfPid || !names.TryGetValue(p.Value, out parentName)) continue;
                // names[p.Key] always exists here because both dictionaries are filled in the same
                // loop.
                string[] chain = MatchChain(parentName, names[p.Key]);
                if (chain == null) continue;
                // One finding per matching process; Pid is the child's, so any action on the
                // finding targets the spawned process, not its parent.
                findings.Add(new FindingItem
                {
                    Module = "Process Tree Behavioral Hunter",
                    Severity = "CRITICAL",
                    Target = parentName + " (PID: " + p.Value + ") -> " + names[p.Key] + " (PID: " + p.Key + ")",
                    Details = "CRITICAL: Malicious parent-child execution chain! " + chain[0] + " (MITRE ATT&CK " + chain[1] + ")",
                    Pid = p.Key
                });
            }
            return findings;
        }
    }
}
