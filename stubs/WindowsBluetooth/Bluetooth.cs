// Stand-in for the Windows Runtime Bluetooth LE device type (Windows.Devices.Bluetooth): each
// device object is a view of a simulated printer of the simulated host.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BluetoothStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// Identifies a Bluetooth device for a GATT session.
    /// </summary>
    public sealed class BluetoothDeviceId
    {
        internal BluetoothDeviceId(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>
    /// A Bluetooth LE device.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedPrinter _printer;
        private TypedEventHandler<BluetoothLEDevice, object> _connectionStatusChanged;

        private BluetoothLEDevice(SimulatedPrinter printer)
        {
            _printer = printer;
        }

        public string DeviceId => _printer.Id;

        public string Name => _printer.Name;

        public BluetoothConnectionStatus ConnectionStatus => _printer.ConnectionStatus;

        public BluetoothDeviceId BluetoothDeviceId => new BluetoothDeviceId(_printer.Id);

        public DeviceInformation DeviceInformation => new DeviceInformation(_printer);

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged
        {
            add
            {
                if (_connectionStatusChanged == null)
                {
                    _printer.ConnectionStatusChanged += OnPrinterConnectionStatusChanged;
                }
                _connectionStatusChanged += value;
            }
            remove
            {
                _connectionStatusChanged -= value;
                if (_connectionStatusChanged == null)
                {
                    _printer.ConnectionStatusChanged -= OnPrinterConnectionStatusChanged;
                }
            }
        }

        /// <summary>
        /// Null when no powered-on device has the id or the radio is off.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            SimulatedPrinter printer = SimulatedHost.FindReachable(deviceId);
            return AsyncOperation<BluetoothLEDevice>.FromResult(printer == null ? null : new BluetoothLEDevice(printer));
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return DeviceInformation.PairedSelectorPrefix + pairingState;
        }

        /// <summary>
        /// Opens the GATT link to the device and returns its services with the given UUID.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            return new AsyncOperation<GattDeviceServicesResult>(Task.Run(() =>
            {
                var services = new List<GattDeviceService>();
                if (_printer.OpenGatt() && serviceUuid == SimulatedPrinter.ServiceUuid)
                {
                    services.Add(new GattDeviceService(_printer));
                }
                return new GattDeviceServicesResult(services);
            }));
        }

        public void Dispose()
        {
            _printer.ConnectionStatusChanged -= OnPrinterConnectionStatusChanged;
            _connectionStatusChanged = null;
        }

        private void OnPrinterConnectionStatusChanged()
        {
            _connectionStatusChanged?.Invoke(this, null);
        }
    }
}
