namespace Utils
{
    /// <summary>
    /// Image filter.
    /// </summary>
    public enum ImageFilter
    {
        /// <summary>
        /// Rich.
        /// </summary>
        Rich,

        /// <summary>
        /// Natural.
        /// </summary>
        Natural,
    }
}
