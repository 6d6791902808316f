namespace Utils
{
    /// <summary>
    /// ProcessState constant.
    /// </summary>
    public enum ProcessState
    {
        /// <summary>
        /// Started.
        /// </summary>
        Started,

        /// <summary>
        /// BLE connected.
        /// </summary>
        BleConnected,

        /// <summary>
        /// BLE disconneted
        /// </summary>
        BleDisconneted,

        /// <summary>
        /// Printing
        /// </summary>
        Printing,

        /// <summary>
        /// Print done.
        /// </summary>
        PrintDone,

        /// <summary>
        /// Device specifc error occured
        /// </summary>
        DeviceSpecificErrorOccurred
    }
}
