/*
 * Checks that the hardening audit reads registry DWORDs and uses defaults when they are absent,
 * that self-defense sets its flags and reports them, and that the hardware ID is stable and
 * written into the JSON export. The registry test adds an LSA value and in finally removes only
 * what it added.
 */
using System.Linq;
using Microsoft.Win32;
using ProxSuitePRO.Engines;
using ProxSuitePRO.Security;
using Xunit;

namespace ProxSuitePRO.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void OsHardenerReadsRegistryDwordsAndFallsBackToDefaults()
        {
            const string lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
            // Records whether the key existed so cleanup deletes just the value or the whole key.
            bool existed = Registry.LocalMachine.OpenSubKey(lsa) != null;
            using (var key = Registry.LocalMachine.CreateSubKey(lsa)) key.SetValue("RunAsPPL", 1, RegistryValueKind.DWord);
            try
            {
                var found = CoreEngines.AuditOsHardening();
                // With RunAsPPL set to 1 the LSASS row is CLEAN.
                Assert.Equal("CLEAN", found.Single(f => f.Target == "LSASS RunAsPPL Protection").Severity);
                // No SecureBoot key here: the -1 default gives the "undetectable" MEDIUM row.
                var boot = found.Single(f => f.Target == "UEFI Secure Boot");
                Assert.Equal("MEDIUM", boot.Severity);
                Assert.Contains("undetectable", boot.Details);
            }
            finally
            {
                if (existed) using (var key = Registry.LocalMachine.OpenSubKey(lsa, true)) key.DeleteValue("RunAsPPL", false);
                else Registry.LocalMachine.DeleteSubKeyTree(lsa, false);
            }
        }

        [Fact]
        public void SelfDefenseReportsWhatItArmed()
        {
            AntiCrack.EnableSelfDefense();
            // EnableSelfDefense sets both static flags, which the audit's first row then reports.
            Assert.True(AntiCrack.IsDaclProtected);
            Assert.True(AntiCrack.IsBinaryLocked);
            var row = CoreEngines.RunSelfDefenseAndEnterpriseAudit().First();
            Assert.Contains("ARMED: Deny", row.Details);
            Assert.Contains("LOCKED: FILE_SHARE_READ", row.Details);
        }

        [Fact]
        public void JsonExportCarriesTheStableHardwareId()
        {
            string hw = CGAuthEngine.GetHardwareId();
            Assert.False(string.IsNullOrEmpty(hw));
            // Two calls must give the same ID.
            Assert.Equal(hw, CGAuthEngine.GetHardwareId());
            string path = System.IO.Path.GetTempFileName();
            try
            {
                // Even an empty findings list writes machine_hwid.
                CoreEngines.ExportFindingsToJson(new System.Collections.Generic.List<FindingItem>(), path);
                Assert.Contains("\"machine_hwid\":\"" + hw + "\"", System.IO.File.ReadAllText(path));
            }
            finally { System.IO.File.Delete(path); }
        }
    }
}
