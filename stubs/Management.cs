// Stand-in for Windows' WMI (System.Management) on Linux builds. A query "SELECT ... FROM Class"
// answers with the instances of Class from a machine file: one [Class] header per instance, then
// Property=value lines. The file is the one that NEKOSPEC_MACHINE names, else machine.txt beside
// the program.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, string> props;
        internal ManagementBaseObject(Dictionary<string, string> props) { this.props = props; }
        // A property that the instance lacks throws, as on Windows.
        public object this[string name] { get { return props[name]; } }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string scope, string query) { this.query = query; }
        public List<ManagementBaseObject> Get()
        {
            var list = new List<ManagementBaseObject>();
            string cls = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            foreach (var p in Machine.Instances(cls)) list.Add(new ManagementBaseObject(p));
            return list;
        }
        public void Dispose() { }
    }

    internal static class Machine
    {
        internal static List<Dictionary<string, string>> Instances(string cls)
        {
            var list = new List<Dictionary<string, string>>();
            string path = Environment.GetEnvironmentVariable("NEKOSPEC_MACHINE");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location), "machine.txt");
            Dictionary<string, string> cur = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    cur = string.Equals(line.Substring(1, line.Length - 2), cls, StringComparison.OrdinalIgnoreCase)
                        ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : null;
                    if (cur != null) list.Add(cur);
                }
                else if (cur != null && eq >= 0)
                    cur[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return list;
        }
    }
}
