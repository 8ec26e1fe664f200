namespace ProxSuitePRO.Engines
{
    /// <summary>
    /// One result row of an engine: which module found it, how severe, on what, and the owning
    /// process when there is one (0 when none; callers read Pid.Value).
    /// </summary>
    public class FindingItem
    {
        public string Module { get; set; }
        public string Severity { get; set; }
        public string Target { get; set; }
        public string Details { get; set; }
        public int? Pid { get; set; } = 0;
    }
}
