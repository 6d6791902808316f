/*
 * Maps the stored print-speed setting to a per-packet delay. The speed lives as a string index in
 * ConfigManager.ConfigData. CurrentPrintSpeedIndex reads it and falls back to "0", and the
 * parameterless delay method passes that index to the string overload.
 */
namespace Utils
{
    /// <summary>
    /// PrintSpeed constant.
    /// </summary>
    public enum PrintSpeed
    {
        /// <summary>
        /// High print speed.
        /// </summary>
        High,

        /// <summary>
        /// Normal print speed.
        /// </summary>
        Normal,

        /// <summary>
        /// Low print speed.
        /// </summary>
        Low,
    }

    /// <summary>
    /// Helpers for print speed configuration and lookup.
    /// </summary>
    public static class PrintSpeedSettings
    {
        public const string DefaultPrintSpeed = "0";

        /// <summary>
        /// Setting this changes only the shared in-memory settings, and
        /// ConfigManager.SetConfiguration writes them to disk; the setter does nothing while
        /// ConfigData is null, and a null value is stored as "0".
        /// </summary>
        public static string CurrentPrintSpeedIndex
        {
            get
            {
                if (ConfigManager.ConfigData == null || string.IsNullOrEmpty(ConfigManager.ConfigData.PrintSpeed))
                {
                    return DefaultPrintSpeed;
                }

                return ConfigManager.ConfigData.PrintSpeed;
            }
            set
            {
                if (ConfigManager.ConfigData == null)
                {
                    return;
                }

                ConfigManager.ConfigData.PrintSpeed = value ?? DefaultPrintSpeed;
            }
        }

        public static int GetPacketTransmissionDelayMs()
        {
            return GetPacketTransmissionDelayMs(CurrentPrintSpeedIndex);
        }

        public static int GetPacketTransmissionDelayMs(string printSpeedIndex)
        {
            int speedValue;
            if (!int.TryParse(printSpeedIndex, out speedValue))
            {
                return 5;
            }

            // "1" (Normal) gives 15 and "2" (Low) gives 25; "0" (High), text that is not an
            // integer, and any other number such as "7" all give 5.
            switch ((PrintSpeed)speedValue)
            {
                case PrintSpeed.Normal:
                    return 15;
                case PrintSpeed.Low:
                    return 25;
                default:
                    return 5;
            }
        }
    }
}
