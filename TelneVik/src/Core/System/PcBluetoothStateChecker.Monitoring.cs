namespace TelneVik.Core.System
{
    public sealed partial class PcBluetoothStateChecker
    {
        /// <summary>
        /// Detaches OnBluetoothRadioStateChanged from the radio and forgets the radio.
        /// </summary>
        public void StopMonitoring()
        {
            if (_bluetoothRadio == null)
            {
                return;
            }

            _bluetoothRadio.StateChanged -= OnBluetoothRadioStateChanged;
            _bluetoothRadio = null;
        }
    }
}
