// Stand-in for WMI (System.Management) off Windows. It answers queries on MS_SystemInformation
// from the SMBIOS strings that Linux shows in /sys/class/dmi/id, or in the folder that the
// environment variable DMI_ID_DIR names.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// The file of the DMI folder that holds each property of MS_SystemInformation.
        /// </summary>
        private static readonly Dictionary<string, string> dmiFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SystemFamily", "product_family" },
            { "BaseBoardProduct", "board_name" }
        };

        private readonly string query;

        public ManagementObjectSearcher(string scope, string query)
        {
            this.query = query;
        }

        /// <summary>
        /// One instance when the DMI folder exists, none when it doesn't. A property whose file is
        /// missing is null.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match select = Regex.Match(query, @"^\s*select\s+(.+?)\s+from\s+MS_SystemInformation\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
            {
                throw new NotSupportedException("Unsupported WMI query: " + query);
            }

            ManagementObjectCollection instances = new ManagementObjectCollection();
            string dmiDir = Environment.GetEnvironmentVariable("DMI_ID_DIR") ?? "/sys/class/dmi/id";
            if (Directory.Exists(dmiDir))
            {
                ManagementObject instance = new ManagementObject();
                foreach (string selected in select.Groups[1].Value.Split(','))
                {
                    string property = selected.Trim();
                    string file = Path.Combine(dmiDir, dmiFiles[property]);
                    instance[property] = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
                }
                instances.Add(instance);
            }
            return instances;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    /// <summary>
    /// One WMI instance: its properties by name.
    /// </summary>
    public class ManagementObject : Dictionary<string, object>
    {
        public ManagementObject() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
