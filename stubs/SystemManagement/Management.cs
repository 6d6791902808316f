// Stand-in for WMI (namespace System.Management) on machines without Windows: the members the
// installer calls, over the simulated Windows of SimulatedWindows. It knows the Win32_Printer and
// Win32_OperatingSystem classes, WQL queries of the form SELECT ... FROM class [WHERE property =
// 'value'], and the EnumKey, GetStringValue and SetDWORDValue methods of the StdRegProv registry
// provider.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ManagementStandIn;

namespace System.Management
{
    /// <summary>
    /// Options of a method call; the stand-in takes none.
    /// </summary>
    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A WMI object: named properties.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(string className, Dictionary<string, object> properties)
        {
            ClassName = className;
            Properties = properties;
        }

        internal string ClassName { get; }

        internal Dictionary<string, object> Properties { get; }

        public object this[string propertyName]
        {
            // A property name that is not present gives null in this stub, whereas real WMI throws
            // a ManagementException for an unknown property.
            get => Properties.TryGetValue(propertyName, out object value) ? value : null;
            set => Properties[propertyName] = value;
        }

        /// <summary>
        /// This is empty in the stub; the real Dispose releases the underlying WMI object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An instance of a WMI class.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, Dictionary<string, object> properties)
            : base(className, properties)
        {
        }

        /// <summary>
        /// Creates or updates the instance.
        /// </summary>
        public void Put()
        {
            if (!string.Equals(ClassName, "Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException($"Instances of {ClassName} cannot be written");
            }
            SimulatedWindows.PutPrinter(Properties);
        }

        public void Delete()
        {
            if (!string.Equals(ClassName, "Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException($"Instances of {ClassName} cannot be deleted");
            }
            SimulatedWindows.DeletePrinter((string)this["Name"]);
        }
    }

    /// <summary>
    /// A WMI class, given by a path such as "Win32_Printer" or @"root\default:StdRegProv".
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        private const uint Succeeded = 0;
        private const uint NotFound = 2;

        public ManagementClass(string path)
            : base(path.Substring(path.LastIndexOf(':') + 1), new Dictionary<string, object>())
        {
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(ClassName, new Dictionary<string, object>());
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // The method name is ignored and an empty parameter object is returned, so any
            // property can be set on it. Real WMI returns the method's declared in-parameters.
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object>());
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (!string.Equals(ClassName, "StdRegProv", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException($"Methods of {ClassName} are not simulated");
            }

            string key = (string)inParameters["sSubKeyName"];
            var result = new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object>());
            switch (methodName)
            {
                case "EnumKey":
                    result["sNames"] = SimulatedWindows.RegistrySubKeys(key);
                    result["ReturnValue"] = Succeeded;
                    break;
                case "GetStringValue":
                    object value = SimulatedWindows.GetRegistryValue(key, (string)inParameters["sValueName"]);
                    result["sValue"] = value as string;
                    result["ReturnValue"] = value is string ? Succeeded : NotFound;
                    break;
                case "SetDWORDValue":
                    if (!SimulatedWindows.RegistryKeyExists(key))
                    {
                        result["ReturnValue"] = NotFound;
                        break;
                    }
                    SimulatedWindows.SetRegistryValue(key, (string)inParameters["sValueName"], (uint)inParameters["uValue"]);
                    result["ReturnValue"] = Succeeded;
                    break;
                default:
                    throw new ManagementException($"Method {methodName} is not simulated");
            }
            return result;
        }
    }

    /// <summary>
    /// The objects a query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Runs a WQL query.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only a single equality condition in WHERE is understood. Real WQL also accepts AND, OR,
        /// LIKE and other operators.
        /// </summary>
        private static readonly Regex s_query = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = s_query.Match(_queryString);
            if (!query.Success)
            {
                throw new ManagementException($"Invalid query: {_queryString}");
            }

            string className = query.Groups["class"].Value;
            IEnumerable<Dictionary<string, object>> instances = SimulatedWindows.Instances(className);
            if (query.Groups["property"].Success)
            {
                string property = query.Groups["property"].Value;
                string value = query.Groups["value"].Value;
                instances = instances.Where(i => i.TryGetValue(property, out object found) && string.Equals(found?.ToString(), value, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(instances.Select(i => new ManagementObject(className, i)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
