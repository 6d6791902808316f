using System;
using System.IO;
using System.Reflection;

namespace Utils
{
    /// <summary>
    /// Intial app configs.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("teltetroAppConfig")]
    public class AppConfigData
    {
        [System.Xml.Serialization.XmlElement("filmType")]
        public string FilmType { set; get; }

        [System.Xml.Serialization.XmlElement("imageQuality")]
        public string ImageQuality { set; get; }

        [System.Xml.Serialization.XmlElement("printSpeed")]
        public string PrintSpeed { set; get; }

        [System.Xml.Serialization.XmlElement("printDirection")]
        public string PrintDirection { set; get; }

        [System.Xml.Serialization.XmlElement("bluetoothDeviceId")]
        public string BluetoothDeviceId { set; get; }

        [System.Xml.Serialization.XmlElement("isPrinterDeviceConnected")]
        public bool IsPrinterDeviceConnected { set; get; }

        [System.Xml.Serialization.XmlElement("driverVersion")]
        public string DriverVersion { set; get; }

        [System.Xml.Serialization.XmlElement("isproductionline")]
        public bool IsProductLine { set; get; }

        [System.Xml.Serialization.XmlElement("compressFactor")]
        public int CompressFactor { set; get; }

        [System.Xml.Serialization.XmlElement("FunctionVersionInfos")]
        public System.Collections.Generic.List<FunctionVersionInfo> FunctionVersionInfos { set; get; }

        [System.Xml.Serialization.XmlElement("cyanValue")]
        public double CyanValue { set; get; }

        [System.Xml.Serialization.XmlElement("magentaValue")]
        public double MagentaValue { set; get; }

        [System.Xml.Serialization.XmlElement("yellowValue")]
        public double YellowValue { set; get; }

        [System.Xml.Serialization.XmlElement("brightnessValue")]
        public double BrightnessValue { set; get; }

        [System.Xml.Serialization.XmlElement("contrastValue")]
        public double ContrastValue { set; get; }

        [System.Xml.Serialization.XmlElement("saturationValue")]
        public double SaturationValue { set; get; }

        [System.Xml.Serialization.XmlElement("isSaveSettingsChecked")]
        public bool IsSaveSettingsChecked { set; get; }

        [System.Xml.Serialization.XmlElement("deviceFilterValue")]
        public string DeviceFilterValue { set; get; }

        [System.Xml.Serialization.XmlElement("imageLoadingTimeOutinSec")]
        public int ImageLoadingTimeOut { set; get; }
    }

    [System.Xml.Serialization.XmlRoot("FunctionVersionInfos")]
    public class FunctionVersionInfo
    {
        [System.Xml.Serialization.XmlElement("fwRevision")]
        public string FWRevision { set; get; }

        [System.Xml.Serialization.XmlElement("deviceInfoVersion")]
        public int DeviceInfoVersion { set; get; }

        [System.Xml.Serialization.XmlElement("batteryInfoVersion")]
        public int BatteryInfoVersion { set; get; }

        [System.Xml.Serialization.XmlElement("printerFunctionInfoVersion")]
        public int PrinterFunctionInfoVersion { set; get; }
    }

    /// <summary>
    /// Manager file for initial app data.
    /// </summary>
    public class ConfigManager
    {
        /// <summary>
        /// Default film type.
        /// </summary>
        private const string DefaultFilmType = "Wide Film";

        /// <summary>
        /// Default image quality.
        /// </summary>
        private const string DefaultImageQuality = "0";

        /// <summary>
        /// Default print speed.
        /// </summary>
        private const string DefaultPrintSpeed = "0";

        /// <summary>
        /// Default print direction.
        /// </summary>
        private const string DefaultPrintDirection = "Landscape";

        /// <summary>
        /// Default region type.
        /// </summary>
        private const string DefaultRegion = "0";

        /// <summary>
        /// Compress factor.
        /// </summary>
        private const int DefaultCompressFactor = 1;

