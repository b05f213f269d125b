// Stand-in for WMI (System.Management) under Mono on Linux: only what Jalrerel.Monitor calls.
// The one class it answers is Win32_OperatingSystem, with its LastBootUpTime read from /proc/stat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management {
    /// <summary>
    /// Interrogazione WQL di una classe
    /// </summary>
    public class SelectQuery {
        public SelectQuery(string queryString) {
            QueryString = queryString;
        }

        internal string QueryString { get; private set; }

        /// <summary>
        /// nome della classe dopo FROM
        /// </summary>
        internal string ClassName {
            get {
                string[] words = QueryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
                return from >= 0 && from + 1 < words.Length ? words[from + 1] : string.Empty;
            }
        }
    }

    /// <summary>
    /// Oggetto WMI con le sue proprietà
    /// </summary>
    public class ManagementObject {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ManagementObject(string name, object value) {
            _properties.Add(name, value);
        }

        public object this[string propertyName] {
            get { return _properties[propertyName]; }
        }
    }

    /// <summary>
    /// Esegue un'interrogazione
    /// </summary>
    public class ManagementObjectSearcher {
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(SelectQuery query) {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get() {
            List<ManagementObject> result = new List<ManagementObject>();
            if (_query.ClassName.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase)) {
                DateTime boot = DateTime.SpecifyKind(new DateTime(1970, 1, 1), DateTimeKind.Utc).AddSeconds(ReadBootTime());
                result.Add(new ManagementObject("LastBootUpTime", boot.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000"));
            }
            return result;
        }

        /// <summary>
        /// secondi dal 1970 all'avvio, dalla riga btime di /proc/stat
        /// </summary>
        private static long ReadBootTime() {
            string line = Array.Find(File.ReadAllLines("/proc/stat"), l => l.StartsWith("btime ", StringComparison.Ordinal));
            return long.Parse(line.Substring(6), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Converte le date e ore DMTF
    /// </summary>
    public static class ManagementDateTimeConverter {
        /// <summary>
        /// converte yyyyMMddHHmmss.ffffff seguito dallo scarto da UTC in minuti (+000) in ora locale
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate) {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
