// Stand-in for WMI (System.Management), which Mono does not implement. It answers
// "SELECT * FROM <class>" for the classes the service asks for, from this Linux machine's
// /proc and /sys; what the machine does not tell stays out.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(params object[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2)
                properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
        }

        public object this[string propertyName]
        {
            // A property that was never filled in throws KeyNotFoundException from this
            // dictionary, whereas System.Management throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// The scope is ignored here, while System.Management runs the query in that namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public List<ManagementObject> Get()
        {
            var found = new List<ManagementObject>();
            // Only the query's last word is looked at, while WMI parses the whole WQL statement.
            switch (queryString.Split(' ').Last().ToLowerInvariant())
            {
                case "win32_processor":
                    string cpu = Field("/proc/cpuinfo", "model name");
                    if (cpu != null) found.Add(new ManagementObject("Name", cpu));
                    break;
                case "win32_videocontroller":
                    if (Directory.Exists("/sys/class/drm"))
                        foreach (string card in Directory.GetFileSystemEntries("/sys/class/drm", "card*").Where(c => !Path.GetFileName(c).Contains("-")))
                            found.Add(new ManagementObject("Name", Field(card + "/device/uevent", "DRIVER")));
                    break;
                case "win32_baseboard":
                    found.Add(new ManagementObject("SerialNumber", Read("/sys/class/dmi/id/board_serial")));
                    break;
                case "win32_bios":
                    found.Add(new ManagementObject("SerialNumber", Read("/sys/class/dmi/id/product_serial")));
                    break;
                case "win32_computersystem":
                    found.Add(new ManagementObject("Name", Environment.MachineName, "Model", Read("/sys/class/dmi/id/product_name"), "UserName", Environment.UserName));
                    break;
                case "win32_operatingsystem":
                    string memTotal = Field("/proc/meminfo", "MemTotal");
                    if (memTotal != null) found.Add(new ManagementObject("TotalVisibleMemorySize", ulong.Parse(memTotal.Split(' ')[0])));
                    break;
                case "win32_diskdrive":
                    foreach (string disk in Directory.GetFileSystemEntries("/sys/block").Where(d => Directory.Exists(d + "/device")))
                        found.Add(new ManagementObject("Model", Read(disk + "/device/model"),
                            "SerialNumber", Read(disk + "/serial") ?? Read(disk + "/device/serial"),
                            "Size", ulong.Parse(Read(disk + "/size")) * 512));
                    break;
            }
            return found;
        }

        static string Read(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch (Exception) { return null; }
        }

        // The value of the first "name: value" or "NAME=value" line of a file that has the name.
        static string Field(string path, string name)
        {
            foreach (string line in (Read(path) ?? "").Split('\n'))
            {
                int at = line.IndexOfAny(new[] { ':', '=' });
                if (at > 0 && line.Substring(0, at).Trim() == name) return line.Substring(at + 1).Trim();
            }
            return null;
        }
    }
}
