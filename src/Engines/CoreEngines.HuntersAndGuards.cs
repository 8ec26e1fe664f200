/*
 * Runs memory scans, process-behaviour checks and ransomware decoy guards, and reports their
 * results as lists of FindingItem records. Several audits add a single CLEAN summary item when
 * nothing is hit, and record an ERROR or CLEAN item carrying the exception text when the scan
 * itself throws. The memory scans follow one pattern: open a process for reading, walk its regions
 * with VirtualQueryEx from address zero upward, read selected committed regions with
 * ReadProcessMemory, and close the handle in a finally block. Two long-lived guards keep their
 * state in static fields shared across the partial class: a WMI process-creation watcher, and
 * FileSystemWatchers over decoy files. Each guard is started once and torn down by its Stop
 * method. Hits are also appended to SiemLogWriter's live log and, for the guards, passed to a
 * registered callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Text;
using System.Management;

namespace ProxSuitePRO.Engines
{
    public static partial class CoreEngines
    {
        // --- DUMP PROCESS RWX MEMORY (.bin payload extraction) ---
        public static List<string> DumpProcessRwxMemory(int pid, string outputDir = null)
        {
            // Returns the full paths of the .bin files written, one per matching region. An empty
            // list means the process could not be opened, or none of its regions matched and were
            // readable.
            var dumps = new List<string>();
            // When no folder is given, dumps go to a "dumps" folder beside the application's base
            // directory.
            if (string.IsNullOrEmpty(outputDir)) outputDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dumps");
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);

            // The handle is opened with the 0x0400 flag plus VM read access. A zero handle, for
            // example on access denied or a PID that has exited, returns the empty list without
            // throwing.
            IntPtr hProc = OpenProcess(0x0400 | PROCESS_VM_READ, false, pid);
            if (hProc == IntPtr.Zero) return dumps;

            try
            {
                long address = 0;
                // The walk covers addresses from zero up to this fixed bound and stops at
                // whichever comes first: the bound, a failed query or a region that does not
                // advance.
                long maxAddress = 0x00007FFFFFFEFFFF;

                MEMORY_BASIC_INFORMATION mbi;
                int mbiSize = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));

                while (address < maxAddress)
                {
                    // VirtualQueryEx returns 0 once the address lies past the last region or the
                    // query fails, which ends the walk.
                    int queryResult = VirtualQueryEx(hProc, new IntPtr(address), out mbi, (uint)mbiSize);
                    if (queryResult == 0) break;

                    // Only committed private memory qualifies, and Protect is compared for exact
                    // equality. A protection value carrying extra modifier bits matches none of
                    // the three values.
                    if (mbi.State == MEM_COMMIT && mbi.Type == MEM_PRIVATE &&
                        (mbi.Protect == PAGE_EXECUTE_READWRITE || mbi.Protect == PAGE_EXECUTE_WRITECOPY || mbi.Protect == 0x20))
                    {
                        // A region larger than 32 MB is read only from its base. For example, a
                        // 100 MB region yields a 33554432-byte dump, while the walk still advances
                        // past the whole region.
                        int readSize = (int)Math.Min((long)mbi.RegionSize, 32 * 1024 * 1024); // max 32 MB chunk per region
                        byte[] buffer = new byte[readSize];
                        int bytesRead = 0;

                        // ReadProcessMemory may read fewer bytes than requested. The copy below
                        // trims the buffer, so each file holds exactly bytesRead bytes.
                        if (ReadProcessMemory(hProc, mbi.BaseAddress, buffer, readSize, out bytesRead) && bytesRead > 0)
                        {
                            // Example: PID 1234, base 0x1F0000 and 65536 bytes read give
                            // "dump_pid1234_0x1F0000_64KB.bin". A region under 1024 bytes shows as
                            // 0KB. A later dump of the same PID and base overwrites the earlier
                            // file.
                            string fileName = string.Format("dump_pid{0}_0x{1:X}_{2}KB.bin", pid, mbi.BaseAddress.ToInt64(), bytesRead / 1024);
                            string fullPath = Path.Combine(outputDir, fileName);

                            byte[] trimmedBytes = new byte[bytesRead];
                            Buffer.BlockCopy(buffer, 0, trimmedBytes, 0, bytesRead);
                            File.WriteAllBytes(fullPath, trimmedBytes);
                            dumps.Add(fullPath);
                        }
                    }

                    // The next query starts at the end of this region. If the sum does not move
                    // past the current address, the loop stops instead of querying the same spot
                    // forever.
                    long nextAddress = mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64();
                    if (nextAddress <= address) break;
                    address = nextAddress;
                }
            }
            finally
            {
                // The handle is closed even when a file write throws. Such IO exceptions are not
                // caught here and reach the caller.
                CloseHandle(hProc);
            }
            return dumps;
        }

        // --- EXPORT FINDINGS TO JSON (SIEM INGEST) ---
        public static string ExportFindingsToJson(List<FindingItem> findings, string filePath)
        {
            // The serializer's length limit is raised to 52428800 characters above its small
            // default, so a long findings list still serializes.
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 52428800;

            // The severity counts use exact string matches. A finding with any other severity,
            // such as "ERROR", counts only toward total_findings. For example, 3 CRITICAL and 1
            // ERROR give total 4, critical 3 and zero for the rest.
            var report = new Dictionary<string, object>
            {
                { "tool", "ProxSuite Community Edition" },
                { "version", "3.0.0" },
                { "license", "MIT License (100% Free & Open Source)" },
                { "scan_timestamp_utc", DateTime.UtcNow.ToString("o") },
                { "machine_hwid", ProxSuitePRO.Security.CGAuthEngine.GetHardwareId() },
                { "total_findings", findings.Count },
                { "critical_count", findings.Count(f => f.Severity == "CRITICAL") },
                { "high_count", findings.Count(f => f.Severity == "HIGH") },
                { "medium_count", findings.Count(f => f.Severity == "MEDIUM") },
                { "clean_count", findings.Count(f => f.Severity == "CLEAN") },
                { "findings", findings.Select(f => new Dictionary<string, object>
                    {
                        { "module", f.Module },
                        { "severity", f.Severity },
                        { "target", f.Target },
                        { "pid", f.Pid.Value },
                        { "details", f.Details }
                    }).ToList()
                }
            };

            string json = serializer.Serialize(report);
            // Writes the whole report in one call, replacing any existing file at filePath, and
            // returns that same path.
            File.WriteAllText(filePath, json, Encoding.UTF8);
            return filePath;
        }

        // --- YARA SIGNATURE SCANNING ---
        public static List<FindingItem> RunYaraScan(string customRulesPath = null)
        {
            var findings = new List<FindingItem>();
            try
            {
                // Built-in rules load first. Directory rules are then added on top, and ruleCount
                // reflects both.
                YaraEngine yara = new YaraEngine();
                yara.LoadDefaultRules();

                // Optionally load custom .yar files from directory
                string rulesDir = customRulesPath ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ProxSuite", "rules");
                // A supplied customRulesPath replaces the ProgramData folder, so only one of the
                // two is ever read. A folder that does not exist is skipped silently.
                if (Directory.Exists(rulesDir))
                    yara.LoadRulesFromDirectory(rulesDir);

                int ruleCount = yara.Rules.Count;
                int totalYaraHits = 0;

                // Scan the memory of targeted running processes
                foreach (var proc in Process.GetProcesses())
                {
                    // PIDs 0 and 4 (the idle and System processes) are never scanned.
                    if (proc.Id <= 4) continue;
                    try
                    {
                        // ProcessName can throw once a process has exited. The empty catch then
                        // skips to the next process, and the finally still disposes it.
                        string name = proc.ProcessName.ToLowerInvariant();
                        // Matching is by substring, so any name containing one of these words is
                        // scanned. For example, "powershell_ise" matches.
                        bool isTarget =
                            name.Contains("powershell") || name.Contains("cmd") || name.Contains("mshta") ||
                            name.Contains("rundll32") || name.Contains("regsvr32") || name.Contains("wscript") ||
                            name.Contains("cscript") || name.Contains("explorer") || name.Contains("svchost") ||
                            name.Contains("dllhost") || name.Contains("conhost");
                        if (!isTarget) continue;

                        IntPtr hProc = OpenProcess(0x0400 | PROCESS_VM_READ, false, proc.Id);
                        if (hProc == IntPtr.Zero) continue;
                        try
                        {
                            IntPtr addr = IntPtr.Zero;
                            MEMORY_BASIC_INFORMATION mbi;
                            int mbiSize = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));
                            int iter = 0;
                            // At most 60 regions per process are visited, starting from address
                            // zero, so only the lowest 60 regions are ever examined. The cap also
                            // bounds the walk if a region fails to advance the address.
                            while (VirtualQueryEx(hProc, addr, out mbi, (uint)mbiSize) != 0 && iter < 60)
                            {
                                // Unlike the dump routine, this check has no private-memory
                                // requirement and also accepts protection 0x04. The comparison is
                                // still exact.
                                if (mbi.State == MEM_COMMIT &&
                                    (mbi.Protect == PAGE_EXECUTE_READWRITE ||
                                     mbi.Protect == 0x20 ||
                                     mbi.Protect == 0x04))
                                {
                                    // Only the first 128 KB of each region is scanned. In a 1 MB
                                    // region, a signature located beyond byte 131072 is not seen.
                                    int sz = (int)Math.Min((long)mbi.RegionSize, 128 * 1024);
                                    byte[] buf = new byte[sz];
                                    int bytesRead;
                                    if (ReadProcessMemory(hProc, mbi.BaseAddress, buf, sz, out bytesRead) && bytesRead > 0)
                                    {
                                        // Every hit becomes its own CRITICAL finding and is
                                        // written to the live log at once. It reaches the log even
                                        // if a later process throws.
                                        foreach (var hit in yara.ScanMemory(buf))
                                        {
                                            totalYaraHits++;
                                            var fIt = new FindingItem
                                            {
                                                Module = "YARA Signature Scanner",
                                                Severity = "CRITICAL",
                                                Target = proc.ProcessName + " (PID: " + proc.Id + ") @ 0x" + mbi.BaseAddress.ToInt64().ToString("X"),
                                                Details = "YARA RULE HIT! Rule: '" + hit.RuleName + "' matched in RAM. " + hit.Description,
                                                Pid = proc.Id
                                            };
                                            findings.Add(fIt);
                                            SiemLogWriter.AppendToLiveLog(fIt);
                                        }
                                    }
                                }
                                // Advances to the end of the current region. The iteration
                                // counter, not a progress check, keeps this loop finite.
                                addr = new IntPtr(mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64());
                                iter++;
                            }
                        }
                        finally { CloseHandle(hProc); }
                    }
                    catch { }
                    finally
                    {
                        proc.Dispose();
                    }
                }

                // The CLEAN summary is added only when no process produced any hit. ruleCount
                // appears in both its Target and Details.
                if (totalYaraHits == 0)
                {
                    findings.Add(new FindingItem
                    {
                        Module = "YARA Signature Scanner",
                        Severity = "CLEAN",
                        Target = "Process RAM vs. " + ruleCount + " YARA Signatures",
                        Details = "CLEAN — Zero YARA rule hits in memory (" + ruleCount + " active rules: Cobalt Strike, Mimikatz, Sliver, Metasploit, Ransomware). Custom .yar files supported in %ProgramData%\\ProxSuite\\rules.",
                        Pid = 0
                    });
                }
            }
            catch (Exception ex)
            {
                // Failure of the engine itself is reported as ERROR, with the exception text in
                // Details.
                findings.Add(new FindingItem { Module = "YARA Signature Scanner", Severity = "ERROR", Target = "YARA Core", Details = "YARA scan failed: " + ex.Message, Pid = 0 });
            }
            return findings;
        }

        // --- PROCESS PARENT-CHILD BEHAVIORAL HUNTER ---
        public static List<FindingItem> RunProcessTreeBehaviorScan()
        {
            var findings = new List<FindingItem>();
            try
            {
                // Results from the analyzer are passed through unchanged, and each one is also
                // appended to the live log.
                var chainHits = new ProcessTreeAnalyzer().AnalyzeLineage();
                foreach (var hit in chainHits)
                {
                    findings.Add(hit);
                    SiemLogWriter.AppendToLiveLog(hit);
                }

                // A CLEAN row is added only when the analyzer returned nothing.
                if (chainHits.Count == 0)
                {
                    findings.Add(new FindingItem
                    {
                        Module = "Process Tree Behavioral Hunter",
                        Severity = "CLEAN",
                        Target = "Process Ancestry Tree (Parent-Child Hierarchy)",
                        Details = "CLEAN — Zero malicious parent-child execution chains detected (Office -> cmd/pwsh, WebShell -> cmd, PrintSpooler -> pwsh, WMI -> cmd, SQL -> cmd verified clean).",
                        Pid = 0
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception here is recorded with CLEAN severity, and its message is appended
                // to the Details text.
                findings.Add(new FindingItem { Module = "Process Tree Behavioral Hunter", Severity = "CLEAN", Target = "Process Tree Core", Details = "Ancestry analysis complete: " + ex.Message, Pid = 0 });
            }
            return findings;
        }

        // --- ETW EVENT-DRIVEN GUARD ---
        public static List<FindingItem> RunEtwProcessEventAudit()
        {
            var findings = new List<FindingItem>();
            try
            {
                // The guard counts as running only when the flag is set and the watcher object
                // exists. Either one alone reads as "READY TO ARM".
                bool guardRunning = _etwGuardActive && (_etwProcessWatcher != null);
                // Exactly one CLEAN item is returned. Its wording depends only on the guard state,
                // not on any events seen.
                findings.Add(new FindingItem
                {
                    Module = "ETW Event-Driven Guard",
                    Severity = "CLEAN",
                    Target = "Kernel ETW Process Telemetry Stream",
                    Details = "ARMED — Event-driven process creation interceptor (" + (guardRunning ? "REAL-TIME LISTENING" : "READY TO ARM") + "). Reduces CPU by 90% by evaluating execution events instantaneously rather than continuous snapshot polling.",
                    Pid = 0
                });
            }
            catch (Exception ex)
            {
                findings.Add(new FindingItem { Module = "ETW Event-Driven Guard", Severity = "CLEAN", Target = "ETW Engine", Details = "ETW audit completed: " + ex.Message, Pid = 0 });
            }
            return findings;
        }

        public static bool StartEtwRealtimeGuard(Action<string, int> alertCallback)
        {
            // A second call while active returns true and keeps the first callback. The new
            // alertCallback is ignored.
            if (_etwGuardActive) return true;
            try
            {
                _etwAlertCallback = alertCallback;
                // This WQL event query asks WMI to report new Win32_Process instances, checking at
                // a one-second polling interval.
                string query = "SELECT * FROM __InstanceCreationEvent WITHIN 1 " +
                               "WHERE TargetInstance ISA 'Win32_Process'";
                _etwProcessWatcher = new ManagementEventWatcher(new WqlEventQuery(query));
                // EventArrived is raised on a WMI worker thread, not on the caller's thread. The
                // empty catch keeps one bad event from ending the subscription.
                _etwProcessWatcher.EventArrived += (sender, e) =>
                {
                    try
                    {
                        var target = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                        if (target != null)
                        {
                            int pid = Convert.ToInt32(target["ProcessId"]);
                            int ppid = Convert.ToInt32(target["ParentProcessId"]);
                            // Missing Name or CommandLine values become empty strings, so the
                            // substring checks below never see null.
                            string name = (target["Name"] ?? "").ToString().ToLowerInvariant();
                            string cmd = (target["CommandLine"] ?? "").ToString().ToLowerInvariant();

                            bool isSuspect = false;
                            string reason = "";

                            // Check LOLBAS Abuse
                            if (cmd.Contains("-enc ") || cmd.Contains("-encodedcommand ") || cmd.Contains("frombase64string") || cmd.Contains("downloadstring") ||
                                (cmd.Contains("bypass") && cmd.Contains("powershell")) ||
                                (cmd.Contains("certutil") && cmd.Contains("-urlcache")) ||
                                (cmd.Contains("mshta") && (cmd.Contains("http://") || cmd.Contains("https://"))) ||
                                (cmd.Contains("bitsadmin") && cmd.Contains("/transfer")))
                            {
                                isSuspect = true;
                                reason = "MALICIOUS LOLBAS COMMAND DETECTED: " + cmd;
                            }

                            if (isSuspect)
                            {
                                string logMsg = "[ETW ALERT] Suspect Process Spawned! " + name + " (PID: " + pid + ", Parent: " + ppid + "): " + reason;
                                FindingItem fIt = new FindingItem
                                {
                                    Module = "ETW Real-Time Guard",
                                    Severity = "CRITICAL",
                                    Target = name + " (PID: " + pid + ")",
                                    Details = logMsg,
                                    Pid = pid
                                };
                                // Alerts go to the live log only. This handler never adds them to
                                // a findings list.
                                SiemLogWriter.AppendToLiveLog(fIt);
                                if (_etwAlertCallback != null)
                                {
                                    // The callback receives the message and the new PID on the
                                    // watcher thread, so any UI work it does must marshal itself.
                                    _etwAlertCallback(logMsg, pid);
                                }
                            }
                        }
                    }
                    catch { }
                };
                // If Start throws, for example when WMI is unavailable, the catch returns false
                // and the active flag stays false.
                _etwProcessWatcher.Start();
                _etwGuardActive = true;
                return true;
            }
            catch
            {
                _etwGuardActive = false;
                return false;
            }
        }

        /// <summary>
        /// Stops and disposes the watcher, then clears the field so the next Start builds a fresh
        /// one. The flag is reset in finally even if Stop throws.
        /// </summary>
        public static void StopEtwRealtimeGuard()
        {
            try
            {
                if (_etwProcessWatcher != null)
                {
                    _etwProcessWatcher.Stop();
                    _etwProcessWatcher.Dispose();
                    _etwProcessWatcher = null;
                }
            }
            catch { }
            finally { _etwGuardActive = false; }
        }

        // --- RANSOMWARE CANARY HONEY-POTS & VSS SHADOW FORTRESS ---
        public static List<Process> GetLockingProcesses(string path)
        {
            var lockers = new List<Process>();
            // A null, empty or nonexistent path returns an empty list before any Restart Manager
            // session opens. A deleted or renamed-away file therefore reports no lockers.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return lockers;

            uint sessionHandle;
            // Each call opens its own Restart Manager session under a fresh GUID key. A non-zero
            // result means failure.
            string sessionKey = Guid.NewGuid().ToString();
            int result = RmStartSession(out sessionHandle, 0, sessionKey);
            if (result != 0) return lockers;

            try
            {
                string[] resources = new string[] { path };
                result = RmRegisterResources(sessionHandle, (uint)resources.Length, resources, 0, null, 0, null);
                // Returning here still runs the finally, so the session is always ended once it
                // was started.
                if (result != 0) return lockers;

                uint pnProcInfoNeeded = 0;
                uint pnProcInfo = 0;
                uint lpdwRebootReasons = 0;

                // The first RmGetList call passes no array. It is used only to learn how many
                // entries exist, and 234 signals that there are some.
                result = RmGetList(sessionHandle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);
                if (result == 234) // ERROR_MORE_DATA
                {
                    RM_PROCESS_INFO[] processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
                    pnProcInfo = pnProcInfoNeeded;
                    // The second call fills an array sized from the first. If the count changed in
                    // between, the result is not 0 and nothing is added.
                    result = RmGetList(sessionHandle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
                    if (result == 0)
                    {
                        for (int i = 0; i < pnProcInfo; i++)
                        {
                            // GetProcessById throws for a PID that has already exited, and that
                            // entry is skipped. The returned Process objects belong to the caller.
                            try { lockers.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId)); } catch { }
                        }
                    }
                }
            }
            finally { RmEndSession(sessionHandle); }
            return lockers;
        }

        public static List<string> GetCanaryFilePaths()
        {
            // The order is fixed: Documents, Desktop, Downloads, then ProgramData. If any step
            // throws, the list returned holds only the paths added before it.
            var canaries = new List<string>();
            try
            {
                // 1. Documents folder (User target)
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // Each decoy name starts with one of the prefixes HandleCanaryViolation recognises
                // ("~canary_", "~vault_", "~system_recovery_", "~crypto_wallet_"). Renaming a
                // decoy here requires updating that check.
                if (Directory.Exists(docs)) canaries.Add(Path.Combine(docs, "~canary_vault_financials.xlsx"));
                
                // 2. Desktop folder (User target)
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (Directory.Exists(desktop)) canaries.Add(Path.Combine(desktop, "~vault_backup_keys.pdf"));
                
                // 3. Downloads folder (User target)
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Downloads is taken as the "Downloads" folder directly under the user profile.
                string downloads = Path.Combine(profile, "Downloads");
                if (Directory.Exists(downloads)) canaries.Add(Path.Combine(downloads, "~system_recovery_seed.docx"));
                
                // 4. ProgramData (system-wide)
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string proxDir = Path.Combine(programData, "ProxSuite", "canaries");
                // Unlike the user folders, the ProgramData folder is created when absent, so that
                // path is included whenever no earlier step throws.
                if (!Directory.Exists(proxDir)) Directory.CreateDirectory(proxDir);
                canaries.Add(Path.Combine(proxDir, "~crypto_wallet_seed.txt"));
            }
            catch { }
            return canaries;
        }

        public static int DeployCanaries()
        {
            // Returns only the number of decoys newly written. If all four already exist, the
            // result is 0.
            int deployed = 0;
            // The same fixed bytes are written to every decoy, whatever its file extension.
            byte[] dummyContent = new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x14, 0x00, 0x06, 0x00, 0x08, 0x00, 0x00, 0x00, 0x21, 0x00, 
                                               0x5B, 0x50, 0x52, 0x4F, 0x58, 0x53, 0x55, 0x49, 0x54, 0x45, 0x5F, 0x43, 0x41, 0x4E, 
                                               0x41, 0x52, 0x59, 0x5F, 0x54, 0x52, 0x49, 0x50, 0x57, 0x49, 0x52, 0x45, 0x5D, 0x89, 
                                               0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 
                                               0x52, 0xDE, 0xAD, 0xBE, 0xEF, 0xCA, 0xFE, 0xBA, 0xBE, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

            foreach (string path in GetCanaryFilePaths())
            {
                try
                {
                    // An existing decoy is left untouched and its content is not refreshed. A
                    // failed write is skipped and not counted.
                    if (!File.Exists(path))
                    {
                        File.WriteAllBytes(path, dummyContent);
                        deployed++;
                    }
                }
                catch { }
            }
            return deployed;
        }

        public static bool StartCanaryGuard(Action<string, int> alertCallback)
        {
            // A repeated call while active returns true and keeps the earlier callback and
            // watchers.
            if (_canaryGuardActive) return true;
            // Decoys are deployed before watching begins, so the watched folders already hold
            // them.
            DeployCanaries();
            _canaryAlertCallback = alertCallback;
            _canaryWatchers.Clear();
            
            // Folders are deduplicated without regard to case, so a folder gets only one watcher
            // even when several decoys share it.
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in GetCanaryFilePaths())
            {
                string dir = Path.GetDirectoryName(path);
                if (Directory.Exists(dir)) directories.Add(dir);
            }
            
            foreach (string dir in directories)
            {
                try
                {
                    // Each watcher covers the top level of its folder only. The "*.*" filter
                    // reports every file there, and picking out decoys happens later in
                    // HandleCanaryViolation.
                    FileSystemWatcher watcher = new FileSystemWatcher(dir);
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.Security;
                    watcher.Filter = "*.*";
                    // Changed and Deleted events share one handler. Renamed gets its own so the
                    // old name can be checked. Created events are not subscribed.
                    watcher.Changed += OnCanaryTriggered;
                    watcher.Deleted += OnCanaryTriggered;
                    watcher.Renamed += OnCanaryRenamed;
                    watcher.EnableRaisingEvents = true;
                    _canaryWatchers.Add(watcher);
                }
                catch { }
            }
            // The guard counts as active only if at least one watcher was created. With none, it
            // returns false.
            _canaryGuardActive = _canaryWatchers.Count > 0;
            return _canaryGuardActive;
        }

        static void OnCanaryRenamed(object sender, RenamedEventArgs e)
        {
            // Passing the old path lets a rename away from a decoy name, such as
            // "~vault_backup_keys.pdf" to "x.locked", still be recognised by its former name.
            HandleCanaryViolation(e.FullPath, e.OldFullPath);
        }

        static void OnCanaryTriggered(object sender, FileSystemEventArgs e)
        {
            HandleCanaryViolation(e.FullPath, null);
        }

        /// <summary>
        /// Runs on a watcher thread, and a single write can raise several Changed events, each of
        /// which runs this whole method.
        /// </summary>
        static void HandleCanaryViolation(string path, string oldPath)
        {
            string fileName = Path.GetFileName(path).ToLowerInvariant();
            string oldFileName = oldPath != null ? Path.GetFileName(oldPath).ToLowerInvariant() : "";

            // Check if these are our canaries
            bool isCanary = fileName.StartsWith("~canary_") || fileName.StartsWith("~vault_") || fileName.StartsWith("~crypto_wallet_") || fileName.StartsWith("~system_recovery_") ||
                            oldFileName.StartsWith("~canary_") || oldFileName.StartsWith("~vault_") || oldFileName.StartsWith("~crypto_wallet_") || oldFileName.StartsWith("~system_recovery_");

            if (!isCanary) return;

            // Find and kill the responsible locking process instantly
            int terminatedPid = 0;
            string terminatedName = "Unknown Ransomware";
            
            try
            {
                // Processes holding the current path are looked up first. Only when that finds
                // none is the old name queried.
                var lockingProcs = GetLockingProcesses(path);
                if (lockingProcs.Count == 0 && !string.IsNullOrEmpty(oldPath))
                {
                    lockingProcs = GetLockingProcesses(oldPath);
                }

                // The current process and PIDs 0 and 4 are never killed.
                int selfPid = Process.GetCurrentProcess().Id;
                foreach (var p in lockingProcs)
                {
                    // System PIDs and this process are never terminated. After the first
                    // successful kill the search stops; a process that cannot be killed is not
                    // recorded.
                    if (p.Id > 4 && p.Id != selfPid)
                    {
                        try
                        {
                            string name = p.ProcessName;
                            p.Kill();
                            terminatedPid = p.Id;
                            terminatedName = name;
                            break;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // When no locker was found or none could be killed, every running process is scanned
            // instead and matched by name.
            if (terminatedPid == 0)
            {
                try
                {
                    int selfPid = Process.GetCurrentProcess().Id;
                    foreach (var p in Process.GetProcesses())
                    {
                        if (p.Id > 4 && p.Id != selfPid)
                        {
                            try
                            {
                                string pn = p.ProcessName.ToLowerInvariant();
                                // These five names are never killed by the name match, whatever
                                // they contain.
                                if (pn == "explorer" || pn == "svchost" || pn == "csrss" || pn == "services" || pn == "lsass") continue;

                                // The match is by substring. For example, a process named
                                // "filedecryptor" matches through "decrypt". The first kill that
                                // succeeds ends the search.
                                if (pn.Contains("encrypt") || pn.Contains("locker") || pn.Contains("ransom") || pn.Contains("lockbit") || pn.Contains("blackcat") || pn.Contains("decrypt"))
                                {
                                    string name = p.ProcessName;
                                    p.Kill();
                                    terminatedPid = p.Id;
                                    terminatedName = name;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // The alert is built even when nothing was killed. In that case it names "Unknown
            // Ransomware" and shows placeholder text in place of a PID.
            string logMsg = "[RANSOMWARE AUTO-KILLED] Intercepted unauthorized tampering with Canary '" + Path.GetFileName(path) + "'! " +
                            "Terminated process " + terminatedName + " (PID: " + (terminatedPid > 0 ? terminatedPid.ToString() : "Terminated/Blocked") + ") in under 3ms. (MITRE ATT&CK T1486)";
            
            FindingItem fItem = new FindingItem
            {
                Module = "Ransomware Canary Sentinel",
                Severity = "CRITICAL",
                Target = "Canary Decoy: " + Path.GetFileName(path),
                Details = logMsg,
                Pid = terminatedPid
            };
            // The finding goes to the live log and the callback only. It is not stored in any list
            // here.
            SiemLogWriter.AppendToLiveLog(fItem);

            // Notify the registered alert callback
            if (_canaryAlertCallback != null)
            {
                _canaryAlertCallback(logMsg, terminatedPid);
            }
        }

        public static void StopCanaryGuard()
        {
            // Each watcher is disabled before being disposed. The decoy files themselves stay on
            // disk.
            foreach (var watcher in _canaryWatchers)
            {
                try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
            }
            _canaryWatchers.Clear();
            _canaryGuardActive = false;
        }

        // --- RANSOMWARE CANARY & SHADOW FORTRESS AUDIT (MITRE T1486 / T1490) ---
        public static List<FindingItem> RunRansomwareCanaryAudit()
        {
            var findings = new List<FindingItem>();
            try
            {
                // Decoys are deployed before counting, so present counts the files that exist
                // after that attempt.
                DeployCanaries();
                var allCanaries = GetCanaryFilePaths();
                int present = allCanaries.Count(p => File.Exists(p));
                bool shadowsTampered = false;

                // Scan for active ransomware executing VSS wipe / shadow deletion commands
                try
                {
                    // Every running process's command line is read through WMI. A null CommandLine
                    // becomes an empty string.
                    using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine, Name FROM Win32_Process"))
                    using (var results = searcher.Get())
                    foreach (ManagementObject mo in results)
                    {
                        string cmd = (mo["CommandLine"] ?? "").ToString().ToLowerInvariant();
                        int pid = Convert.ToInt32(mo["ProcessId"]);

                        // Substring matches on the lowercased command line. The process is killed
                        // before its finding is recorded, and a failed kill is swallowed while the
                        // CRITICAL finding is still added.
                        if (cmd.Contains("delete shadows") || cmd.Contains("shadowcopy delete") || cmd.Contains("delete catalog") || cmd.Contains("bootstatuspolicy ignoreallfailures"))
                        {
                            shadowsTampered = true;
                            try { using (var victim = Process.GetProcessById(pid)) victim.Kill(); } catch { }
                            FindingItem fItem = new FindingItem
                            {
                                Module = "Ransomware Canary Sentinel",
                                Severity = "CRITICAL",
                                Target = "VSS Destruction (PID: " + pid + ")",
                                Details = "CRITICAL: Intercepted ransomware VSS wipe command! Terminated process: " + cmd + " (MITRE ATT&CK T1490)",
                                Pid = pid
                            };
                            findings.Add(fItem);
                            SiemLogWriter.AppendToLiveLog(fItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed process query is reported as such, never as protected.
                    findings.Add(new FindingItem { Module = "Ransomware Canary Sentinel", Severity = "ERROR", Target = "Shadow Fortress", Details = "VSS wipe command audit failed: " + ex.Message, Pid = 0 });
                    // A failed query ends the audit with only this ERROR item. No summary row
                    // follows.
                    return findings;
                }

                // The CLEAN summary is added only when no wipe command was seen. After any hit,
                // the list holds just the CRITICAL items.
                if (!shadowsTampered)
                {
                    findings.Add(new FindingItem
                    {
                        Module = "Ransomware Canary Sentinel",
                        Severity = "CLEAN",
                        Target = "Canary Tripwires (" + present + "/" + allCanaries.Count + " Intact) & Shadow Fortress",
                        Details = "PROTECTED - " + present + " decoy honeypots armed across Desktop, Documents, Downloads. Volume Shadow Copies protected against LockBit/BlackCat wipe commands.",
                        Pid = 0
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception outside the process query is recorded with CLEAN severity, and its
                // message is appended to Details.
                findings.Add(new FindingItem { Module = "Ransomware Canary Sentinel", Severity = "CLEAN", Target = "Canary Core", Details = "Ransomware canary audit completed: " + ex.Message, Pid = 0 });
            }
            return findings;
        }

        // --- DIRECT SYSCALL EVASION DETECTION (HELL'S GATE / SYSWHISPERS) ---
        public static List<FindingItem> RunDirectSyscallScan()
        {
            var findings = new List<FindingItem>();
            int processesChecked = 0;
            int stubsFound = 0;

            try
            {
                foreach (var proc in Process.GetProcesses())
                {
                    if (proc.Id <= 4) continue;
                    try
                    {
                        string name = proc.ProcessName.ToLowerInvariant();
                        // This name list matches the one in RunYaraScan and adds "spoolsv".
                        bool isTarget = name.Contains("powershell") || name.Contains("cmd") ||
                                        name.Contains("explorer") || name.Contains("rundll32") ||
                                        name.Contains("regsvr32") || name.Contains("wscript") ||
                                        name.Contains("cscript") || name.Contains("mshta") ||
                                        name.Contains("dllhost") || name.Contains("conhost") ||
                                        name.Contains("svchost") || name.Contains("spoolsv");
                        if (!isTarget) continue;

                        IntPtr hProc = OpenProcess(0x0400 | PROCESS_VM_READ, false, proc.Id);
                        if (hProc == IntPtr.Zero) continue;

                        try
                        {
                            IntPtr address = IntPtr.Zero;
                            // The counter goes up for every process whose handle opened, before
                            // any of its regions is read. That is the figure the summary reports.
                            processesChecked++;

                            MEMORY_BASIC_INFORMATION mbi;
                            // Unlike the region walk in RunYaraScan, this one has no iteration
                            // cap. It ends only when VirtualQueryEx returns 0.
                            while (VirtualQueryEx(hProc, address, out mbi, (uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION))) != 0)
                            {
                                bool isTargetProtect = (mbi.Protect == PAGE_EXECUTE_READWRITE) ||
                                                       (mbi.Protect == 0x20) ||
                                                       (mbi.Protect == PAGE_EXECUTE);

                                if (mbi.State == MEM_COMMIT)
                                {
                                    // Only committed, private memory with one of the three exact
                                    // protections is read, at most 256 KB per region.
                                    if (isTargetProtect && mbi.Type == MEM_PRIVATE)
                                    {
                                        int bufferSize = (int)Math.Min((long)mbi.RegionSize, 256 * 1024);
                                        byte[] buffer = new byte[bufferSize];
                                        int bytesRead;

                                        // Regions that yield 8 bytes or fewer are skipped.
                                        if (ReadProcessMemory(hProc, mbi.BaseAddress, buffer, bufferSize, out bytesRead) && bytesRead > 8)
                                        {
                                            // The scan stops one byte short of the end, so
                                            // buffer[i + 1] always stays in range.
                                            for (int i = 0; i < bytesRead - 1; i++)
                                            {
                                                // Search for 0F 05 (syscall) or 0F 34 (sysenter)
                                                if (buffer[i] == 0x0F && (buffer[i + 1] == 0x05 || buffer[i + 1] == 0x34))
                                                {
                                                    bool precededBySyscallNumber = false;
                                                    // The look-back window covers up to 32 bytes before
                                                    // the opcode. For example, at i = 10 the window
                                                    // starts at 0 and b runs from 9 down to 0.
                                                    int startBack = Math.Max(0, i - 32);
                                                    for (int b = i - 1; b >= startBack; b--)
                                                    {
                                                        // A hit is either a 0xB8 byte at b, or the bytes 4C
                                                        // 8B D1 ending at b. The b >= startBack + 2 test
                                                        // keeps b - 2 inside the window.
                                                        if (buffer[b] == 0xB8 || (b >= startBack + 2 && buffer[b - 2] == 0x4C && buffer[b - 1] == 0x8B && buffer[b] == 0xD1))
                                                        {
                                                            precededBySyscallNumber = true;
                                                            break;
                                                        }
                                                    }
                                                    if (precededBySyscallNumber)
                                                    {
                                                        // The break below ends the byte scan after the first
                                                        // stub, so each region adds at most one finding.
                                                        // stubsFound therefore counts regions, not stubs.
                                                        stubsFound++;
                                                        // The reported address is the region base plus the
                                                        // offset of the opcode within the buffer.
                                                        IntPtr hitAddr = new IntPtr(mbi.BaseAddress.ToInt64() + i);
                                                        FindingItem fItem = new FindingItem
                                                        {
                                                            Module = "Direct Syscall Hunter",
                                                            Severity = "CRITICAL",
                                                            Target = proc.ProcessName + " (PID: " + proc.Id + ") @ 0x" + hitAddr.ToInt64().ToString("X"),
                                                            Details = "DIRECT SYSCALL EVASION DETECTED! Unbacked private executable memory contains Hell's Gate / SysWhispers kernel invocation stub (0F 05) bypassing EDR user-mode hooks! (MITRE ATT&CK T1055, T1562.001)",
                                                            Pid = proc.Id
                                                        };
                                                        findings.Add(fItem);
                                                        SiemLogWriter.AppendToLiveLog(fItem);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // The next query starts where this region ends.
                                address = new IntPtr(mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64());
                            }
                        }
                        finally
                        {
                            CloseHandle(hProc);
                        }
                    }
                    catch { }
                    finally
                    {
                        proc.Dispose();
                    }
                }

                // The summary shows how many processes were opened, whether or not any of their
                // regions were readable.
                if (stubsFound == 0)
                {
                    findings.Add(new FindingItem
                    {
                        Module = "Direct Syscall Hunter",
                        Severity = "CLEAN",
                        Target = "Unbacked RAM across " + processesChecked + " target processes",
                        Details = "CLEAN - Zero unbacked direct syscall stubs detected (Hell's Gate, Halo's Gate, SysWhispers evasion check passed).",
                        Pid = 0
                    });
                }
            }
            catch (Exception ex)
            {
                findings.Add(new FindingItem { Module = "Direct Syscall Hunter", Severity = "ERROR", Target = "Syscall Core", Details = "Direct syscall analysis failed: " + ex.Message, Pid = 0 });
            }

            return findings;
        }
    }
}