        /// <summary>
        /// Default settings checkbox.
        /// </summary>
        private const bool DefaultIsSaveSettingsChecked = false;

        /// <summary>
        /// Default device filter value.
        /// </summary>
        public const string DefaultDeviceFilterValue = "TELTETRO-P-A3";

        /// <summary>
        /// Default image loading timeout value
        /// </summary>
        private const int DefaultImageLoadingTimeOut = 35;

        /// <summary>
        /// Cyan value.
        /// </summary>
        private const double DefaultCyanValue = 0;

        /// <summary>
        /// Magenta value.
        /// </summary>
        private const double DefaultMagentaValue = 0;

        /// <summary>
        /// Yellow value.
        /// </summary>
        private const double DefaultYellowValue = 0;

        /// <summary>
        /// Brightness value.
        /// </summary>
        private const double DefaultBrightnessValue = 0;

        /// <summary>
        /// Contrast value.
        /// </summary>
        private const double DefaultContrastValue = 0;

        /// <summary>
        /// Staturation value.
        /// </summary>
        private const double DefaultSaturationValue = 0;

        /// <summary>
        /// File paths for config .
        /// </summary>
        private string _appConfigPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TeltetroAppConfig.xml";
        private string _regionConfigPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TeltetroRegionConfig.xml";

        /// <summary>
        /// Initializes a new instance of the ConfigManager class.
        /// </summary>
        public ConfigManager()
        {
            if (ConfigData == null)
            {
                ConfigData = new AppConfigData();
            }
            if (RegionData == null)
            {
                RegionData = new RegionConfigData();
            }
            if (LogColorValues == null)
            {
                LogColorValues = new ColorValues();
            }
        }

        /// <summary>
        /// Global property for AppConfigData.
        /// </summary>
        public static AppConfigData ConfigData;

        /// <summary>
        /// Global property for RegionConfigData.
        /// </summary>
        public static RegionConfigData RegionData;

        /// <summary>
        /// Global property for color values.
        /// </summary>
        public static ColorValues LogColorValues;

        /// <summary>
        /// The default FW version numbers.
        /// </summary>
        private System.Collections.Generic.List<FunctionVersionInfo> DefaultFunctionVersionInfos = new System.Collections.Generic.List<FunctionVersionInfo>() {
            new FunctionVersionInfo {
                FWRevision = "F00F",
                DeviceInfoVersion = 0,
                BatteryInfoVersion = 0,
                PrinterFunctionInfoVersion = 0
            },
            new FunctionVersionInfo {
                FWRevision = "0100",
                DeviceInfoVersion = 0,
                BatteryInfoVersion = 0,
                PrinterFunctionInfoVersion = 0
            }
        };

