using System.IO;
using System.Linq;
using ProxSuitePRO.Engines;
using ProxSuitePRO.Security;
using Xunit;

namespace ProxSuitePRO.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void JsonExportCarriesTheStableHardwareId()
        {
            string hw = CGAuthEngine.GetHardwareId();
            Assert.False(string.IsNullOrEmpty(hw));
            Assert.Equal(hw, CGAuthEngine.GetHardwareId());
            string path = Path.GetTempFileName();
            try
            {
                CoreEngines.ExportFindingsToJson(new System.Collections.Generic.List<FindingItem>(), path);
                Assert.Contains("\"machine_hwid\":\"" + hw + "\"", File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }
    }
}
