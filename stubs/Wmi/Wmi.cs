// Stand-in for WMI (System.Management), a Windows service that these machines lack; it is not Microsoft's code.
// It answers HardwareReader's "SELECT P1, P2 FROM Class" from the machine file named by RENTERIX_WMI_FILE,
// one instance a line: "Win32_DiskDrive SerialNumber=WD-WX41A;InterfaceType=SCSI". No variable or no file: no rows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public sealed class EnumerationOptions { public TimeSpan Timeout { get; set; } public bool ReturnImmediately { get; set; } }

    public sealed class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, string> _values;
        internal ManagementObject(Dictionary<string, string> values) { _values = values; }
        /// <summary>
        /// A property missing from the row gives null here, whereas System.Management throws for a
        /// property that is not found.
        /// </summary>
        public object this[string name] => _values.TryGetValue(name, out string value) ? value : null;
        public void Dispose() { }
    }

    public sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { _rows = rows; }
        public IEnumerator GetEnumerator() => _rows.GetEnumerator();
        public void Dispose() { }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;
        /// <summary>
        /// The scope and options are ignored here, while System.Management queries that namespace
        /// and honours the timeout.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query, EnumerationOptions options) { _query = query; }

        public ManagementObjectCollection Get()
        {
            string[] parts = _query.Split(new[] { " FROM " }, StringSplitOptions.None);
            string[] selected = parts[0].Substring("SELECT ".Length).Split(',').Select(p => p.Trim()).ToArray();
            string className = parts[1].Trim();
            string file = Environment.GetEnvironmentVariable("RENTERIX_WMI_FILE");
            var rows = new List<ManagementObject>();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new ManagementObjectCollection(rows);
            foreach (string line in File.ReadAllLines(file))
            {
                int space = line.IndexOf(' ');
                if (space <= 0 || line.Substring(0, space) != className) continue;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in line.Substring(space + 1).Split(';'))
                {
                    int equals = pair.IndexOf('=');
                    string key = equals > 0 ? pair.Substring(0, equals).Trim() : "";
                    if (selected.Contains(key, StringComparer.OrdinalIgnoreCase)) values[key] = pair.Substring(equals + 1);
                }
                rows.Add(new ManagementObject(values));
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose() { }
    }
}
