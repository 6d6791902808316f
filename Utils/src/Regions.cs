namespace Utils
{
    /// <summary>
    /// Regions code.
    /// </summary>
    public enum Regions
    {
        /// <summary>
        /// Europe
        /// </summary>
        Europe,

        /// <summary>
        /// US
        /// </summary>
        US,

        /// <summary>
        /// ChineseMainland
        /// </summary>
        ChineseMainland,

        /// <summary>
        /// None of the above
        /// </summary>
        NonOfTheAbove,
    }
}
