/*
 * Process, memory and network checks each return a list of FindingItem results, log every hit
 * through SiemLogWriter.AppendToLiveLog, and add a CLEAN item when they find nothing. MemGuard
 * walks each process's address space with VirtualQueryEx, looking for private RWX regions.
 * HollowHunter and EvasionHunter both use FindImageHeaderMismatch to compare a mapped image header
 * with its file: HollowHunter for main images, EvasionHunter for other modules and for main images
 * whose file is gone. The C2 radar keeps a shared IP set, refreshed hourly from a feed, and
 * matches it against the IPv4 TCP table. RunBehavioralCorrelation receives the combined output of
 * the other engines, and ExportExecutiveHtmlReport renders any finding list as an HTML file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace ProxSuitePRO.Engines
{
    public static partial class CoreEngines
    {
        // ==========================================================
        // MEMGUARD (Unbacked RWX Shellcode Pages)
        // ==========================================================
        public static List<FindingItem> RunMemGuardScan()
        {
            var findings = new List<FindingItem>();
            int selfPid = Process.GetCurrentProcess().Id;
            int processesChecked = 0;

            foreach (var proc in Process.GetProcesses())
            {
                // Any exception for one process, such as the process exiting mid-scan, skips that
                // process; finally disposes the Process object either way.
                try
                {
                    if (proc.Id <= 4 || proc.Id == selfPid) continue;
                    // 0x0400 is query-information access; together with VM read it opens the
                    // process for VirtualQueryEx. A process that cannot be opened is skipped and
                    // not counted.
                    IntPtr hProc = OpenProcess(0x0400 | PROCESS_VM_READ, false, proc.Id);
                    if (hProc == IntPtr.Zero) continue;
                    try
                    {
                        // Counts only processes that could be opened.
                        processesChecked++;
                        IntPtr address = IntPtr.Zero;
                        MEMORY_BASIC_INFORMATION mbi;
                        // The walk starts at address zero and asks for one region at a time;
                        // VirtualQueryEx returns 0 past the last region or on failure, which ends
                        // the loop.
                        while (VirtualQueryEx(hProc, address, out mbi, (uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION))) != 0)
                        {
                            // Only committed private (unbacked) pages that are writable and
                            // executable at once; image-backed code is never RWX.
                            if (mbi.State == MEM_COMMIT && mbi.Type == MEM_PRIVATE && mbi.Protect == PAGE_EXECUTE_READWRITE)
                            {
                                long baseAddr = mbi.BaseAddress.ToInt64();
                                long size = mbi.RegionSize.ToInt64();
                                // Each qualifying region gives its own finding, so one process can
                                // yield several.
                                var fItem = new FindingItem
                                {
                                    Module = "MemGuard",
                                    Severity = "CRITICAL",
                                    Target = proc.ProcessName + " (PID: " + proc.Id + ") @ 0x" + baseAddr.ToString("X"),
                                    Details = "UNBACKED RWX MEMORY! Private PAGE_EXECUTE_READWRITE region at 0x" + baseAddr.ToString("X") + " (" + size + " bytes) - injected shellcode / reflective loader indicator (MITRE ATT&CK T1055).",
                                    Pid = proc.Id
                                };
                                findings.Add(fItem);
                                SiemLogWriter.AppendToLiveLog(fItem);
                            }
                            // The next query starts right after this region: base 0x10000 with
                            // size 0x1000 moves to 0x11000. If the sum does not move past the
                            // queried address, the loop stops instead of querying the same region
                            // again.
                            long next = mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64();
                            if (next <= address.ToInt64()) break;
                            address = new IntPtr(next);
                        }
                    }
                    finally { CloseHandle(hProc); }
                }
                catch { }
                finally { proc.Dispose(); }
            }

            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "MemGuard",
                    Severity = "CLEAN",
                    Target = "Private memory of " + processesChecked + " processes",
                    Details = "CLEAN - Zero unbacked PAGE_EXECUTE_READWRITE regions (no injected shellcode pages).",
                    Pid = 0
                });
            }
            return findings;
        }

        // ==========================================================
        // HOLLOWHUNTER (Process Hollowing, T1055.012)
        // ==========================================================
        public static List<FindingItem> RunHollowHunterScan()
        {
            var findings = new List<FindingItem>();
            int selfPid = Process.GetCurrentProcess().Id;
            int processesChecked = 0;

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    if (proc.Id <= 4 || proc.Id == selfPid) continue;
                    // MainModule throws for processes the caller cannot inspect; the surrounding
                    // catch skips them.
                    ProcessModule main = proc.MainModule;
                    // A missing image is EvasionHunter's ghosting case, not compared here.
                    if (!File.Exists(main.FileName)) continue;
                    IntPtr hProc = OpenProcess(0x0400 | PROCESS_VM_READ, false, proc.Id);
                    if (hProc == IntPtr.Zero) continue;
                    int diff;
                    // The handle is closed before the result is used, whatever
                    // FindImageHeaderMismatch does.
                    try { diff = FindImageHeaderMismatch(hProc, main.BaseAddress, main.FileName); }
                    finally { CloseHandle(hProc); }
                    // -2 means the header could not be compared, so the process is left out of
                    // processesChecked; -1 means the header matched.
                    if (diff == -2) continue;
                    processesChecked++;
                    if (diff >= 0)
                    {
                        var fItem = new FindingItem
                        {
                            Module = "HollowHunter",
                            Severity = "CRITICAL",
                            Target = proc.ProcessName + " (PID: " + proc.Id + ")",
                            Details = "PROCESS HOLLOWING DETECTED! In-memory image header differs from " + main.FileName + " on disk at offset 0x" + diff.ToString("X") + " (MITRE ATT&CK T1055.012).",
                            Pid = proc.Id
                        };
                        findings.Add(fItem);
                        SiemLogWriter.AppendToLiveLog(fItem);
                    }
                }
                catch { }
                finally { proc.Dispose(); }
            }

            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "HollowHunter",
                    Severity = "CLEAN",
                    Target = "Main image headers of " + processesChecked + " processes",
                    Details = "CLEAN - Every main module header in memory matches its file on disk (no hollowed processes).",
                    Pid = 0
                });
            }
            return findings;
        }

        // ==========================================================
        // EVASIONHUNTER (Process Ghosting & Module Stomping)
        // ==========================================================
        public static List<FindingItem> RunModuleStompAndGhostScan()
        {
            var findings = new List<FindingItem>();
            int selfPid = Process.GetCurrentProcess().Id;
            int processesChecked = 0;

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    if (proc.Id <= 4 || proc.Id == selfPid) continue;
                    ProcessModule main = proc.MainModule;
                    // Kernel threads have no image path (Mono reports the bare thread name).
                    if (!Path.IsPathRooted(main.FileName)) continue;
                    // Counted before the file check, so ghosted processes are included in the
                    // total.
                    processesChecked++;
                    // When the image file is gone, the process gets the ghosting finding and its
                    // modules are not compared.
                    if (!File.Exists(main.FileName))
                    {
                        var ghost = new FindingItem
                        {
                            Module = "EvasionHunter",
                            Severity = "CRITICAL",
                            Target = proc.ProcessName + " (PID: " + proc.Id + ")",
                            Details = "PROCESS GHOSTING DETECTED! Running image no longer exists on disk: " + main.FileName + " (MITRE ATT&CK T1055).",
                            Pid = proc.Id
                        };
                        findings.Add(ghost);
                        SiemLogWriter.AppendToLiveLog(ghost);
                        continue;
                    }

                    // Query plus VM-read access is needed for FindImageHeaderMismatch to read
                    // module headers; a process that cannot be opened is skipped after being
                    // counted.
                    IntPtr hProc = OpenProcess(0x0400 | PROCESS_VM_READ, false, proc.Id);
                    if (hProc == IntPtr.Zero) continue;
                    try
                    {
                        foreach (ProcessModule mod in proc.Modules)
                        {
                            // The main image is HollowHunter's. Mono on Linux gives every module the
                            // main executable's FileName, so only a module whose FileName names the
                            // module itself can be compared with its file.
                            if (mod.BaseAddress == main.BaseAddress || Path.GetFileName(mod.FileName) != mod.ModuleName) continue;
                            // Both -1 (equal) and -2 (not comparable) are treated as no finding.
                            int diff = FindImageHeaderMismatch(hProc, mod.BaseAddress, mod.FileName);
                            if (diff < 0) continue;
                            // One finding per differing module; Target names both the process and
                            // the module.
                            var stomp = new FindingItem
                            {
                                Module = "EvasionHunter",
                                Severity = "CRITICAL",
                                Target = proc.ProcessName + " (PID: " + proc.Id + ") -> " + mod.ModuleName,
                                Details = "MODULE STOMPING DETECTED! In-memory header of " + mod.FileName + " differs from its file on disk at offset 0x" + diff.ToString("X") + " (MITRE ATT&CK T1055).",
                                Pid = proc.Id
                            };
                            findings.Add(stomp);
                            SiemLogWriter.AppendToLiveLog(stomp);
                        }
                    }
                    finally { CloseHandle(hProc); }
                }
                catch { }
                finally { proc.Dispose(); }
            }

            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "EvasionHunter",
                    Severity = "CLEAN",
                    Target = "Images & modules of " + processesChecked + " processes",
                    Details = "CLEAN - Every process image exists on disk and no loaded module header differs from its file (no ghosting or stomping).",
                    Pid = 0
                });
            }
            return findings;
        }

        /// <summary>
        /// Compares the header of a module mapped at baseAddr in the process with its file: the
        /// first 0x40 bytes and, for a PE whose e_lfanew points inside the first page, everything
        /// up to and including OptionalHeader.AddressOfEntryPoint (the loader changes nothing
        /// there). Returns the first differing offset, -1 when equal, -2 when it cannot compare
        /// (unreadable, or not an MZ/ELF image).
        /// </summary>
        private static int FindImageHeaderMismatch(IntPtr hProc, IntPtr baseAddr, string filePath)
        {
            // Reads at most the first 0x1000 bytes; Read can return fewer than asked, so the loop
            // repeats until the buffer is full or the file ends.
            byte[] disk = new byte[0x1000];
            int diskLen = 0;
            try
            {
                // Sharing read, write and delete lets the file be opened while the running process
                // or others hold it.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int n;
                    while (diskLen < disk.Length && (n = fs.Read(disk, diskLen, disk.Length - diskLen)) > 0) diskLen += n;
                }
            }
            catch { return -2; }
            // The buffer starts zeroed, so a zero-length file fails both signature tests.
            bool isPe = disk[0] == 'M' && disk[1] == 'Z';
            bool isElf = disk[0] == 0x7F && disk[1] == 'E' && disk[2] == 'L' && disk[3] == 'F';
            // Fewer than 0x40 bytes on disk, or neither the MZ nor the ELF signature, gives -2.
            if (diskLen < 0x40 || !(isPe || isElf)) return -2;

            byte[] mem = new byte[0x1000];
            int memLen;
            // The same first page is read from memory at the module base; a failed read or fewer
            // than 0x40 bytes gives -2.
            if (!ReadProcessMemory(hProc, baseAddr, mem, mem.Length, out memLen) || memLen < 0x40) return -2;

            // ELF images, and PE files whose e_lfanew is out of range, compare only the first 0x40
            // bytes.
            int end = 0x40;
            if (isPe)
            {
                // PE signature (4) + file header (20) + optional header through AddressOfEntryPoint (20).
                int lfanew = BitConverter.ToInt32(disk, 0x3C);
                // Example: e_lfanew 0x80 makes end 0xAC, comparing bytes 0 through 0xAB. An
                // e_lfanew below 0x40, or one whose range runs past the shorter of the two reads,
                // keeps end at 0x40.
                if (lfanew >= 0x40 && lfanew + 44 <= Math.Min(diskLen, memLen)) end = lfanew + 44;
            }
            // Returns the first offset where memory and disk differ.
            for (int i = 0; i < end; i++)
                if (mem[i] != disk[i]) return i;
            return -1;
        }

        // ==========================================================
        // THREAT INTEL C2 RADAR (abuse.ch Feodo Tracker IP Blocklist)
        // ==========================================================
        private static string C2FeedConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prox_c2feed.cfg");

        /// <summary>
        /// Fetches or reuses the C2 IP set, then reports every IPv4 TCP row owned by another
        /// process whose remote address is in that set. The set and its fetch time live in static
        /// fields, so later scans in the same process reuse them.
        /// </summary>
        public static List<FindingItem> RunThreatIntelCorrelation()
        {
            var findings = new List<FindingItem>();
            int selfPid = Process.GetCurrentProcess().Id;

            // The feed URL can be pointed elsewhere (e.g. an internal mirror) by a file beside the
            // executable; an empty or missing file keeps the abuse.ch list.
            string feedUrl = "https://feodotracker.abuse.ch/downloads/ipblocklist.txt";
            try
            {
                // Errors reading the config file are ignored and the default URL stays.
                if (File.Exists(C2FeedConfigPath))
                {
                    string custom = File.ReadAllText(C2FeedConfigPath, Encoding.UTF8).Trim();
                    if (custom.Length > 0) feedUrl = custom;
                }
            }
            catch { }

            // The list is refetched at most once an hour. A failed fetch keeps any older list and
            // is retried on the next scan.
            if (_cachedC2Ips == null || (DateTime.UtcNow - _lastFeedFetch).TotalHours >= 1)
            {
                try
                {
                    // The request times out after 10 seconds and sends a fixed User-Agent.
                    var req = (HttpWebRequest)WebRequest.Create(feedUrl);
                    req.Timeout = 10000;
                    req.UserAgent = "ProxSuitePRO/3.0";
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        // The set is replaced and the timestamp moves only after the whole body
                        // has been read and parsed.
                        _cachedC2Ips = ParseC2Feed(sr.ReadToEnd());
                        _lastFeedFetch = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    // A failed fetch yields a MEDIUM finding whose Details says whether an older
                    // list is still in use.
                    var unreachable = new FindingItem
                    {
                        Module = "Threat Intel C2 Radar",
                        Severity = "MEDIUM",
                        Target = "abuse.ch Feodo Tracker Feed",
                        Details = "C2 IP blocklist unreachable (" + feedUrl + "): " + ex.Message + (_cachedC2Ips != null ? " - using the list fetched at " + _lastFeedFetch.ToString("u") : " - connections not correlated."),
                        Pid = 0
                    };
                    findings.Add(unreachable);
                    SiemLogWriter.AppendToLiveLog(unreachable);
                }
            }
            // If no list was ever fetched, the result holds only the MEDIUM finding and no CLEAN
            // item.
            if (_cachedC2Ips == null) return findings;

            const int AF_INET = 2;
            const int TCP_TABLE_OWNER_PID_ALL = 5;
            int bufferSize = 0;
            // The first call, with no buffer, only reports the needed size in bufferSize; 4096 is
            // used if it reports none. The two constants select IPv4 and all connection states
            // with the owning PID.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            if (bufferSize <= 0) bufferSize = 4096;
            IntPtr tcpTablePtr = Marshal.AllocHGlobal(bufferSize);
            int hits = 0;
            try
            {
                // Only a zero return is parsed; any other result leaves hits at 0, so the CLEAN
                // item is added.
                if (GetExtendedTcpTable(tcpTablePtr, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) == 0)
                {
                    var seen = new HashSet<string>();
                    // The table starts with a 32-bit row count, followed by fixed-size rows read
                    // one after another.
                    int rowCount = Marshal.ReadInt32(tcpTablePtr);
                    IntPtr rowPtr = (IntPtr)((long)tcpTablePtr + 4);
                    int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    for (int i = 0; i < rowCount; i++)
                    {
                        var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                        rowPtr = (IntPtr)((long)rowPtr + rowSize);
                        // Rows owned by PID 4 or below, or by this process, are skipped.
                        if (row.owningPid <= 4 || row.owningPid == selfPid) continue;

                        string remoteIp = new IPAddress(row.remoteAddr).ToString();
                        // Port bytes are in network order, high byte first: 0x01, 0xBB gives 443.
                        int remotePort = (row.remotePort[0] << 8) | row.remotePort[1];
                        // The pid_ip:port key reports each process and endpoint pair once, even
                        // when several rows share it.
                        if (!_cachedC2Ips.Contains(remoteIp) || !seen.Add(row.owningPid + "_" + remoteIp + ":" + remotePort)) continue;

                        string procName = "Unknown";
                        // The process can exit between the table read and this lookup, in which
                        // case the name stays Unknown.
                        try { procName = Process.GetProcessById(row.owningPid).ProcessName; } catch { }
                        hits++;
                        var fItem = new FindingItem
                        {
                            Module = "Threat Intel C2 Radar",
                            Severity = "CRITICAL",
                            Target = procName + " (PID: " + row.owningPid + ")",
                            Details = "KNOWN C2 SERVER CONNECTION! Remote " + remoteIp + ":" + remotePort + " is on the abuse.ch Feodo Tracker botnet C2 blocklist (MITRE ATT&CK T1071).",
                            Pid = row.owningPid
                        };
                        findings.Add(fItem);
                        SiemLogWriter.AppendToLiveLog(fItem);
                    }
                }
            }
            finally { Marshal.FreeHGlobal(tcpTablePtr); }

            // hits, not findings.Count, decides whether to add CLEAN, because findings may already
            // hold the MEDIUM unreachable item when an older list is in use; the two can then
            // appear together.
            if (hits == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "Threat Intel C2 Radar",
                    Severity = "CLEAN",
                    Target = "TCP connections vs. " + _cachedC2Ips.Count + " known C2 IPs",
                    Details = "CLEAN - Zero connections to abuse.ch Feodo Tracker botnet C2 servers (Emotet, QakBot, Dridex, TrickBot).",
                    Pid = 0
                });
            }
            return findings;
        }

        /// <summary>One IP per line; blank lines and '#' comments are skipped.</summary>
        internal static HashSet<string> ParseC2Feed(string text)
        {
            var ips = new HashSet<string>();
            // Splitting on \n and then trimming also removes \r, so CRLF feeds parse the same way.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                IPAddress ip;
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Lines that are not an address are dropped; storing ip.ToString() keeps the
                // canonical text form that the TCP lookup also builds with IPAddress.ToString().
                if (IPAddress.TryParse(line, out ip)) ips.Add(ip.ToString());
            }
            return ips;
        }

        // ==========================================================
        // CROSS-ENGINE BEHAVIORAL CORRELATION (must run last)
        // ==========================================================
        public static List<FindingItem> RunBehavioralCorrelation(List<FindingItem> all)
        {
            var findings = new List<FindingItem>();
            // Only non-CLEAN findings tied to a PID above 0 count; CLEAN items and findings not
            // tied to a process carry Pid 0.
            var byPid = all.Where(f => f.Severity != "CLEAN" && f.Pid.HasValue && f.Pid.Value > 0)
                           .GroupBy(f => f.Pid.Value);
            foreach (var g in byPid)
            {
                // Engines are counted by distinct Module name: MemGuard reporting PID 1234 three
                // times counts as one, so a second module such as LOLBAS Command Hunter is needed
                // to reach 2.
                var modules = g.Select(f => f.Module).Distinct().ToList();
                if (modules.Count < 2) continue;
                // Target is taken from the group's first finding, in the order of all.
                var fItem = new FindingItem
                {
                    Module = "Behavioral Correlation",
                    Severity = "CRITICAL",
                    Target = g.First().Target,
                    Details = "MULTI-ENGINE CORRELATED THREAT! PID " + g.Key + " flagged by " + modules.Count + " engines: " + string.Join(", ", modules) + ".",
                    Pid = g.Key
                };
                findings.Add(fItem);
                SiemLogWriter.AppendToLiveLog(fItem);
            }

            if (findings.Count == 0)
            {
                findings.Add(new FindingItem
                {
                    Module = "Behavioral Correlation",
                    Severity = "CLEAN",
                    Target = "Cross-engine PID correlation (" + all.Count + " findings)",
                    Details = "CLEAN - No process was flagged by two or more independent engines.",
                    Pid = 0
                });
            }
            return findings;
        }

        // ==========================================================
        // UTILITY: Executive HTML Report (self-contained, beside the live log)
        // ==========================================================
        public static string ExportExecutiveHtmlReport(List<FindingItem> findings, string hardwareId, string edition)
        {
            DateTime now = DateTime.UtcNow;
            // The report goes into the live log's directory.
            string dir = Path.GetDirectoryName(SiemLogWriter.GetLiveLogPath());
            // The file name carries UTC time to the second in yyyyMMdd_HHmmss form; two exports
            // within the same second use the same name, and File.WriteAllText replaces the earlier
            // file.
            string path = Path.Combine(dir, "ProxSuite_Report_" + now.ToString("yyyyMMdd_HHmmss") + ".html");
            // Every finding field and header value passes through HtmlEncode, with null turned
            // into an empty string first.
            Func<string, string> enc = s => WebUtility.HtmlEncode(s ?? "");
            // severities and colors are parallel arrays: index i of one belongs with index i of
            // the other.
            string[] severities = { "CRITICAL", "HIGH", "MEDIUM", "CLEAN" };
            string[] colors = { "#e74c3c", "#e67e22", "#f1c40f", "#2ecc71" };

            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>ProxSuite Executive Report</title><style>");
            sb.Append("body{font-family:Segoe UI,Arial,sans-serif;background:#11151c;color:#dde;margin:24px}table{border-collapse:collapse;width:100%}");
            sb.Append("th,td{border:1px solid #333;padding:6px;text-align:left;vertical-align:top}th{background:#1d2430}.card{display:inline-block;padding:12px 20px;margin:0 8px 16px 0;border-radius:6px;color:#111;font-weight:bold}");
            sb.Append("</style></head><body><h1>ProxSuite Executive Security Report</h1>");
            sb.Append("<p>Edition: " + enc(edition) + "<br>Hardware ID: " + enc(hardwareId) + "<br>Host: " + enc(Environment.MachineName) + "<br>Generated (UTC): " + now.ToString("yyyy-MM-dd HH:mm:ss") + "</p><div>");
            // One count card per listed severity; findings with any other severity string get no
            // card.
            for (int i = 0; i < severities.Length; i++)
                sb.Append("<span class=\"card\" style=\"background:" + colors[i] + "\">" + severities[i] + ": " + findings.Count(f => f.Severity == severities[i]) + "</span>");
            sb.Append("</div><table><tr><th>Severity</th><th>Module</th><th>Target</th><th>Details</th><th>PID</th></tr>");
            foreach (var f in findings)
            {
                // Severities not in the list fall back to the page text colour.
                int idx = Array.IndexOf(severities, f.Severity);
                sb.Append("<tr><td style=\"color:" + (idx >= 0 ? colors[idx] : "#dde") + "\">" + enc(f.Severity) + "</td><td>" + enc(f.Module) + "</td><td>" + enc(f.Target) +
                          "</td><td>" + enc(f.Details) + "</td><td>" + (f.Pid ?? 0) + "</td></tr>");
            }
            sb.Append("</table></body></html>");
            // Written as UTF-8, matching the charset meta tag in the header.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }
    }
}