        /// <summary>
        /// Write default app config data.
        /// </summary>
        /// <returns>true: Success, False: Failed</returns>
        public bool WriteDefaultAppConfig()
        {
            ConfigData.FilmType = DefaultFilmType;
            ConfigData.ImageQuality = DefaultImageQuality;
            ConfigData.PrintSpeed = DefaultPrintSpeed;
            ConfigData.PrintDirection = DefaultPrintDirection;
            ConfigData.CompressFactor = DefaultCompressFactor;
            ConfigData.CyanValue = DefaultCyanValue;
            ConfigData.MagentaValue = DefaultMagentaValue;
            ConfigData.YellowValue = DefaultYellowValue;
            ConfigData.ContrastValue = DefaultContrastValue;
            ConfigData.SaturationValue = DefaultSaturationValue;
            ConfigData.BrightnessValue = DefaultBrightnessValue;
            ConfigData.FunctionVersionInfos = DefaultFunctionVersionInfos;
            ConfigData.IsSaveSettingsChecked = DefaultIsSaveSettingsChecked;
            ConfigData.DeviceFilterValue = DefaultDeviceFilterValue;
            ConfigData.ImageLoadingTimeOut = DefaultImageLoadingTimeOut;

            if (!WriteConfigData(_appConfigPath, ConfigData))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Write the current app configuration.
        /// </summary>
        /// <returns>flag: True: Success, Flase: Failed.</returns>
        public bool SetConfiguration()
        {
            if (!WriteConfigData(_appConfigPath, ConfigData))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read the current app configuration.
        /// </summary>
        /// <returns>flag: True: Success, Flase: Failed.</returns>
        public bool GetConfiguration()
        {
            // Read into a local, so a failed read keeps the shared settings for a default write.
            if (!ReadConfigData(_appConfigPath, out AppConfigData configData))
            {
                return false;
            }
            ConfigData = configData;

            if (string.IsNullOrEmpty(ConfigData.PrintSpeed))
            {
                ConfigData.PrintSpeed = DefaultPrintSpeed;
            }

            return true;
        }

        /// <summary>
        /// Write the current region configuration.
        /// </summary>
        /// <returns>flag: True: Success, Flase: Failed.</returns>
        public bool SetRegionConfiguration()
        {
            if (!WriteConfigData(_regionConfigPath, RegionData))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read the current region configuration.
        /// </summary>
        /// <returns>flag: True: Success, Flase: Failed.</returns>
        public bool GetRegionConfiguration()
        {
            if (!ReadConfigData(_regionConfigPath, out RegionConfigData regionData))
            {
                return false;
            }
            RegionData = regionData;

            return true;
        }

        /// <summary>
        /// Write default regional app config data.
        /// </summary>
        /// <returns>true: Success, False: Failed</returns>
        public bool WriteDefaultRegionConfig()
        {
            RegionData.Region = DefaultRegion;

            if (!WriteConfigData(_regionConfigPath, RegionData))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read data.
        /// </summary>
        /// <typeparam name="T">Parameter to read data.</typeparam>
        /// <param name="filePath">Path of the data to read.</param>
        /// <param name="xmlData">XML data read from file.</param>
        /// <returns>Flag wether is read or not.</returns>
        private static bool ReadConfigData<T>(string filePath, out T xmlData)
        {
            xmlData = default(T);
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            try
            {
                using (Stream reader = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    xmlData = (T)serializer.Deserialize(reader);
                }

                return true;
            }
            catch (FileNotFoundException)
            {
                Logger.RalvaVo.Error("File not found exception occurred while reading the data " + filePath + ".", "ReadConfigData");
                return false;
            }
            catch (System.Xml.XmlException)
            {
                Logger.RalvaVo.Error("XML exception occurred while reading the data " + filePath + ".", "ReadConfigData");
                return false;
            }
            catch (IOException)
            {
                Logger.RalvaVo.Error("IO exception occurred while reading the data " + filePath + ".", "ReadConfigData");
                return false;
            }
            catch (System.Exception)
            {
                Logger.RalvaVo.Error("Exception occurred while reading the data " + filePath + ".", "ReadConfigData");
                return false;
            }
        }

        /// <summary>
        /// Write data.
        /// </summary>
        /// <typeparam name="T">Parameter to write data.</typeparam>
        /// <param name="filePath">Path of the data to write.</param>
        /// <param name="data">>XML data to write in file.></param>
        /// <returns>Flag wether is write or not.</returns>
        private static bool WriteConfigData<T>(string filePath, T data)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                using (Stream writer = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(writer, data);
                }

                return true;
            }
            catch (FileNotFoundException)
            {
                Logger.RalvaVo.Error("File not found exception occurred while writing the data " + filePath + ".", "WriteConfigData");
                return false;
            }
            catch (System.Xml.XmlException)
            {
                Logger.RalvaVo.Error("XML exception occurred while writing the data " + filePath + ".", "WriteConfigData");
                return false;
            }
            catch (IOException)
            {
                Logger.RalvaVo.Error("IO exception occurred while writing the data " + filePath + ".", "WriteConfigData");
                return false;
            }
            catch (System.Exception)
            {
                Logger.RalvaVo.Error("Exception occurred while writing the data " + filePath + ".", "WriteConfigData");
                return false;
            }
        }
    }
}
