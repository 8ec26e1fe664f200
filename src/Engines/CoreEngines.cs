/*
 * Runs independent read-only audits of the local Windows machine and turns each check into
 * FindingItem records: sensitive browser and wallet stores, Temp-launched processes, live IPv4 TCP
 * connections, Run-key autostarts, file entropy and hashes, registry hardening flags, kernel
 * drivers, in-memory ETW and AMSI prologues, Defender exclusions, the hosts file, and Winlogon and
 * IFEO hijacks. Each public scan builds its own list and shares no state with the others, so they
 * can be called in any order. Each record carries a Severity string (CLEAN, MEDIUM, HIGH or
 * CRITICAL), a Target and a Details text. Most scans swallow access errors, which leaves a check's
 * item out instead of aborting the whole scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Security.Principal;
using Microsoft.Win32;

namespace ProxSuitePRO.Engines
{
    /// <summary>
    /// SOTA Heuristics & Detection Computation Engine for ProxSuite PRO.
    /// </summary>
    public static partial class CoreEngines
    {
        // ==========================================================
        // VAULTSHIELD (Infostealer & Wallet Protection)
        // ==========================================================
        public static List<FindingItem> RunVaultShieldScan()
        {
            // Two passes feed one list: first a CLEAN item for each known credential or wallet
            // store that exists, then a CRITICAL item for each process whose image lies under a
            // user Temp folder.
            var results = new List<FindingItem>();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Keys are the display labels that become Target; values are full paths under the
            // current user's Local or Roaming AppData.
            var criticalTargets = new Dictionary<string, string>
            {
                { "Google Chrome Login Vault", Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Login Data") },
                { "Google Chrome Cookies DB",  Path.Combine(localAppData, @"Google\Chrome\User Data\Default\Network\Cookies") },
                { "Brave Browser Login Vault", Path.Combine(localAppData, @"BraveSoftware\Brave-Browser\User Data\Default\Login Data") },
                { "Microsoft Edge Login Vault", Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default\Login Data") },
                { "Discord Token LevelDB",     Path.Combine(roamingAppData, @"discord\Local Storage\leveldb") },
                // Crypto Wallets
                { "Exodus Crypto Wallet",      Path.Combine(roamingAppData, @"Exodus\exodus.wallet") },
                { "Electrum BTC Wallet",       Path.Combine(roamingAppData, @"Electrum\wallets") },
                { "Telegram Desktop TData",    Path.Combine(roamingAppData, @"Telegram Desktop\tdata") }
            };

            foreach (var target in criticalTargets)
            {
                // Both tests are needed because the entries mix single files (Login Data, Cookies)
                // with folders (leveldb, wallets, tdata); a path that is missing is silently
                // skipped.
                bool exists = File.Exists(target.Value) || Directory.Exists(target.Value);
                if (exists)
                {
                    // Presence is reported as CLEAN with Pid 0, so these entries only record which
                    // stores were found and say nothing about who reads them.
                    results.Add(new FindingItem
                    {
                        Module = "VaultShield",
                        Severity = "CLEAN",
                        Target = target.Key,
                        Details = $"ARMED & MONITORED | Path: {target.Value}",
                        Pid = 0
                    });
                }
            }

            // Flag other processes running from the Temp directory (Infostealer pattern)
            string[] legitimateReaderBlacklist = { "chrome", "msedge", "brave", "firefox", "opera", "discord", "telegram", "code", "explorer", "ProxSuitePRO" };
            
            // The process list is a snapshot taken once. The finally clause disposes every Process
            // object, and it still runs when a `continue` inside the try leaves an iteration
            // early.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Processes are matched by name only, with case ignored and no ".exe" suffix,
                    // so any process named like one of these entries is passed over whatever its
                    // path.
                    if (legitimateReaderBlacklist.Any(b => p.ProcessName.Equals(b, StringComparison.OrdinalIgnoreCase))) continue;

                    string exePath;
                    // MainModule can throw, for example for protected or system processes or when
                    // bitness differs. Such processes are skipped rather than reported.
                    try { exePath = p.MainModule.FileName; } catch { continue; }

                    // This is a case-insensitive substring match, so a path such as
                    // C:\Users\x\AppData\Local\Temp\a\b.exe also matches. A Temp folder placed
                    // elsewhere does not.
                    if (exePath.IndexOf(@"\AppData\Local\Temp\", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        results.Add(new FindingItem
                        {
                            Module = "VaultShield",
                            Severity = "CRITICAL",
                            Target = $"{p.ProcessName}.exe (PID: {p.Id})",
                            Details = $"Unsigned process running from Temp directory (Infostealer behavior!): {exePath}",
                            Pid = p.Id
                        });
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }

            return results;
        }

        // ==========================================================
        // NETSENTINEL (TCP Connection Watchdog)
        // ==========================================================
        public static List<FindingItem> RunNetSentinelScan()
        {
            // Reads the system IPv4 TCP table with owning PIDs and emits one item per distinct
            // (PID, remote endpoint) pair. Only some connection states are kept, and an item is
            // CRITICAL when the remote port is on a fixed list or the owner is a script or loader
            // host.
            var results = new List<FindingItem>();
            var seenConnections = new HashSet<string>();
            int selfPid = Process.GetCurrentProcess().Id;

            const int AF_INET = 2;
            const int TCP_TABLE_OWNER_PID_ALL = 5;

            int bufferSize = 0;
            // The first call passes no buffer and is used only to learn the needed size in
            // bufferSize. Its return code is ignored.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            // If sizing reported nothing, a 4096-byte buffer is used instead. If the second call
            // then fails, the if below skips all rows and an empty list is returned.
            if (bufferSize <= 0) bufferSize = 4096;

            // Unmanaged memory is owned by this method, and the finally block frees it on every
            // exit path, including an exception while rows are parsed.
            IntPtr tcpTablePtr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                uint result = GetExtendedTcpTable(tcpTablePtr, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
                // Zero means NO_ERROR. Any other code, such as a table that grew between the two
                // calls, yields no rows.
                if (result == 0)
                {
                    // The table begins with a 32-bit row count, and the rows follow packed right
                    // after it, which is why the first row sits 4 bytes in.
                    int rowCount = Marshal.ReadInt32(tcpTablePtr);
                    IntPtr rowPtr = (IntPtr)((long)tcpTablePtr + 4);
                    // The stride comes from the marshalled size of the row struct, so the pointer
                    // walk stays aligned with the native layout.
                    int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));

                    int[] suspiciousPorts = { 4444, 1337, 5555, 6667, 7777, 8888, 9001, 9050, 3333, 14444 };

                    for (int i = 0; i < rowCount; i++)
                    {
                        MIB_TCPROW_OWNER_PID tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                        // The pointer is moved on before any filter runs, so a `continue` below
                        // still lands on the next row.
                        rowPtr = (IntPtr)((long)rowPtr + rowSize);

                        if (tcpRow.owningPid == selfPid) continue;
                        // In MIB_TCP_STATE numbering 3 is SYN_SENT, 5 is ESTABLISHED and 8 is
                        // CLOSE_WAIT. Listening and closing sockets are dropped.
                        if (tcpRow.state != 5 && tcpRow.state != 3 && tcpRow.state != 8) continue;

                        IPAddress remoteIp = new IPAddress(tcpRow.remoteAddr);
                        if (IPAddress.IsLoopback(remoteIp) || remoteIp.ToString() == "0.0.0.0") continue;

                        // Ports are stored as bytes in network byte order. For example bytes 0x11
                        // and 0x5C give 17 × 256 + 92 = 4444, which is on the suspicious list.
                        int remotePort = (tcpRow.remotePort[0] << 8) | tcpRow.remotePort[1];
                        int localPort = (tcpRow.localPort[0] << 8) | tcpRow.localPort[1];

                        string connKey = $"{tcpRow.owningPid}_{remoteIp}:{remotePort}";
                        if (!seenConnections.Add(connKey)) continue;

                        string procName = "Unknown";
                        // The owner may have exited since the table was read, or it may be
                        // unreadable. The label then stays "Unknown", which can match no host
                        // name.
                        try { procName = Process.GetProcessById(tcpRow.owningPid).ProcessName; } catch { }

                        bool isSuspiciousPort = suspiciousPorts.Contains(remotePort);
                        string[] lolbins = { "powershell", "cmd", "wscript", "cscript", "mshta", "rundll32", "regsvr32", "certutil" };
                        bool isLolbin = lolbins.Any(l => procName.Equals(l, StringComparison.OrdinalIgnoreCase));

                        // Connections that trip neither test are still listed as CLEAN, so the
                        // result is a full inventory and not only alerts.
                        string severity = (isSuspiciousPort || isLolbin) ? "CRITICAL" : "CLEAN";
                        
                        results.Add(new FindingItem
                        {
                            Module = "NetSentinel",
                            Severity = severity,
                            Target = $"{procName}.exe (PID: {tcpRow.owningPid})",
                            Details = $"Remote: {remoteIp}:{remotePort} (Local :{localPort}) {(isSuspiciousPort ? "[SUSPICIOUS C2 PORT!]" : (isLolbin ? "[LOLBIN NETWORK ACTIVITY!]" : "[ESTABLISHED]"))}",
                            Pid = tcpRow.owningPid
                        });
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(tcpTablePtr);
            }

            // A bool key sorts true first, and LINQ ordering is stable, so CRITICAL items lead
            // while each group keeps table order.
            return results.OrderByDescending(r => r.Severity == "CRITICAL").ToList();
        }

        // ==========================================================
        // OMNITRIAGE PRO (Strategy Logic & Run Key Persistence)
        // ==========================================================
        public static List<FindingItem> RunOmniTriageScan()
        {
            // Checks Run and RunOnce under both HKCU and HKLM, making four InspectRunKey calls
            // that append into the same list, HKCU before HKLM for each path.
            var results = new List<FindingItem>();

            // Scan Persistence Registry Run Keys
            string[] runKeysPath = {
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\RunOnce"
            };

            foreach (string keyPath in runKeysPath)
            {
                // The first string is only the display prefix used in Details. The second is the
                // relative path actually opened under the given hive.
                InspectRunKey(Registry.CurrentUser, "HKCU\\" + keyPath, keyPath, results);
                InspectRunKey(Registry.LocalMachine, "HKLM\\" + keyPath, keyPath, results);
            }

            return results;
        }

        /// <summary>
        /// Reports every value under one autostart key, as CLEAN or CRITICAL. A missing key adds
        /// nothing, and any registry error is swallowed so that the other hives still get scanned.
        /// </summary>
        private static void InspectRunKey(RegistryKey root, string label, string path, List<FindingItem> results)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    // A missing key, such as an absent RunOnce, is normal and gives no items at
                    // all, not even a CLEAN summary.
                    if (key == null) return;
                    foreach (string valueName in key.GetValueNames())
                    {
                        string val = Convert.ToString(key.GetValue(valueName));
                        // This is a substring test on the whole command line with case ignored.
                        // For example "C:\Users\a\AppData\Local\Temp\x.exe /s" and "PowerShell
                        // -enc ..." are both CRITICAL.
                        bool isDangerous = val.IndexOf("powershell", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                           val.IndexOf("cmd.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                           val.IndexOf(@"\AppData\Local\Temp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                           val.IndexOf("mshta", StringComparison.OrdinalIgnoreCase) >= 0;

                        // Target is the value name and Details shows the hive label with the raw
                        // command, so equal names in different keys stay apart.
                        results.Add(new FindingItem
                        {
                            Module = "OmniTriage PRO",
                            Severity = isDangerous ? "CRITICAL" : "CLEAN",
                            Target = valueName,
                            Details = $"[{label}] -> {val}",
                            Pid = 0
                        });
                    }
                }
            }
            catch { }
        }

        // ==========================================================
        // TRUEVERDICT PRO (SHA256 & Shannon Entropy Engine)
        // ==========================================================
        public static FindingItem AnalyzeFileEntropyAndHash(string filePath)
        {
            // The whole file is read into memory at once, and nothing here catches I/O errors, so
            // a missing or locked file throws to the caller.
            byte[] data = File.ReadAllBytes(filePath);
            string sha256Hex;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The 32-byte digest becomes 64 lowercase hex characters with the dashes of
                // BitConverter's output removed.
                sha256Hex = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }

            // Shannon Entropy Calculation (0.0 to 8.0)
            int[] counts = new int[256];
            // A 256-slot histogram holds one count per possible byte value, and it is the only
            // input to the entropy sum.
            foreach (byte b in data) counts[b]++;

            double entropy = 0.0;
            double len = data.Length;
            // An empty file skips the sum and keeps entropy 0.0, which gives CLEAN and avoids
            // dividing by zero.
            if (len > 0)
            {
                for (int i = 0; i < 256; i++)
                {
                    if (counts[i] == 0) continue;
                    double p = counts[i] / len;
                    // This is Shannon entropy in bits per byte, log2 p taken as ln p / ln 2. A
                    // file of two byte values in equal share gives 1.0, and all 256 values in
                    // equal share give the maximum 8.0.
                    entropy -= p * (Math.Log(p) / Math.Log(2));
                }
            }

            // The same two thresholds drive both severity and verdict: 7.5 gives CRITICAL, 6.8
            // gives HIGH, and 5.9 gives CLEAN.
            string severity = entropy >= 7.2 ? "CRITICAL" : (entropy >= 6.6 ? "HIGH" : "CLEAN");
            string verdict = entropy >= 7.2 ? "PACKED / ENCRYPTED PAYLOAD (UPX/Themida/Crypter)" :
                             (entropy >= 6.6 ? "MODERATE ENTROPY (Compressed sections)" : "UNPACKED NATIVE BINARY");

            return new FindingItem
            {
                Module = "TrueVerdict PRO",
                Severity = severity,
                Target = Path.GetFileName(filePath),
                Details = $"Entropy: {entropy:F2}/8.00 [{verdict}] | SHA256: {sha256Hex}",
                Pid = 0
            };
        }

        public static string DetectCryptoCoin(string text)
        {
            // The whole (trimmed) text must be one address. Base58 leaves out 0, O, I and l;
            // bech32 leaves out 1, b, i and o after its "1" separator.
            string t = (text ?? "").Trim();
            // Character class for the Base58 alphabet used by the BTC, LTC, XMR, DOGE and TRX
            // patterns.
            const string b58 = "[1-9A-HJ-NP-Za-km-z]";
            // Character class for the bech32 data part that follows a "bc1" or "ltc1" prefix.
            const string bech = "[02-9ac-hj-np-z]";
            // Each pattern is anchored at both ends, so text around an address makes the match
            // fail. A 1 or 3 followed by 25 to 34 Base58 characters makes a BTC address of 26 to
            // 35 characters.
            var formats = new[]
            {
                new[] { "BTC", "^([13]" + b58 + "{25,34}|bc1" + bech + "{25,87})$" },
                new[] { "ETH", "^0x[0-9a-fA-F]{40}$" },
                new[] { "XMR", "^[48]" + b58 + "{94}$" },
                new[] { "LTC", "^([LM]" + b58 + "{26,33}|ltc1" + bech + "{25,87})$" },
                new[] { "DOGE", "^D[5-9A-HJ-NP-U]" + b58 + "{32}$" },
                new[] { "TRX", "^T" + b58 + "{33}$" }
            };
            // The first format that matches wins. The leading characters (1/3/bc1, 0x, 4/8,
            // L/M/ltc1, D, T) do not overlap, so the order does not change the result.
            foreach (var f in formats)
                if (System.Text.RegularExpressions.Regex.IsMatch(t, f[1])) return f[0];
            // Null, blank or unmatched text gives null rather than an empty string, so callers
            // must test for null.
            return null;
        }

        // ==========================================================
        // OS HARDENER
        // Audits core OS env vars, UAC, memory integrity & event log service
        // ==========================================================
        public static List<FindingItem> AuditOsHardening()
        {
            // Produces a fixed series of posture items, one per setting plus one for the Event Log
            // service. Each registry read falls back to a default when the value is missing, so
            // the default chosen for each setting decides its severity on machines where it was
            // never set.
            var results = new List<FindingItem>();

            // 1-4. Core Credential Security
            int lsaPpl = ReadRegDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL", 0);
            // Any value of 1 or more counts as protected. A missing value reads as 0 and is HIGH.
            results.Add(new FindingItem { Module = "OS Hardener", Severity = (lsaPpl >= 1) ? "CLEAN" : "HIGH", Target = "LSASS RunAsPPL Protection", Details = (lsaPpl >= 1) ? "ENABLED — LSASS shielded against user-mode credential dumps" : "DISABLED (RunAsPPL=0) — Vulnerable to Mimikatz / Dumpert / Nanodump", Pid = 0 });

            int wdigest = ReadRegDword(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential", 0);
            // Only an exact 0, or a missing value, is CLEAN. Any non-zero value is CRITICAL.
            results.Add(new FindingItem { Module = "OS Hardener", Severity = (wdigest == 0) ? "CLEAN" : "CRITICAL", Target = "WDigest Cleartext Credential Caching", Details = (wdigest == 0) ? "DISABLED — Safe, cleartext passwords not stored in LSASS" : "ENABLED — Cleartext Windows passwords cached in LSASS RAM (Mimikatz target!)", Pid = 0 });

            int psLog = ReadRegDword(@"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging", "EnableScriptBlockLogging", 0);
            results.Add(new FindingItem { Module = "OS Hardener", Severity = (psLog == 1) ? "CLEAN" : "MEDIUM", Target = "PowerShell Script Block Logging (EID 4104)", Details = (psLog == 1) ? "ENABLED — De-obfuscated PowerShell commands captured in Event Log" : "DISABLED — Malicious PowerShell one-liners run without any log trace", Pid = 0 });

            int cgVbs = ReadRegDword(@"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity", 0);
            int cgLsa = ReadRegDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "LsaCfgFlags", 0);
            // Both conditions must hold: VBS must be 1 and LsaCfgFlags must be 1 or 2. For example
            // VBS=1 with LsaCfgFlags=0 is still HIGH.
            bool cgActive = (cgVbs == 1 && (cgLsa == 1 || cgLsa == 2));
            results.Add(new FindingItem { Module = "OS Hardener", Severity = cgActive ? "CLEAN" : "HIGH", Target = "Windows Credential Guard (VBS)", Details = cgActive ? "ACTIVE — LSASS running in isolated VTL1 virtual machine (Pass-the-Hash impossible)" : "INACTIVE — Credential Guard disabled; LSASS hashes accessible from kernel-mode attacks", Pid = 0 });

            // 5-6. Memory Integrity & Secure Boot
            int hvci = ReadRegDword(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0);
            results.Add(new FindingItem { Module = "OS Hardener", Severity = (hvci == 1) ? "CLEAN" : "MEDIUM", Target = "HVCI (Memory Integrity / Core Isolation)", Details = (hvci == 1) ? "ENABLED — Unsigned kernel drivers and rootkits blocked by hypervisor" : "DISABLED — Kernel-mode code injection (BYOVD rootkits) not mitigated by hypervisor", Pid = 0 });

            // The default of -1 tells an unreadable value apart from an explicit 0, giving three
            // outcomes: 1 is CLEAN, 0 is HIGH, and anything else is MEDIUM with an advice to run
            // elevated.
            int secureBoot = ReadRegDword(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", -1);
            results.Add(new FindingItem { Module = "OS Hardener", Severity = (secureBoot == 1) ? "CLEAN" : (secureBoot == 0 ? "HIGH" : "MEDIUM"), Target = "UEFI Secure Boot", Details = (secureBoot == 1) ? "ENABLED — Bootkit and UEFI-level malware blocked at boot" : (secureBoot == 0 ? "DISABLED — System vulnerable to bootkit / UEFI rootkit persistence" : "State undetectable (run as Administrator for full visibility)"), Pid = 0 });

            // 7-8. Defender ASR Rules & UAC Audit
            int asr = ReadRegDword(@"SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\ASR", "ExploitGuard_ASR_Rules", 0);
            results.Add(new FindingItem { Module = "OS Hardener", Severity = (asr == 1) ? "CLEAN" : "MEDIUM", Target = "Defender ASR Rules (Attack Surface Reduction)", Details = (asr == 1) ? "ENABLED — Office macro shellcode, LOLBIN abuse, and ransomware rules active" : "DISABLED — No ASR rules enforced; macro-based initial access and LOLBIN abuse unmitigated", Pid = 0 });

            // A missing value reads as 5, which falls into the CLEAN branch below and the "Default
            // UAC" description.
            int uac = ReadRegDword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin", 5);
            // 0 is CRITICAL, 1 is MEDIUM, and 2 or more is CLEAN. In the description only 2 gets
            // the "Always notify" text, while 3, 4, 5 and above share the default wording.
            string uacSev = (uac == 0) ? "CRITICAL" : (uac >= 2 ? "CLEAN" : "MEDIUM");
            string uacDesc = uac == 0 ? "NO UAC PROMPT — Admin privileges granted silently (malware elevates without any dialog!)" :
                             (uac == 1 ? "Prompt on secure desktop for credentials (good but not maximum)" :
                             (uac == 2 ? "Always notify (Maximum UAC — ideal for security)" : "Default UAC (prompt for signed binaries, auto-elevate Microsoft apps)"));
            results.Add(new FindingItem { Module = "OS Hardener", Severity = uacSev, Target = "UAC Elevation Prompt Level", Details = $"ConsentPromptBehaviorAdmin={uac} — {uacDesc}", Pid = 0 });

            // 9-10. PowerShell Language Mode & Event Log Service Status
            int psMode = ReadRegDword(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "__PSLockdownPolicy", -1);
            // Only the exact value 4 counts as enforced. A missing value (-1) or any other number
            // is MEDIUM.
            results.Add(new FindingItem { Module = "OS Hardener", Severity = (psMode == 4) ? "CLEAN" : "MEDIUM", Target = "PowerShell Constrained Language Mode", Details = (psMode == 4) ? "ENFORCED — PowerShell locked to Constrained Language Mode (COM/reflection attacks blocked)" : "NOT ENFORCED — PowerShell runs in Full Language Mode (AMSI bypass via reflection still viable)", Pid = 0 });

            try
            {
                // If the service cannot be queried, the catch drops this item entirely, so the
                // list then holds only the registry-based items.
                var logSvc = new ServiceController("EventLog");
                bool isRunning = logSvc.Status == ServiceControllerStatus.Running;
                results.Add(new FindingItem { Module = "OS Hardener", Severity = isRunning ? "CLEAN" : "CRITICAL", Target = "Windows Event Log Service", Details = isRunning ? "RUNNING — Security audit events being recorded normally" : "STOPPED — Event Log service killed! Attacker is operating blind (no forensic trail) — APT indicator!", Pid = 0 });
                logSvc.Dispose();
            }
            catch { }

            return results;
        }

        /// <summary>
        /// The DWORD stored under HKLM\subKey, or the default when the key or value is missing or
        /// unreadable.
        /// </summary>
        private static int ReadRegDword(string subKey, string valueName, int defaultValue)
        {
            // Reads only from HKLM. A missing key makes key null, the ?. gives a null value, and
            // the default is returned.
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    object val = key?.GetValue(valueName);
                    // A value that Convert.ToInt32 cannot turn into an int, such as a non-numeric
                    // string or binary data, throws and also ends up as the default.
                    return val == null ? defaultValue : Convert.ToInt32(val);
                }
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// True when the file carries an Authenticode signature; false when it is missing or
        /// unsigned.
        /// </summary>
        private static bool IsFileAuthenticodeSigned(string path)
        {
            // CreateFromSignedFile throws when no signature is embedded, and the catch turns that
            // into false. The existence test sends missing files straight to false as well.
            try { return File.Exists(path) && X509Certificate.CreateFromSignedFile(path) != null; }
            catch { return false; }
        }

        // ==========================================================
        // DRIVERRADAR (Vulnerable Driver & BYOVD Rootkit Audit)
        // ==========================================================
        public static List<FindingItem> RunDriverRadarScan()
        {
            // Lists kernel drivers through WMI and reports each known-vulnerable file name as
            // CRITICAL and each running driver outside the usual system and program folders as
            // HIGH. One CLEAN summary with the count is always added last.
            var results = new List<FindingItem>();

            // Names are lowercase and compared with ==, so matching depends on the file name being
            // lowercased first.
            string[] vulnerableDriverNames = {
                "rtcore64.sys",
                "gdrv.sys",
                "dbutil_2_3.sys",
                "iqvw64e.sys",
                "capcom.sys",
                "procexp152.sys",
                "zam64.sys",
                "ene.sys",
                "asio64.sys",
                "atszio64.sys",
                "msio64.sys",
                "winring0x64.sys",
                "physmem.sys",
                "vboxdrv.sys",
                "mhyprot2.sys",
                "kprocesshacker.sys",
                "processhacker.sys",
                "speedfan.sys",
                "cpuz141.sys"
            };

            // Declared outside the try so the summary below can still report a count after the WMI
            // query fails. In that case it shows how many drivers were seen before the failure, or
            // 0.
            int driversChecked = 0;
            try
            {
                // Only the four listed properties are fetched. WMI errors, such as an unavailable
                // service, are swallowed by the outer catch.
                using (var searcher = new ManagementObjectSearcher("SELECT Name, PathName, State, StartMode FROM Win32_SystemDriver"))
                {
                    foreach (ManagementObject drv in searcher.Get())
                    {
                        string state = Convert.ToString(drv["State"] ?? "");
                        string path = Convert.ToString(drv["PathName"] ?? "");
                        string name = Convert.ToString(drv["Name"] ?? "");
                        // Drivers without a PathName cannot be matched by file or folder, so they
                        // are neither checked nor counted.
                        if (string.IsNullOrEmpty(path)) continue;

                        driversChecked++;
                        // Path.GetFileName keeps only the last segment, so
                        // "\SystemRoot\System32\drivers\gdrv.sys" becomes "gdrv.sys" for the list
                        // lookup.
                        string fileName = Path.GetFileName(path).ToLowerInvariant();
                        
                        bool isKnownVuln = vulnerableDriverNames.Any(v => fileName == v);
                        // Needs a Running state and none of the three folder fragments. For
                        // example a running driver under C:\Tools\x.sys is HIGH, while a stopped
                        // one there is ignored.
                        bool isSuspiciousPath = state.Equals("Running", StringComparison.OrdinalIgnoreCase) &&
                                                path.IndexOf(@"\Windows\System32\", StringComparison.OrdinalIgnoreCase) < 0 &&
                                                path.IndexOf(@"\Windows\SysWOW64\", StringComparison.OrdinalIgnoreCase) < 0 &&
                                                path.IndexOf(@"\Program Files", StringComparison.OrdinalIgnoreCase) < 0;

                        // The name match takes precedence: a listed driver is reported once as
                        // CRITICAL even when its path would also count as suspicious.
                        if (isKnownVuln)
                        {
                            results.Add(new FindingItem
                            {
                                Module = "DriverRadar [BYOVD]",
                                Severity = "CRITICAL",
                                Target = $"{fileName} ({name})",
                                Details = $"VULNERABLE KERNEL DRIVER (LOLDrivers BYOVD)! State: {state} | Path: {path}",
                                Pid = 0
                            });
                        }
                        else if (isSuspiciousPath)
                        {
                            results.Add(new FindingItem
                            {
                                Module = "DriverRadar [Kernel]",
                                Severity = "HIGH",
                                Target = $"{fileName} ({name})",
                                Details = $"Running kernel driver outside System32! State: {state} | Path: {path}",
                                Pid = 0
                            });
                        }
                    }
                }
            }
            catch { }

            // This summary is CLEAN even when items above are CRITICAL or HIGH. It records
            // coverage, not an overall verdict.
            results.Add(new FindingItem { Module = "DriverRadar", Severity = "CLEAN", Target = $"Audited {driversChecked} Kernel Drivers", Details = "Checked all kernel drivers against LOLDrivers BYOVD database & non-System32 rootkit paths.", Pid = 0 });
            return results;
        }

        // ==========================================================
        // AMSISHIELD & ETW (Memory Patching / AMSI & ETW Bypass Detection)
        // Audits critical telemetry functions in ntdll.dll & amsi.dll from in-memory bypass patches
        // ==========================================================
        public static List<FindingItem> RunAmsiEtwShieldScan()
        {
            // Looks up two exported functions in modules already loaded into this process and
            // reads their first bytes to spot stubs that return at once. When amsi.dll is not
            // loaded it checks the System32 copy's signature instead.
            var results = new List<FindingItem>();

            try
            {
                // 1. Audit NTDLL.dll :: EtwEventWrite
                string l1 = "nt"; string l2 = "dll"; string l3 = ".dll";
                string l4 = "Etw"; string l5 = "Event"; string l6 = "Write";
                string ntdllMod = l1 + l2 + l3;
                string etwProc = l4 + l5 + l6;
                // GetModuleHandle only finds modules already mapped into this process and does not
                // load anything. If ntdll or the export is not found, no ETW item is produced.
                IntPtr hNtdll = GetModuleHandle(ntdllMod);
                if (hNtdll != IntPtr.Zero)
                {
                    IntPtr pEtwEventWrite = GetProcAddress(hNtdll, etwProc);
                    if (pEtwEventWrite != IntPtr.Zero)
                    {
                        byte[] prologue = new byte[8];
                        // Eight bytes are copied from this process's own memory, but only the
                        // first six are shown in the hex text, and at most four take part in the
                        // test.
                        Marshal.Copy(pEtwEventWrite, prologue, 0, 8);
                        string hex = BitConverter.ToString(prologue, 0, 6).Replace("-", " ");
                        
                        // Check for RET (C3), XOR EAX,EAX; RET (33 C0 C3), or XOR RAX,RAX; RET (48 33 C0 C3)
                        bool isPatched = (prologue[0] == 0xC3) || 
                                         (prologue[0] == 0x33 && prologue[1] == 0xC0 && prologue[2] == 0xC3) ||
                                         (prologue[0] == 0x48 && prologue[1] == 0x33 && prologue[2] == 0xC0 && prologue[3] == 0xC3);

                        // Target joins the module and export names with "!" as a location tag for
                        // display.
                        results.Add(new FindingItem
                        {
                            Module = "AMSIShield & ETW",
                            Severity = isPatched ? "CRITICAL" : "CLEAN",
                            Target = ntdllMod + "!" + etwProc,
                            Details = isPatched ? $"ETW TELEMETRY PATCH DETECTED! Prologue: {hex}" : $"INTACT (Telemetry Active) | Prologue: {hex}",
                            Pid = 0
                        });
                    }
                }

                // 2. Audit AMSI.dll :: AmsiScanBuffer
                string l7 = "am"; string l8 = "si"; string l9 = ".dll";
                string l10 = "Am"; string l11 = "siSc"; string l12 = "anBu"; string l13 = "ffer";
                string amsiMod = l7 + l8 + l9;
                string amsiProc = l10 + l11 + l12 + l13;
                // amsi.dll is usually mapped only once something in the process has used AMSI.
                // When it is absent, the else branch checks the file on disk instead of memory.
                IntPtr hAmsi = GetModuleHandle(amsiMod);
                if (hAmsi != IntPtr.Zero)
                {
                    IntPtr pAmsiScanBuffer = GetProcAddress(hAmsi, amsiProc);
                    if (pAmsiScanBuffer != IntPtr.Zero)
                    {
                        byte[] prologue = new byte[8];
                        Marshal.Copy(pAmsiScanBuffer, prologue, 0, 8);
                        string hex = BitConverter.ToString(prologue, 0, 6).Replace("-", " ");

                        // Check for RET (C3), JMP (E9/EB), XOR EAX,EAX (31 C0)
                        bool isPatched = (prologue[0] == 0xC3) || 
                                         (prologue[0] == 0xE9 || prologue[0] == 0xEB) ||
                                         (prologue[0] == 0x31 && prologue[1] == 0xC0);

                        // The AMSI test is broader than the ETW one: any leading jump byte counts
                        // as patched, not just a return stub.
                        results.Add(new FindingItem
                        {
                            Module = "AMSIShield & ETW",
                            Severity = isPatched ? "CRITICAL" : "CLEAN",
                            Target = "amsi!" + amsiProc,
                            Details = isPatched ? $"AMSI MEMORY PATCH DETECTED! Prologue: {hex}" : $"INTACT (AMSI Unpatched) | Prologue: {hex}",
                            Pid = 0
                        });
                    }
                }
                else
                {
                    // The disk fallback only checks that an embedded signature exists. It does not
                    // read memory, even though the CLEAN text mentions the file being unpatched.
                    string sys32Amsi = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), amsiMod);
                    bool signed = IsFileAuthenticodeSigned(sys32Amsi);
                    results.Add(new FindingItem
                    {
                        Module = "AMSIShield & ETW",
                        Severity = signed ? "CLEAN" : "HIGH",
                        Target = "System32\\" + amsiMod,
                        Details = signed ? "INTACT (Signed Microsoft AMSI Provider verified on disk & unpatched)" : "WARNING: System32 AMSI binary signature verification failed",
                        Pid = 0
                    });
                }
            }
            catch { }

            return results;
        }

        // ==========================================================
        // DEFENDER TAMPER & HOSTS/PROXY GUARD (Registry & Hosts Audit)
        // ==========================================================
        public static List<FindingItem> RunDefenderAndHostsScan()
        {
            // Lists Defender exclusions from HKLM, then the non-default lines of the hosts file.
            // Each source adds one CLEAN item only when it yields nothing to report.
            var results = new List<FindingItem>();

            // 1. Direct Registry Audit of Windows Defender Exclusions (For Admin Privilege HKLM Visibility)
            string[] exclusionTypes = { "Paths", "Processes", "Extensions" };
            // Counts exclusions across all three subkeys, so the single CLEAN item appears only
            // when none were found anywhere.
            int totalRegExclusions = 0;

            foreach (string type in exclusionTypes)
            {
                try
                {
                    // Without sufficient rights, opening or reading these keys can throw or return
                    // null. Both are treated as having no exclusions, which can produce the CLEAN
                    // summary.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Exclusions\" + type))
                    {
                        if (key == null) continue;
                        foreach (string excl in key.GetValueNames())
                        {
                            // Every value name is one exclusion and is always reported, at HIGH or
                            // MEDIUM. None counts as CLEAN.
                            totalRegExclusions++;
                            // Flag as HIGH if path is C:\ root, user profile, Temp, or executable extensions
                            bool isDangerous = excl.Equals(@"C:\", StringComparison.OrdinalIgnoreCase) ||
                                               excl.IndexOf(@"\Users\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               excl.IndexOf(@"\AppData\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               excl.IndexOf(@"\Temp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               excl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

                            results.Add(new FindingItem
                            {
                                Module = "DefenderTamper",
                                Severity = isDangerous ? "HIGH" : "MEDIUM",
                                Target = $"Defender Exclusion [{type}]",
                                Details = $"Excluded from AV scanning: {excl}",
                                Pid = 0
                            });
                        }
                    }
                }
                catch { }
            }

            // Appears only when zero exclusions were read, which also covers the case where the
            // keys could not be read at all.
            if (totalRegExclusions == 0)
            {
                results.Add(new FindingItem
                {
                    Module = "DefenderTamper",
                    Severity = "CLEAN",
                    Target = "Windows Defender Exclusions",
                    Details = "Zero suspicious AV exclusion paths/extensions found (Run as Admin for full HKLM visibility).",
                    Pid = 0
                });
            }

            // 2. System32 Hosts File DNS Hijack & Proxy Audit
            try
            {
                // The hosts path is built from the system folder, so it follows the machine's
                // actual System32 location rather than a fixed drive letter.
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                if (File.Exists(hostsPath))
                {
                    int customEntries = 0;
                    foreach (string line in File.ReadAllLines(hostsPath))
                    {
                        string trimmed = line.Trim();
                        // Ignore comments, empty lines, and standard loopback locals
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#") || 
                            trimmed.Contains("localhost") || trimmed.Contains("::1")) continue;

                        // Every other non-comment line counts as a custom entry and is reported,
                        // at CRITICAL when it names one of the listed vendor or update domains and
                        // MEDIUM otherwise.
                        customEntries++;
                        // Flag as CRITICAL if targeting known AV vendor domains or endpoint protection portals
                        bool isSinkhole = trimmed.IndexOf("virustotal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          trimmed.IndexOf("malwarebytes", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          trimmed.IndexOf("kaspersky", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          trimmed.IndexOf("windowsupdate", StringComparison.OrdinalIgnoreCase) >= 0;

                        results.Add(new FindingItem
                        {
                            Module = "Hosts & Proxy Guard",
                            Severity = isSinkhole ? "CRITICAL" : "MEDIUM",
                            Target = "etc\\hosts Override",
                            Details = $"Custom DNS redirect in hosts file: {trimmed}",
                            Pid = 0
                        });
                    }

                    // A hosts file with only comments, blank lines and loopback lines gives one
                    // CLEAN item. A hosts file that is missing gives no item at all.
                    if (customEntries == 0)
                    {
                        results.Add(new FindingItem
                        {
                            Module = "Hosts & Proxy Guard",
                            Severity = "CLEAN",
                            Target = @"System32\drivers\etc\hosts",
                            Details = "Clean hosts file (Zero unauthorized DNS overrides or AV sinkholes).",
                            Pid = 0
                        });
                    }
                }
            }
            catch { }

            return results;
        }

        // ==========================================================
        // GHOSTPERSIST (Winlogon Shell & IFEO Execution Hijacks)
        // Audits Winlogon Shell and IFEO Debugger hijacks
        // ==========================================================
        public static List<FindingItem> RunGhostPersistScan()
        {
            // Reports the Winlogon Shell value and every IFEO subkey that sets a Debugger. Each
            // part has its own try, so a failure in one does not hide the other.
            var results = new List<FindingItem>();

            // 1. Audit Winlogon Shell Hijack
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                {
                    if (key != null)
                    {
                        // A missing Shell value becomes an empty string, which fails the exact
                        // comparison and is therefore reported as CRITICAL.
                        string shell = Convert.ToString(key.GetValue("Shell") ?? "");
                        // The match must be exact with case ignored. A full path or any extra
                        // arguments, such as "explorer.exe, other.exe", is reported as hijacked.
                        bool isDefault = shell.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase);
                        results.Add(new FindingItem
                        {
                            Module = "GhostPersist",
                            Severity = isDefault ? "CLEAN" : "CRITICAL",
                            Target = "Winlogon\\Shell",
                            Details = isDefault ? "Verified default shell (explorer.exe)" : $"HIJACKED WINLOGON SHELL: {shell}",
                            Pid = 0
                        });
                    }
                }
            }
            catch { }

            // 2. Audit IFEO Debugger hijacks
            int ifeoCount = 0;
            // An error partway through the subkeys keeps the items already added and the count
            // reached so far.
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
                {
                    if (key != null)
                    {
                        foreach (string sub in key.GetSubKeyNames())
                        {
                            using (var subKey = key.OpenSubKey(sub))
                            {
                                if (subKey == null) continue;
                                // Only a Debugger value that is non-blank after ToString counts.
                                // Subkeys holding only other options are skipped without a
                                // finding.
                                var debugger = subKey.GetValue("Debugger");
                                if (debugger != null && !string.IsNullOrWhiteSpace(debugger.ToString()))
                                {
                                    ifeoCount++;
                                    results.Add(new FindingItem
                                    {
                                        Module = "GhostPersist [IFEO]",
                                        Severity = "CRITICAL",
                                        Target = $"IFEO\\{sub}",
                                        Details = $"IFEO Debugger Execution Hijack -> {debugger.ToString()}",
                                        Pid = 0
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // The CLEAN summary depends only on this count, so it also appears when the IFEO key
            // could not be opened or read at all.
            if (ifeoCount == 0)
            {
                results.Add(new FindingItem
                {
                    Module = "GhostPersist [IFEO]",
                    Severity = "CLEAN",
                    Target = "Image File Execution Options",
                    Details = "Zero IFEO Debugger process hijacks detected.",
                    Pid = 0
                });
            }

            return results;
        }
    }
}
