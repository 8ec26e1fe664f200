using System;
using System.Collections.Generic;

namespace ProxSuitePRO.Engines
{
    // PLACEHOLDER (to be replaced by the issue 6 work)
    public class YaraEngine
    {
        public class YaraHit { public string RuleName; public string Description; }
        public List<object> Rules = new List<object>();
        public void LoadDefaultRules() { throw new NotImplementedException(); }
        public void LoadRulesFromDirectory(string dir) { throw new NotImplementedException(); }
        public List<YaraHit> ScanMemory(byte[] data) { throw new NotImplementedException(); }
    }
}
