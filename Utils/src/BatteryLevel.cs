namespace Utils
{
    /// <summary>
    /// BatteryLevel constant.
    /// </summary>
    public enum BatteryLevel
    {
        /// <summary>
        /// Battery is not at all good.
        /// </summary>
        BatteryNotGood,

        /// <summary>
        /// Battery is low.
        /// </summary>
        BatteryLow,

        /// <summary>
        /// Battery is half full.
        /// </summary>
        BatteryHalf,

        /// <summary>
        /// Battery is full.
        /// </summary>
        BatteryFull,

        /// <summary>
        /// No battery.
        /// </summary>
        NoBattery,

        /// <summary>
        /// Battery level the printer reported outside the known levels.
        /// </summary>
        Empty = -1,
    }
}
