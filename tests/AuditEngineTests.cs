/*
 * Runs the scan engines against state that each test plants first, then checks the severity,
 * target and details of the rows returned. The planted state includes registry values, temporary
 * files, a hosts file, event log entries and the rules file. WithValues is the shared registry
 * helper: it records what existed, writes the values, runs the assertions, and undoes its writes
 * in a finally block, so a failed assertion still leaves the registry as it was. Tests that change
 * the current directory, an environment variable or the rules file save the old value first and
 * put it back the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ProxSuitePRO.Engines;
using Xunit;

namespace ProxSuitePRO.Tests
{
    public class AuditEngineTests
    {
        // Sets values under root\path for the duration of act, then removes exactly what it added:
        // the values (or their old data put back), or the topmost key it had to create.
        static void WithValues(RegistryKey root, string path, Action act, params (string name, object value, RegistryValueKind kind)[] values)
        {
            // Splitting on backslash gives the key chain, so for "A\B\C" the prefixes tried below
            // are "A", "A\B" and "A\B\C".
            string[] parts = path.Split('\\');
            // The first prefix that does not open yet is the topmost key CreateSubKey is about to
            // make, so deleting that one tree afterwards removes everything the helper created.
            // Null means the whole path already exists, and only the values need undoing.
            string created = Enumerable.Range(1, parts.Length).Select(n => string.Join("\\", parts.Take(n))).FirstOrDefault(p => root.OpenSubKey(p) == null);
            // Old data and kind are read before any write, in the same order as values, or the new
            // data would be saved as old. Unknown marks a name that was absent, and a null entry
            // means the key itself was missing.
            var old = values.Select(v => { using (var k = root.OpenSubKey(path)) return k == null ? null : Tuple.Create(k.GetValue(v.name), k.GetValueNames().Contains(v.name) ? k.GetValueKind(v.name) : RegistryValueKind.Unknown); }).ToArray();
            // CreateSubKey opens or creates the whole path, and each value keeps its explicit
            // kind, so DWord and MultiString data are stored with their registry type.
            using (var key = root.CreateSubKey(path)) foreach (var v in values) key.SetValue(v.name, v.value, v.kind);
            // act runs only after the writes so the engine sees them; the finally block runs the
            // cleanup even when an assertion throws.
            try { act(); }
            finally
            {
                // Passing false lets the delete pass quietly if the tree is already gone.
                // Otherwise each value gets its old data and kind back, or is deleted when it had
                // no data before; false again tolerates a value that is already absent.
                if (created != null) root.DeleteSubKeyTree(created, false);
                else using (var key = root.OpenSubKey(path, true))
                    for (int i = 0; i < values.Length; i++)
                        if (old[i]?.Item1 != null) key.SetValue(values[i].name, old[i].Item1, old[i].Item2);
                        else key.DeleteValue(values[i].name, false);
            }
        }

        [Fact]
        public void OmniTriageFlagsAShellRunValueAndPassesAPlainOne()
        {
            // The values after the lambda belong to this call: a shell command with a hidden
            // window and an encoded argument, and a plain program path.
            WithValues(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", () =>
            {
                // The scan returns a row for every Run value present, so selecting by Target
                // isolates the planted values from whatever else the user has there.
                var found = CoreEngines.RunOmniTriageScan();
                Assert.Equal("CRITICAL", found.Single(f => f.Target == "PxTestEvil").Severity);
                var plain = found.Single(f => f.Target == "PxTestPlain");
                Assert.Equal("CLEAN", plain.Severity);
                // The details begin with the hive and key path in brackets, then an arrow before
                // the value data.
                Assert.StartsWith(@"[HKCU\Software\Microsoft\Windows\CurrentVersion\Run] -> ", plain.Details);
            }, ("PxTestEvil", "powershell -w hidden -enc AAAA", RegistryValueKind.String),
               ("PxTestPlain", "/usr/bin/tray-app --start", RegistryValueKind.String));
        }

        [Fact]
        public void TrueVerdictHashesTheFileAndAMissingFileThrows()
        {
            string file = Path.GetTempFileName();
            try
            {
                // "abc" has three distinct bytes, each used once, so its entropy is log2(3) =
                // 1.585, shown to two decimals as 1.58 out of the 8.00 maximum. The expected
                // digest is the standard SHA-256 of "abc".
                File.WriteAllText(file, "abc");
                var row = CoreEngines.AnalyzeFileEntropyAndHash(file);
                Assert.Equal("TrueVerdict PRO", row.Module);
                // Target is the bare file name, not the full temporary path.
                Assert.Equal(Path.GetFileName(file), row.Target);
                Assert.EndsWith("SHA256: ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", row.Details);
                Assert.StartsWith("Entropy: 1.58/8.00", row.Details);
            }
            finally { File.Delete(file); }
            // The file is deleted by now, so this call must throw rather than return a row.
            Assert.Throws<FileNotFoundException>(() => CoreEngines.AnalyzeFileEntropyAndHash(file));
        }

        // n distinct byte values, each once, give entropy log2(n): 148 -> 7.21, 147 -> 7.199,
        // 98 -> 6.61, 97 -> 6.599; both sides of each cut-off. 0 is the empty file.
        [Theory]
        [InlineData(148, "CRITICAL")]
        [InlineData(147, "HIGH")]
        [InlineData(98, "HIGH")]
        [InlineData(97, "CLEAN")]
        [InlineData(0, "CLEAN")]
        public void TrueVerdictEntropyCutOffs(int distinct, string severity)
        {
            // GetTempFileName creates an empty file, so the finally block always has a file to
            // delete.
            string file = Path.GetTempFileName();
            try
            {
                // Bytes 0 to distinct-1 are written, each once. For 0 the range is empty and the
                // file stays empty, which the test expects to be CLEAN.
                File.WriteAllBytes(file, Enumerable.Range(0, distinct).Select(i => (byte)i).ToArray());
                Assert.Equal(severity, CoreEngines.AnalyzeFileEntropyAndHash(file).Severity);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void AmsiEtwShieldReadsTheEtwPrologueAndFallsBackToTheAmsiFile()
        {
            // One scan yields both the ETW row and the amsi.dll row, each picked out by its exact
            // Target.
            var found = CoreEngines.RunAmsiEtwShieldScan();
            var etw = found.Single(f => f.Target == "ntdll.dll!EtwEventWrite");
            Assert.Equal("CLEAN", etw.Severity);
            // An intact ETW function is CLEAN, and its details carry the observed prologue after
            // the fixed prefix.
            Assert.StartsWith("INTACT (Telemetry Active) | Prologue: ", etw.Details);
            // amsi.dll is not loaded here and no signed System32 copy exists: the on-disk check fails.
            Assert.Equal("HIGH", found.Single(f => f.Target == @"System32\amsi.dll").Severity);
        }

        [Fact]
        public void DefenderExclusionsAndHostsSinkholes()
        {
            // A GUID-named directory keeps concurrent runs from sharing a hosts file.
            string dir = Path.Combine(Path.GetTempPath(), "pxhosts_" + Guid.NewGuid().ToString("N"));
            string cwd = Environment.CurrentDirectory;
            Directory.CreateDirectory(dir);
            // The current directory is process-wide, so it is restored in finally before the
            // directory is deleted.
            Environment.CurrentDirectory = dir;
            // Mono has no System folder (""), so the engine's hosts path is relative to the current
            // directory. File.Exists takes that name literally (one file named "drivers\etc\hosts"),
            // while opening it also wants a drivers/etc directory; File.Move makes the literal name.
            string hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
            try
            {
                // The real drivers/etc directory must exist for the literal file name to be
                // opened, as the comment above explains.
                Directory.CreateDirectory(Path.Combine(dir, "drivers", "etc"));
                File.WriteAllLines("h", new[] { "# comment", "127.0.0.1 localhost", "0.0.0.0 www.virustotal.com", "10.0.0.5 intranet.example" });
                // Writing to the short name "h" and moving it creates one file whose name contains
                // the backslashes.
                File.Move("h", hosts);
                // The exclusion paths are value names, and their DWord data of 0 does not matter
                // here. Only the names are read back into the details.
                WithValues(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths", () =>
                {
                    var found = CoreEngines.RunDefenderAndHostsScan();
                    // The path under a Temp folder is expected to be HIGH, and the other excluded
                    // folder MEDIUM.
                    Assert.Equal("HIGH", found.Single(f => f.Details == @"Excluded from AV scanning: D:\Temp\drop").Severity);
                    Assert.Equal("MEDIUM", found.Single(f => f.Details == @"Excluded from AV scanning: D:\Tools").Severity);
                    // When exclusions exist, no row may name the exclusions key itself as its
                    // target.
                    Assert.DoesNotContain(found, f => f.Target == "Windows Defender Exclusions");
                    var hostRows = found.Where(f => f.Module == "Hosts & Proxy Guard").ToList();
                    Assert.Equal(2, hostRows.Count);
                    Assert.Equal("CRITICAL", hostRows.Single(f => f.Details.EndsWith("www.virustotal.com")).Severity);
                    Assert.Equal("MEDIUM", hostRows.Single(f => f.Details.EndsWith("intranet.example")).Severity);
                }, (@"D:\Temp\drop", 0, RegistryValueKind.DWord), (@"D:\Tools", 0, RegistryValueKind.DWord));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GhostPersistFlagsAnExtraShellAndAnIfeoDebugger()
        {
            const string winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
            // With a single Shell of "Explorer.exe" the row must be CLEAN, although its case
            // differs from the lower-case name used below.
            WithValues(Registry.LocalMachine, winlogon, () =>
                Assert.Equal("CLEAN", CoreEngines.RunGhostPersistScan().Single(f => f.Target == @"Winlogon\Shell").Severity),
                ("Shell", "Explorer.exe", RegistryValueKind.String));
            // Nesting gives this order: the outer call sets Shell, the inner call creates the
            // pxtest.exe options key with a Debugger value, and the assertions run. The inner
            // cleanup then deletes that key, and the outer cleanup restores the Shell value.
            WithValues(Registry.LocalMachine, winlogon, () =>
                WithValues(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\pxtest.exe", () =>
                {
                    var found = CoreEngines.RunGhostPersistScan();
                    var shell = found.Single(f => f.Target == @"Winlogon\Shell");
                    Assert.Equal("CRITICAL", shell.Severity);
                    // The details repeat the Shell data exactly as written, comma and all.
                    Assert.Equal("HIJACKED WINLOGON SHELL: explorer.exe, evil.exe", shell.Details);
                    Assert.Equal("CRITICAL", found.Single(f => f.Target == @"IFEO\pxtest.exe").Severity);
                    // Only the per-executable IFEO row is expected, not a row for the parent key.
                    Assert.DoesNotContain(found, f => f.Target == "Image File Execution Options");
                }, ("Debugger", @"C:\evil\dbg.exe", RegistryValueKind.String)),
                ("Shell", "explorer.exe, evil.exe", RegistryValueKind.String));
        }

        [Fact]
        public void LsassDeepShieldNamesOnlyTheNonStandardSsp()
        {
            // The multi-string mixes quoted names, a bare name, an empty quoted entry and one
            // unknown name. Exactly one LSA row may result, naming only the unknown package, so
            // quotes must be stripped and the empty entry ignored.
            WithValues(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa", () =>
            {
                var ssp = CoreEngines.RunLsassDeepShieldScan().Where(f => f.Target.StartsWith("LSA ")).ToList();
                Assert.Equal("LSA Security Packages: evilssp", Assert.Single(ssp).Target);
                Assert.Equal("CRITICAL", ssp[0].Severity);
            }, ("Security Packages", new[] { "\"kerberos\"", "msv1_0", "\"\"", "evilssp" }, RegistryValueKind.MultiString));
        }

        [Fact]
        public void KernelEtwTiFlagsA7045ServiceFromTemp()
        {
            // The previous value, possibly null, is saved so the finally block can restore or
            // clear it.
            string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            string dir = Path.Combine(Path.GetTempPath(), "pxevt_" + Guid.NewGuid().ToString("N"));
            // Mono's EventLog is pointed at a file store in a fresh temporary directory, so the
            // event source and entry below exist only there.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            try
            {
                EventLog.CreateEventSource("PxTestScm", "System");
                // Event ID 7045, with an image path under Windows\Temp, is the entry the audit is
                // expected to flag as CRITICAL, quoting that path in its details.
                EventLog.WriteEntry("PxTestScm", @"A service was installed. Image: C:\Windows\Temp\drv.sys", EventLogEntryType.Information, 7045);
                var hit = Assert.Single(CoreEngines.RunKernelEtwTiAudit(), f => f.Target == "Kernel Event 7045 (New Service/Driver)");
                Assert.Equal("CRITICAL", hit.Severity);
                Assert.Contains(@"C:\Windows\Temp\drv.sys", hit.Details);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", type);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RulesFileExportThenHotReloadAddsCustomPipesAndIocs()
        {
            string path = DynamicRuleEngine.RuleFilePath;
            // The rules file is saved byte for byte, and a null value records that no file existed
            // before.
            byte[] old = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                // The export returns the path it wrote, which must be the engine's RuleFilePath.
                Assert.Equal(path, DynamicRuleEngine.ExportDefaultRulesFile());
                string json = File.ReadAllText(path);
                // A new "extra" object is spliced in before the final closing brace. It holds a
                // "pipe:" key mapped to a name and an array with an "ioc:" string. After reload
                // the prefixes must route entries into CustomPipes and CustomMemoryIocs with the
                // prefix removed, even inside a nested array under an unknown key.
                File.WriteAllText(path, json.Substring(0, json.LastIndexOf('}')) + ",\n  \"extra\": { \"pipe:evil_pipe\": \"Test C2\", \"x\": [\"ioc:evil-marker\"] }\n}\n");
                DynamicRuleEngine.LoadOrInitializeRules();
                Assert.Equal("Test C2", DynamicRuleEngine.CustomPipes["evil_pipe"]);
                Assert.Contains("evil-marker", DynamicRuleEngine.CustomMemoryIocs);
                // The default rules must still load beside the custom ones: the demon_pipe entry,
                // four default memory IOCs and three drivers.
                Assert.True(DynamicRuleEngine.CustomPipes.ContainsKey("demon_pipe"));
                Assert.Equal(4, DynamicRuleEngine.CustomMemoryIocs.Count(i => i != "evil-marker"));
                Assert.Equal(3, DynamicRuleEngine.CustomDrivers.Count);
            }
            finally
            {
                // The old file is put back, or the exported one is removed, and then the rules are
                // reloaded so the static collections match the file again for later tests.
                if (old != null) File.WriteAllBytes(path, old); else File.Delete(path);
                DynamicRuleEngine.LoadOrInitializeRules();
            }
        }

        [Fact]
        public void VaultShieldListsAPresentBrowserVault()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Mono maps the backslashes to directories when it creates this path.
            string vault = Path.Combine(local, @"Google\Chrome\User Data\Default\Login Data");
            string top = Path.Combine(local, "Google");
            // Whether the folder and the file existed is recorded, so cleanup removes only what
            // this test created.
            bool hadTop = Directory.Exists(top), hadFile = File.Exists(vault);
            Directory.CreateDirectory(Path.GetDirectoryName(vault));
            // An empty file is enough, because the scan reports the vault as present from the path
            // alone.
            if (!hadFile) File.WriteAllText(vault, "");
            try
            {
                var row = CoreEngines.RunVaultShieldScan().Single(f => f.Target == "Google Chrome Login Vault");
                Assert.Equal("CLEAN", row.Severity);
                // The details carry the full vault path exactly as Path.Combine built it.
                Assert.Equal("ARMED & MONITORED | Path: " + vault, row.Details);
            }
            finally
            {
                if (!hadFile) File.Delete(vault);
                // The whole top folder is removed only when this test created it.
                if (!hadTop) Directory.Delete(top, true);
            }
        }
    }
}
