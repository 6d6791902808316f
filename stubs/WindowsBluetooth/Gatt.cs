// Stand-in for the Windows Runtime GATT types (Windows.Devices.Bluetooth.GenericAttributeProfile):
// the printer's service, its write (TX) and notify (RX) characteristics and the GATT session.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BluetoothStandIn;
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    /// <summary>
    /// The GATT link to a device; disposing it lets the link drop.
    /// </summary>
    public sealed class GattSession : IDisposable
    {
        private readonly SimulatedPrinter _printer;

        internal GattSession(SimulatedPrinter printer)
        {
            _printer = printer;
        }

        /// <summary>
        /// MaintainConnection is stored but has no effect in this stub, unlike Windows, where
        /// setting it asks the system to keep the link up.
        /// </summary>
        public bool MaintainConnection { get; set; }

        public ushort MaxPduSize => _printer.MaxPduSize;

        public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
        {
            SimulatedPrinter printer = SimulatedHost.FindReachable(deviceId.Id);
            GattSession session = printer == null ? null : printer.Session = new GattSession(printer);
            return AsyncOperation<GattSession>.FromResult(session);
        }

        public void Dispose()
        {
            _printer.CloseGatt();
        }
    }

    /// <summary>
    /// The printer's GATT service.
    /// </summary>
    public sealed class GattDeviceService : IDisposable
    {
        private readonly SimulatedPrinter _printer;

        internal GattDeviceService(SimulatedPrinter printer)
        {
            _printer = printer;
        }

        public GattSession Session => _printer.Session;

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            var characteristics = new List<GattCharacteristic>();
            if (characteristicUuid == SimulatedPrinter.TxCharacteristicUuid || characteristicUuid == SimulatedPrinter.RxCharacteristicUuid)
            {
                characteristics.Add(new GattCharacteristic(_printer, this, characteristicUuid));
            }
            return AsyncOperation<GattCharacteristicsResult>.FromResult(new GattCharacteristicsResult(characteristics));
        }

        public void Dispose()
        {
            _printer.CloseGatt();
        }
    }

    /// <summary>
    /// A characteristic of the printer's service: requests are written to TX, answers are notified on RX.
    /// </summary>
    public sealed class GattCharacteristic
    {
        private readonly SimulatedPrinter _printer;
        private readonly Guid _uuid;
        private bool _notifying;

        internal GattCharacteristic(SimulatedPrinter printer, GattDeviceService service, Guid uuid)
        {
            _printer = printer;
            _uuid = uuid;
            Service = service;
        }

        public GattDeviceService Service { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// The write option is ignored in this stub, unlike Windows, which writes with or without a
        /// response as asked.
        /// </summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (_uuid != SimulatedPrinter.TxCharacteristicUuid || !_printer.IsGattOpen)
            {
                return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Unreachable);
            }
            return new AsyncOperation<GattCommunicationStatus>(Task.Run(() =>
            {
                _printer.Receive(((ByteBuffer)value).Data);
                return GattCommunicationStatus.Success;
            }));
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (_uuid != SimulatedPrinter.RxCharacteristicUuid || !_printer.IsGattOpen)
            {
                return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Unreachable);
            }

            // Indicate is handled exactly like Notify in this stub, unlike Windows, where
            // indications are acknowledged by the client.
            bool notify = clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None;
            if (notify && !_notifying)
            {
                _printer.Notified += OnPrinterNotified;
            }
            else if (!notify && _notifying)
            {
                _printer.Notified -= OnPrinterNotified;
            }
            _notifying = notify;
            return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Success);
        }

        private void OnPrinterNotified(byte[] value)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
        }
    }
}
