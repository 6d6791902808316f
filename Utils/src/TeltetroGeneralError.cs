namespace Utils
{
    /// <summary>
    /// TeltetroGeneralError constant.
    /// </summary>
    public enum TeltetroGeneralError
    {
        /// <summary>
        /// General error: Function version read error
        /// </summary>
        FunctionVersionReadError = 2001,

        /// <summary>
        /// General error: Disconnection exception
        /// </summary>
        DisconnectionFail = 2002,
    }
}
