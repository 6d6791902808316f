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
        DE005,

        /// <summary>
        /// The connected device is not a printer: it reports no print function.
        /// </summary>
        InvalidProduct,

        /// <summary>
        /// The printer's firmware is not one this driver supports.
        /// </summary>
        ProductIncompatibility
    }
}
