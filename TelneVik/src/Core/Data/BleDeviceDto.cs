/*
 * Holds a snapshot of one Bluetooth LE device's identity and connection state, together with the
 * platform objects it came from. FromBluetoothLEDevice fills it from a BluetoothLEDevice.
 * SignalStrength and IsConnectable keep their defaults of 0 and false unless a caller sets them.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace TelneVik.Core.Data
{
    /// <summary>
    /// Data transfer object for BLE device information
    /// </summary>
    public class BleDeviceDto
    {
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public bool IsConnected { get; set; }
        public short SignalStrength { get; set; }
        public bool IsConnectable { get; set; }
        public BluetoothLEDevice BluetoothLEDevice { get; set; }
        public DeviceInformation DeviceInformation { get; set; }

        public BleDeviceDto()
        {
        }

        /// <summary>
        /// Create from a Bluetooth LE device instance
        /// </summary>
        public static BleDeviceDto FromBluetoothLEDevice(BluetoothLEDevice device, DeviceInformation deviceInfo = null)
        {
            // A null device yields null rather than an empty object, so callers must check the
            // result.
            if (device == null)
                return null;

            // IsConnected reflects ConnectionStatus only at the moment of this call and is not
            // updated afterwards.
            return new BleDeviceDto
            {
                DeviceId = device.DeviceId,
                Name = device.Name ?? "Unknown Device",
                IsConnected = device.ConnectionStatus == BluetoothConnectionStatus.Connected,
                BluetoothLEDevice = device,
                DeviceInformation = deviceInfo
            };
        }

        public override string ToString()
        {
            return $"BleDeviceDto[Name: {Name}, Connected: {IsConnected}]";
        }
    }
}
