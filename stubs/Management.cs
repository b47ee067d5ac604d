// Stand-in (compiled into the Mono build only) for the System.Management types that
// EmbeddedContext uses, since Mono has no WMI: it answers "SELECT <properties> FROM Win32_Process
// WHERE ProcessId=<n>" and "... WHERE Name='<name>'" from /proc, where a process's Name is its
// process name plus ".exe", as Windows reports it.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management {
    public class ManagementObjectSearcher : IDisposable {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public ManagementObjectCollection Get() {
            Match match = Regex.Match(query, @"^SELECT [\w,]+ FROM Win32_Process WHERE (?:ProcessId=(\d+)|Name='([^']*)')$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new ManagementException("Unsupported query: " + query);
            var found = new List<ManagementObject>();
            foreach (Process process in Process.GetProcesses()) using (process) {
                try {
                    if (match.Groups[1].Success ? process.Id != int.Parse(match.Groups[1].Value)
                        : !string.Equals(process.ProcessName + ".exe", match.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) continue;
                    Match parent = Regex.Match(File.ReadAllText("/proc/" + process.Id + "/status"), @"^PPid:\s+(\d+)", RegexOptions.Multiline);
                    found.Add(new ManagementObject(process.Id, int.Parse(parent.Groups[1].Value)));
                } catch (IOException) { } catch (InvalidOperationException) { }
            }
            return new ManagementObjectCollection(found);
        }
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable {
        readonly Dictionary<string, object> properties;
        internal ManagementObject(int id, int parent) {
            properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "ProcessId", (uint)id }, { "ParentProcessId", (uint)parent } };
        }
        public object this[string name] { get { return properties[name]; } }
        public void Dispose() { }
    }

    public class ManagementException : Exception { public ManagementException(string message) : base(message) { } }
}
