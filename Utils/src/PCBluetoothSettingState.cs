namespace Utils
{
    /// <summary>
    /// PC Bluetooth settings App State.
    /// </summary>
    public enum PCBluetoothSettingState
    {
        /// <summary>
        /// Bluetooth settings enabled.
        /// </summary>
        BluetoothSettingsEnabled,

        /// <summary>
        /// Bluetooth settings disabled.
        /// </summary>
        BluetoothSettingsDisabled,

        /// <summary>
        /// The user is asked to check the PC's Bluetooth settings.
        /// </summary>
        OperationOngoing,
    }
}
