namespace Utils
{
    /// <summary>
    /// DeviceConnectionStatus constant.
    /// </summary>
    public enum DeviceConnectionStatus
    {
        // Not connected
        NotConnected = 3001,

        // Abnormal connect
        AbnormalConnection = 3002,

        // Normally connected
        NormalConnect = 3003,
    }
}
