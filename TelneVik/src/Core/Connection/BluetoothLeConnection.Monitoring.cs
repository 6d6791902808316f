using Windows.Devices.Bluetooth;

namespace TelneVik.Core.Connection
{
    /// <summary>
    /// Connection monitoring: the device's ConnectionStatusChanged reaches
    /// OnDeviceConnectionStatusChanged, which reports an unexpected power-off as UnexpectedDisconnect.
    /// </summary>
    public partial class BluetoothLeConnection
    {
        /// <summary>
        /// The device whose ConnectionStatusChanged is attached, so it can be detached after _device changes.
        /// </summary>
        private BluetoothLEDevice _monitoredDevice;

        /// <summary>
        /// Attaches OnDeviceConnectionStatusChanged to the current device.
        /// </summary>
        private void StartConnectionMonitoring()
        {
            DetachConnectionMonitoring();
            if (_device == null)
            {
                return;
            }

            _monitoredDevice = _device;
            _monitoredDevice.ConnectionStatusChanged += OnDeviceConnectionStatusChanged;
            Logger.RalvaVo.Debug("[Connection] Connection monitoring started");
        }

        /// <summary>
        /// Detaches OnDeviceConnectionStatusChanged from the monitored device, if any.
        /// </summary>
        private void DetachConnectionMonitoring()
        {
            if (_monitoredDevice == null)
            {
                return;
            }

            _monitoredDevice.ConnectionStatusChanged -= OnDeviceConnectionStatusChanged;
            _monitoredDevice = null;
            Logger.RalvaVo.Debug("[Connection] Connection monitoring detached");
        }
    }
}
