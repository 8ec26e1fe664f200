using System;
using System.Collections.Generic;

namespace ProxSuitePRO.Engines
{
    public static partial class CoreEngines
    {
        // PLACEHOLDER (to be replaced by the issue 6 work)
        public static List<FindingItem> RunLolbasCommandLineScan() { throw new NotImplementedException(); }
        public static List<FindingItem> RunDnsCacheDgaScan() { throw new NotImplementedException(); }
    }
}
