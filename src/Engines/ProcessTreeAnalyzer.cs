using System;
using System.Collections.Generic;

namespace ProxSuitePRO.Engines
{
    // PLACEHOLDER (to be replaced by the issue 6 work)
    public class ProcessTreeAnalyzer
    {
        public List<FindingItem> AnalyzeLineage() { throw new NotImplementedException(); }
    }
}
