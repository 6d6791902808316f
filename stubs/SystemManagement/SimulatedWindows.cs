// Part of the WMI stand-in: the Windows that WMI reports on, kept in memory. It holds the
// print spooler's printer queues, the registry's values and the operating system version.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagementStandIn
{
    /// <summary>
    /// The simulated Windows behind the WMI stand-in.
    /// </summary>
    public static class SimulatedWindows
    {
        private static readonly object s_lock = new object();
        private static readonly List<Dictionary<string, object>> s_printers = new List<Dictionary<string, object>>();
        private static readonly Dictionary<string, Dictionary<string, object>> s_registry =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The version Win32_OperatingSystem reports.
        /// </summary>
        public static string OperatingSystemVersion { get; set; } = "10.0.19045";

        /// <summary>
        /// The names of the installed printer queues.
        /// </summary>
        public static IReadOnlyList<string> Printers
        {
            get
            {
                lock (s_lock)
                {
                    return s_printers.Select(p => (string)p["Name"]).ToList();
                }
            }
        }

        /// <summary>
        /// A value under HKEY_LOCAL_MACHINE, or null.
        /// </summary>
        public static object GetRegistryValue(string key, string name)
        {
            lock (s_lock)
            {
                return s_registry.TryGetValue(key, out Dictionary<string, object> values) && values.TryGetValue(name, out object value) ? value : null;
            }
        }

        /// <summary>
        /// Writes a value under HKEY_LOCAL_MACHINE, creating its key.
        /// </summary>
        public static void SetRegistryValue(string key, string name, object value)
        {
            lock (s_lock)
            {
                if (!s_registry.TryGetValue(key, out Dictionary<string, object> values))
                {
                    s_registry[key] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }
                values[name] = value;
            }
        }

        /// <summary>
        /// No printers, an empty registry and Windows 10.
        /// </summary>
        public static void Reset()
        {
            lock (s_lock)
            {
                s_printers.Clear();
                s_registry.Clear();
            }
            OperatingSystemVersion = "10.0.19045";
        }

        internal static bool RegistryKeyExists(string key)
        {
            lock (s_lock)
            {
                return s_registry.ContainsKey(key);
            }
        }

        internal static string[] RegistrySubKeys(string key)
        {
            lock (s_lock)
            {
                string prefix = key.TrimEnd('\\') + "\\";
                return s_registry.Keys
                    .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(k => k.Substring(prefix.Length).Split('\\')[0])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        internal static List<Dictionary<string, object>> Instances(string className)
        {
            lock (s_lock)
            {
                switch (className.ToLowerInvariant())
                {
                    case "win32_printer":
                        return s_printers.Select(p => new Dictionary<string, object>(p)).ToList();
                    case "win32_operatingsystem":
                        // Here Win32_OperatingSystem yields one instance that holds only Version;
                        // the real class reports many more properties, such as Caption and
                        // BuildNumber.
                        return new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Version", OperatingSystemVersion } } };
                    default:
                        // An unknown class throws NotSupportedException in this stub, whereas real
                        // WMI reports an invalid class as a ManagementException.
                        throw new NotSupportedException($"Class {className} is not simulated");
                }
            }
        }

        internal static void PutPrinter(Dictionary<string, object> printer)
        {
            lock (s_lock)
            {
                printer["Name"] = printer["DeviceID"];
                s_printers.RemoveAll(p => string.Equals((string)p["Name"], (string)printer["Name"], StringComparison.OrdinalIgnoreCase));
                s_printers.Add(new Dictionary<string, object>(printer));
            }
        }

        internal static void DeletePrinter(string name)
        {
            lock (s_lock)
            {
                s_printers.RemoveAll(p => string.Equals((string)p["Name"], name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
