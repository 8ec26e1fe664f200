// Linux stand-in for Windows WMI's System.Management (Mono's own throws NotImplementedException).
// Only the members ProxSuitePRO calls: WQL "SELECT props|* FROM class [WHERE prop = value]" over
// Win32_Process (/proc/<pid>) and Win32_SystemDriver (/proc/modules), and the
// "__InstanceCreationEvent WITHIN n WHERE TargetInstance ISA 'Win32_Process'" event, polled.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Like WMI, a property that is not in the result (not selected, unknown) throws.
        public object this[string propertyName] { get { return Properties[propertyName]; } }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;
        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectCollection Get()
        {
            // Only SELECT ... FROM with at most one equality WHERE is understood here; any other
            // WQL throws NotSupportedException in this stub, while WMI accepts full WQL.
            Match m = Regex.Match(_query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new NotSupportedException("Unsupported WQL query: " + _query);
            string[] props = m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            var result = new List<ManagementObject>();
            foreach (var row in Wmi.Rows(m.Groups[2].Value))
            {
                try
                {
                    if (m.Groups[3].Success && !string.Equals(Convert.ToString(row[m.Groups[3].Value](), CultureInfo.InvariantCulture),
                            m.Groups[4].Value, StringComparison.OrdinalIgnoreCase)) continue;
                    // Selecting a property the row lacks throws KeyNotFoundException from Build in
                    // this stub, where WMI rejects the query with a ManagementException.
                    result.Add(Wmi.Build(row, props[0] == "*" ? row.Keys : (IEnumerable<string>)props));
                }
                catch (IOException) { } // the process ended while it was read
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose() { }
    }

    public class WqlEventQuery
    {
        internal readonly string QueryString;
        public WqlEventQuery(string queryString) { QueryString = queryString; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private readonly int _intervalMs;
        private ManualResetEvent _stop;
        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            // This stub validates the query in the constructor and throws NotSupportedException
            // for anything but this one creation-event form; WMI's watcher accepts other event
            // queries.
            Match m = Regex.Match(query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+__InstanceCreationEvent\s+WITHIN\s+(\d+(?:\.\d+)?)\s+WHERE\s+TargetInstance\s+ISA\s+'Win32_Process'\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new NotSupportedException("Unsupported WQL event query: " + query.QueryString);
            _intervalMs = (int)(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 1000);
        }

        // Processes present at Start are known; every poll raises EventArrived (on the polling
        // thread) for each PID not seen at the previous poll.
        public void Start()
        {
            if (_stop != null) return;
            var stop = _stop = new ManualResetEvent(false);
            var known = new HashSet<string>(Wmi.Pids());
            new Thread(() =>
            {
                while (!stop.WaitOne(_intervalMs))
                {
                    var now = new HashSet<string>(Wmi.Pids());
                    foreach (string pid in now.Where(p => !known.Contains(p)))
                    {
                        ManagementObject target;
                        // TargetInstance here carries only the five ProcessProperties, so reading
                        // any other Win32_Process property from it throws, while WMI's instance
                        // has them all.
                        try { target = Wmi.Build(Wmi.ProcessRow(pid), Wmi.ProcessProperties); }
                        catch (IOException) { continue; }
                        var ev = new ManagementBaseObject();
                        ev.Properties["TargetInstance"] = target;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(ev));
                    }
                    known = now;
                }
            }) { IsBackground = true, Name = "WMI event poll" }.Start();
        }

        public void Stop()
        {
            if (_stop != null) _stop.Set();
            _stop = null;
        }

        public void Dispose() { Stop(); }
    }

    internal static class Wmi
    {
        internal static readonly string[] ProcessProperties = { "ProcessId", "ParentProcessId", "Name", "CommandLine", "ExecutablePath" };

        internal static ManagementObject Build(Dictionary<string, Func<object>> row, IEnumerable<string> props)
        {
            var mo = new ManagementObject();
            foreach (string p in props) mo.Properties[p] = row[p]();
            return mo;
        }

        internal static IEnumerable<string> Pids()
        {
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit));
        }

        // Each property is read only when it is selected or filtered on.
        internal static IEnumerable<Dictionary<string, Func<object>>> Rows(string cls)
        {
            if (cls.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase)) return Pids().Select(ProcessRow);
            if (cls.Equals("Win32_SystemDriver", StringComparison.OrdinalIgnoreCase)) return DriverRows();
            throw new NotSupportedException("Unsupported WMI class: " + cls);
        }

        internal static Dictionary<string, Func<object>> ProcessRow(string pid)
        {
            string dir = "/proc/" + pid;
            // /proc/<pid>/stat: "pid (comm) state ppid ..."; comm may itself hold spaces or ')'.
            Func<string> stat = () => File.ReadAllText(dir + "/stat");
            Func<string> exe = () => ReadLink(dir + "/exe");
            return new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase)
            {
                { "ProcessId", () => uint.Parse(pid) },
                { "ParentProcessId", () => { string s = stat(); return uint.Parse(s.Substring(s.LastIndexOf(')') + 2).Split(' ')[1]); } },
                { "Name", () => { string e = exe(); if (e != null) return Path.GetFileName(e);
                                  string s = stat(); int a = s.IndexOf('('); return s.Substring(a + 1, s.LastIndexOf(')') - a - 1); } },
                { "CommandLine", () => { string c = File.ReadAllText(dir + "/cmdline").TrimEnd('\0').Replace('\0', ' '); return c.Length == 0 ? null : c; } },
                { "ExecutablePath", exe },
            };
        }

        // /proc/modules: "name size refcount deps state address". The file path comes from
        // modules.dep of the running kernel, the start mode from the modules-load lists.
        private static IEnumerable<Dictionary<string, Func<object>>> DriverRows()
        {
            if (!File.Exists("/proc/modules")) yield break;
            string release = File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
            string depFile = "/lib/modules/" + release + "/modules.dep";
            var paths = new Dictionary<string, string>();
            if (File.Exists(depFile))
                foreach (string line in File.ReadLines(depFile))
                {
                    string path = line.Substring(0, line.IndexOf(':'));
                    string mod = Path.GetFileName(path);
                    paths[mod.Substring(0, mod.IndexOf('.')).Replace('-', '_')] = "/lib/modules/" + release + "/" + path;
                }
            var autoLoad = new List<string>();
            foreach (string f in new[] { "/etc/modules" }.Concat(Directory.Exists("/etc/modules-load.d") ? Directory.GetFiles("/etc/modules-load.d", "*.conf") : new string[0]))
                try { autoLoad.AddRange(File.ReadAllLines(f).Select(l => l.Trim().Replace('-', '_'))); } catch (IOException) { }
            foreach (string line in File.ReadAllLines("/proc/modules"))
            {
                string[] f = line.Split(' ');
                string name = f[0], path;
                paths.TryGetValue(name, out path);
                string state = f[4] == "Live" ? "Running" : f[4] == "Loading" ? "Start Pending" : "Stop Pending";
                yield return new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Name", () => name },
                    { "PathName", () => path },
                    { "State", () => state },
                    { "StartMode", () => autoLoad.Contains(name) ? "Auto" : "Manual" },
                };
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buf, int bufsiz);

        // Target of a /proc symlink, without the " (deleted)" mark of a removed file; null when unreadable.
        private static string ReadLink(string link)
        {
            var buf = new byte[4096];
            int n = readlink(link, buf, buf.Length);
            if (n <= 0) return null;
            string target = Encoding.UTF8.GetString(buf, 0, n);
            return target.EndsWith(" (deleted)") ? target.Substring(0, target.Length - 10) : target;
        }
    }
}
