// Stand-in for System.Management (Windows WMI), built only off Windows: only the members MelnoNo
// calls. "SELECT * FROM Win32_Printer" lists one shared local printer per sub-folder of the folder
// named by STUB_PRINTERS; every other query (Win32_PrintJob included) finds nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string msQuery;

        public ManagementObjectSearcher(string queryString)
        {
            msQuery = queryString;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> loObjects = new List<ManagementObject>();
            string lsQuery = Regex.Replace((msQuery ?? string.Empty).Trim(), @"\s+", " ");
            if (string.Equals(lsQuery, "SELECT * FROM Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                string lsRoot = Environment.GetEnvironmentVariable("STUB_PRINTERS");
                if (!string.IsNullOrEmpty(lsRoot) && Directory.Exists(lsRoot))
                {
                    string[] lsFolders = Directory.GetDirectories(lsRoot);
                    Array.Sort(lsFolders, StringComparer.Ordinal);
                    foreach (string lsFolder in lsFolders)
                    {
                        loObjects.Add(NewPrinter(Path.GetFileName(lsFolder)));
                    }
                }
            }
            return new ManagementObjectCollection(loObjects);
        }

        private static ManagementObject NewPrinter(string fsShareName)
        {
            Dictionary<string, object> loProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            loProperties["Name"] = fsShareName;
            loProperties["ShareName"] = fsShareName;
            // Every folder becomes a local, shared printer whose Name equals its ShareName. WMI
            // instead reports each installed printer's own values for these fields.
            loProperties["Shared"] = true;
            loProperties["Network"] = false;
            loProperties["DriverName"] = "Stand-in printer";
            loProperties["ServerName"] = null;
            return new ManagementObject(loProperties);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> moObjects;

        internal ManagementObjectCollection(List<ManagementObject> foObjects)
        {
            moObjects = foObjects;
        }

        public IEnumerator GetEnumerator()
        {
            return moObjects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> moProperties;

        internal ManagementObject(Dictionary<string, object> foProperties)
        {
            moProperties = foProperties;
        }

        // A property the object does not have reads as null.
        public object this[string propertyName]
        {
            get
            {
                object loValue;
                // A null name or an absent property gives null here. System.Management instead
                // throws a ManagementException for a property the object's class does not have.
                return propertyName != null && moProperties.TryGetValue(propertyName, out loValue) ? loValue : null;
            }
        }
    }
}
