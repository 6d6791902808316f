// Stand-in for the Windows Installer custom action runtime (namespace
// Microsoft.Deployment.WindowsInstaller), which is not served here: the session an installer
// hands to a custom action, with its properties, its custom action data and its log.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// What a custom action tells the installer.
    /// </summary>
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure,
        Suspend,
        SkipRemainingActions,
        NotExecuted
    }

    /// <summary>
    /// Marks a method as a custom action entry point.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// The data a deferred custom action receives, written as Key=Value pairs separated by semicolons.
    /// </summary>
    public sealed class CustomActionData
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public CustomActionData()
        {
        }

        public CustomActionData(string keyValueList)
        {
            foreach (string pair in keyValueList.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                {
                    _values[pair.Substring(0, equals)] = pair.Substring(equals + 1);
                }
            }
        }

        /// <summary>
        /// The value of a key; as in a dictionary, a key the data does not hold throws
        /// KeyNotFoundException.
        /// </summary>
        public string this[string key]
        {
            get => _values[key];
            set => _values[key] = value;
        }

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }
    }

    /// <summary>
    /// The installer session a custom action runs in.
    /// </summary>
    public sealed class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        private readonly List<string> _log = new List<string>();

        public Session(CustomActionData customActionData = null)
        {
            CustomActionData = customActionData ?? new CustomActionData();
        }

        public CustomActionData CustomActionData { get; }

        /// <summary>
        /// The lines written to the installer's log.
        /// </summary>
        public IReadOnlyList<string> LogLines => _log;

        /// <summary>
        /// An installer property; a property that is not set reads as an empty string.
        /// </summary>
        public string this[string property]
        {
            get => _properties.TryGetValue(property, out string value) ? value : string.Empty;
            set => _properties[property] = value;
        }

        public void Log(string msg)
        {
            _log.Add(msg);
        }
    }
}
