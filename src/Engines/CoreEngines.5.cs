using System;
using System.Collections.Generic;

namespace ProxSuitePRO.Engines
{
    public static partial class CoreEngines
    {
        // PLACEHOLDER (to be replaced by the issue 5 work)
        public static List<FindingItem> RunMemGuardScan() { throw new NotImplementedException(); }
        public static List<FindingItem> RunHollowHunterScan() { throw new NotImplementedException(); }
        public static List<FindingItem> RunModuleStompAndGhostScan() { throw new NotImplementedException(); }
        public static List<FindingItem> RunThreatIntelCorrelation() { throw new NotImplementedException(); }
        public static List<FindingItem> RunBehavioralCorrelation(List<FindingItem> all) { throw new NotImplementedException(); }
        public static string ExportExecutiveHtmlReport(List<FindingItem> findings, string hardwareId, string edition) { throw new NotImplementedException(); }
    }
}
