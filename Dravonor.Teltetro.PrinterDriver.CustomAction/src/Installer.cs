namespace Dravonor.Teltetro.PrinterDriver.CustomAction
{
    using log4net;
    using System;
    using System.Management;
    using Utils;

    /// <summary>
    /// The work behind the custom actions: the printer queue through WMI's printer class, the
    /// operating system check, the uninstall registry entry through WMI's registry provider, and
    /// the print preference program's settings files through ConfigManager.
    /// </summary>
    public class Installer
    {
        /// <summary>
        /// Name of the printer queue the driver installs.
        /// </summary>
        public const string PrinterName = "teltetro Link WIDE 2";

        /// <summary>
        /// Name of the printer driver the queue prints with.
        /// </summary>
        public const string DriverName = "teltetro Link WIDE 2 Driver";

        /// <summary>
        /// Port of the queue: the driver asks for nothing, it hands the page to the print preference program.
        /// </summary>
        public const string PortName = "PORTPROMPT:";

        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE that holds the uninstall entries.
        /// </summary>
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Oldest Windows major version the driver runs on.
        /// </summary>
        private const int MinimumWindowsMajorVersion = 10;

        /// <summary>
        /// HKEY_LOCAL_MACHINE for WMI's registry provider.
        /// </summary>
        private const uint LocalMachine = 0x80000002;

        private static readonly ILog s_log = LogManager.GetLogger(typeof(Installer));

        /// <summary>
        /// Adds the printer queue unless it is there already.
        /// </summary>
        /// <returns>True when the queue is there afterwards.</returns>
        public bool InstallPrinter()
        {
            if (IsPrinterInstalled())
            {
                s_log.Info($"Printer {PrinterName} is already installed");
                return true;
            }

            using (ManagementClass printerClass = new ManagementClass("Win32_Printer"))
            using (ManagementObject printer = printerClass.CreateInstance())
            {
                printer["DeviceID"] = PrinterName;
                printer["DriverName"] = DriverName;
                printer["PortName"] = PortName;
                printer["Network"] = false;
                printer["Shared"] = false;
                printer.Put();
            }

            s_log.Info($"Printer {PrinterName} installed");
            return IsPrinterInstalled();
        }

        /// <summary>
        /// Removes the printer queue so that InstallPrinter adds it again.
        /// </summary>
        /// <returns>True when the queue is gone.</returns>
        public bool RepairPrinter()
        {
            s_log.Info($"Repairing printer {PrinterName}");
            return UninstallPrinter();
        }

        /// <summary>
        /// Removes the printer queue.
        /// </summary>
        /// <returns>True when the queue is gone.</returns>
        public bool UninstallPrinter()
        {
            using (ManagementObjectCollection printers = FindPrinters())
            {
                foreach (ManagementObject printer in printers)
                {
                    printer.Delete();
                }
            }

            s_log.Info($"Printer {PrinterName} removed");
            return !IsPrinterInstalled();
        }

        /// <summary>
        /// Hides the Repair button of the driver's uninstall entry: a repair goes through Modify,
        /// which installs the printer queue anew.
        /// </summary>
        public void UpdateReg()
        {
            using (ManagementClass registry = new ManagementClass(@"root\default:StdRegProv"))
            {
                ManagementBaseObject enumKeyParameters = registry.GetMethodParameters("EnumKey");
                enumKeyParameters["hDefKey"] = LocalMachine;
                enumKeyParameters["sSubKeyName"] = UninstallKey;
                string[] entries = (string[])registry.InvokeMethod("EnumKey", enumKeyParameters, null)["sNames"] ?? new string[0];

                foreach (string entry in entries)
                {
                    ManagementBaseObject getParameters = registry.GetMethodParameters("GetStringValue");
                    getParameters["hDefKey"] = LocalMachine;
                    getParameters["sSubKeyName"] = UninstallKey + "\\" + entry;
                    getParameters["sValueName"] = "DisplayName";
                    if ((string)registry.InvokeMethod("GetStringValue", getParameters, null)["sValue"] != ServerEvents.AppName)
                    {
                        continue;
                    }

                    ManagementBaseObject setParameters = registry.GetMethodParameters("SetDWORDValue");
                    setParameters["hDefKey"] = LocalMachine;
                    setParameters["sSubKeyName"] = UninstallKey + "\\" + entry;
                    setParameters["sValueName"] = "NoRepair";
                    setParameters["uValue"] = 1u;
                    uint result = (uint)registry.InvokeMethod("SetDWORDValue", setParameters, null)["ReturnValue"];
                    if (result != 0)
                    {
                        throw new InvalidOperationException($"Writing the uninstall entry {entry} failed with {result}");
                    }
                    s_log.Info($"Uninstall entry {entry} updated");
                }
            }
        }

        /// <summary>
        /// The language names, in the order of Utils.Languages.
        /// </summary>
        public string[] AddLanguageToComboBox()
        {
            return new[] { "日本語", "English", "Deutsch", "Français", "Español", "繁體中文", "한국어", "English (简体中文)", "Português", "Italiano" };
        }

        /// <summary>
        /// Checks that the operating system is Windows 10 or later.
        /// </summary>
        public bool CheckCompatibility()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection systems = searcher.Get())
            {
                foreach (ManagementBaseObject system in systems)
                {
                    Version version = Version.Parse((string)system["Version"]);
                    s_log.Info($"Windows version {version}");
                    return version.Major >= MinimumWindowsMajorVersion;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the print preference program's settings: the region and the log collection
        /// choice (with a user id when none is stored) into the region settings, and the install
        /// mode ("1" for a production build) and the driver version into the application settings.
        /// Settings already stored are kept.
        /// </summary>
        public bool AddAllConfig(string region, bool logCollection, string installMode)
        {
            var configManager = new ConfigManager();
            if (!configManager.GetConfiguration())
            {
                configManager = new ConfigManager();
                if (!configManager.WriteDefaultAppConfig())
                {
                    return false;
                }
            }
            ConfigManager.ConfigData.IsProductLine = installMode == "1";
            ConfigManager.ConfigData.DriverVersion = typeof(Installer).Assembly.GetName().Version.ToString(3);
            if (!configManager.SetConfiguration())
            {
                return false;
            }

            if (!configManager.GetRegionConfiguration())
            {
                configManager = new ConfigManager();
            }
            ConfigManager.RegionData.Region = region;
            ConfigManager.RegionData.IsLogCollection = logCollection;
            if (string.IsNullOrEmpty(ConfigManager.RegionData.UserId))
            {
                ConfigManager.RegionData.UserId = Guid.NewGuid().ToString();
            }
            return configManager.SetRegionConfiguration();
        }

        /// <summary>
        /// Undoes the install: the printer queue is removed.
        /// </summary>
        public void PerformRollbackActionItem(string logCollection, string region)
        {
            s_log.Info($"Rolling back the install of region {region}, log collection {logCollection}");
            if (!UninstallPrinter())
            {
                throw new InvalidOperationException($"Printer {PrinterName} could not be removed");
            }
        }

        private static bool IsPrinterInstalled()
        {
            using (ManagementObjectCollection printers = FindPrinters())
            {
                return printers.Count > 0;
            }
        }

        private static ManagementObjectCollection FindPrinters()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{PrinterName}'"))
            {
                return searcher.Get();
            }
        }
    }
}
