namespace Utils
{
    /// <summary>
    /// State for the application
    /// </summary>
    public enum ApplicationState
    {
        /// <summary>
        /// Default initial state.
        /// </summary>
        None,

        /// <summary>
        /// This is when bluetooth being initialized!.
        /// </summary>
        InitializeBluetooth,

        /// <summary>
        /// This is when bluetooth is connected!.
        /// </summary>
        DeviceConnected,

        /// <summary>
        /// This is when bluetooth is disconnected.
        /// </summary>
        DeviceDisconnected,

        /// <summary>
        /// This is pringting state!.
        /// </summary>
        RequestProcessing,

        /// <summary>
        /// This is application is shutting down!.
        /// </summary>
        ShutdownRequested,
    }
}
