namespace Utils
{
    /// <summary>
    /// AbnormalSystemError constant.
    /// </summary>
    public enum AbnormalSystemError
    {
        /// <summary>
        /// DE001 error.
        /// </summary>
        DE001,

        /// <summary>
        /// DE002 error.
        /// </summary>
        DE002,

        /// <summary>
        /// DE003 error.
        /// </summary>
        DE003,

        /// <summary>
        /// DE004 error.
        /// </summary>
        DE004,

        /// <summary>
        /// DE005 error.
        /// </summary>
        DE005
    }
}
