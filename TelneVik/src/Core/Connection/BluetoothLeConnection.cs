using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using TelneVik.Utils;

namespace TelneVik.Core.Connection
{
    /// <summary>
    /// Windows BLE-specific implementation of IConnection using WinRT BLE APIs.
    /// Implements serial-port-like communication over GATT characteristics.
    /// </summary>
    public partial class BluetoothLeConnection : IBluetoothConnection
    {
        private BluetoothLEDevice _device;
        private GattDeviceService _service;
        private GattCharacteristic _txCharacteristic;  // Write characteristic
        private GattCharacteristic _rxCharacteristic;  // Notify characteristic
        private GattSession _session;
        private ConnectionState _currentState;

        /// <summary>
        /// Gets the current connection state.
        /// </summary>
        public ConnectionState CurrentState
        {
            get { return _currentState; }
            private set
            {
                // Events and logging fire only on a real change, so setting the same state twice
                // raises nothing.
                if (_currentState != value)
                {
                    _currentState = value;
                    this.StateChanged?.Invoke(value);
                    Logger.RalvaVo.Info($"[Connection] State changed to: {value}");
                }
            }
        }

        /// <summary>
        /// Event raised when connection state changes.
        /// </summary>
        public event Action<ConnectionState> StateChanged;

        /// <summary>
        /// Event raised when data is received.
        /// </summary>
        public event Action<byte[]> DataReceived;

        /// <summary>
        /// Event raised when an error occurs.
        /// </summary>
        public event Action<string> ErrorOccurred;

        /// <summary>
        /// Event raised when the device is unexpectedly disconnected.
        /// </summary>
        public event Action<Core.Data.BleDeviceDto> UnexpectedDisconnect;

        /// <summary>
        /// Initializes a new instance of the BluetoothLeConnection class.
        /// </summary>
        public BluetoothLeConnection()
        {
            // Leaves the state unchanged because the field already defaults to its zero value; no
            // StateChanged is raised unless Disconnected is not that zero value.
            CurrentState = ConnectionState.Disconnected;
        }

        /// <summary>
        /// Initializes the connection with pre-discovered characteristics.
        /// Used when the service is discovered via device pairing.
        /// </summary>
        /// <param name="device">The BLE device.</param>
        /// <param name="requestCharacteristic">The characteristic for sending data (Write).</param>
        /// <param name="responseCharacteristic">The characteristic for receiving data (Notify).</param>
        /// <returns>True if initialization succeeded; otherwise, false.</returns>
        public async Task<bool> InitializeFromCharacteristics(
            BluetoothLEDevice device,
            GattCharacteristic requestCharacteristic,
            GattCharacteristic responseCharacteristic)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (requestCharacteristic == null)
                throw new ArgumentNullException(nameof(requestCharacteristic));
            if (responseCharacteristic == null)
                throw new ArgumentNullException(nameof(responseCharacteristic));

            // The device must already be connected, because this path does no service discovery of
            // its own.
            if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                Logger.RalvaVo.Error("[Connection] Device is not connected");
                return false;
            }

            try
            {
                CurrentState = ConnectionState.Connecting;
                Logger.RalvaVo.Info($"[Connection] Initializing from characteristics for device: {device.Name}");

                _device = device;
                _txCharacteristic = requestCharacteristic;
                _rxCharacteristic = responseCharacteristic;
                // The service is taken from the response characteristic, so both characteristics
                // are assumed to belong to the same service.
                _service = _rxCharacteristic.Service;

                // Step 2: Subscribe to characteristic notifications
                if (!await SubscribeToNotificationsAsync())
                {
                    CurrentState = ConnectionState.Error;
                    ErrorOccurred?.Invoke("Failed to subscribe to characteristic notifications");
                    return false;
                }

                // This path never starts connection monitoring, so an unexpected power-off is not
                // reported through UnexpectedDisconnect after this kind of initialization.
                CurrentState = ConnectionState.Connected;
                Logger.RalvaVo.Debug("[Connection] Successfully initialized from characteristics");
                return true;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Connection] Initialization error: {ex.Message}");
                CurrentState = ConnectionState.Error;
                ErrorOccurred?.Invoke(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Connects to a BLE device using the GATT service UUID.
        /// </summary>
        /// <param name="device">The BLE device to connect to.</param>
        /// <param name="timeoutMs">Connection timeout in milliseconds.</param>
        /// <returns>True if connection succeeded; otherwise, false.</returns>
        public async Task<bool> ConnectAsync(BluetoothLEDevice device, int timeoutMs = 10000)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            try
            {
                CurrentState = ConnectionState.Connecting;
                Logger.RalvaVo.Debug($"[Connection] Attempting to connect to device: {device.Name}.");

                // Unsubscribe from previous device's ConnectionStatusChanged event
                DetachConnectionMonitoring();

                // A session, service and notification handler left by an earlier attempt are
                // released before discovery replaces them.
                if (_rxCharacteristic != null)
                {
                    _rxCharacteristic.ValueChanged -= OnRxCharacteristicValueChanged;
                }
                _session?.Dispose();
                _session = null;
                _service?.Dispose();
                _service = null;

                _device = device;

                // Step 1: Find the GATT service
                if (!await FindAndInitializeServiceAsync(timeoutMs))
                {
                    CurrentState = ConnectionState.Error;
                    ErrorOccurred?.Invoke("Failed to find or initialize GATT service");
                    return false;
                }

                // Step 2: Subscribe to characteristic notifications
                if (!await SubscribeToNotificationsAsync())
                {
                    CurrentState = ConnectionState.Error;
                    ErrorOccurred?.Invoke("Failed to subscribe to characteristic notifications");
                    return false;
                }

                // Add monitoring for unexpected disconnection (auto power-off, etc.)
                StartConnectionMonitoring();

                CurrentState = ConnectionState.Connected;
                Logger.RalvaVo.Debug("[Connection] Successfully connected and subscribed to notifications");
                return true;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Connection] Connection error: {ex.Message}");
                CurrentState = ConnectionState.Error;
                ErrorOccurred?.Invoke(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends binary data over the TX characteristic.
        /// Splits large data into MTU-sized chunks and sends them sequentially.
        /// </summary>
        /// <param name="data">The raw TelneVik protocol packet(s) to send.</param>
        /// <returns>True if all data written successfully; otherwise, false.</returns>
        public async Task<bool> SendDataAsync(byte[] data)
        {
            string hexString;
            // Payloads over 40 bytes log only their first and last two bytes so that large print
            // data does not flood the log; shorter packets are logged whole. A null data array
            // throws here, before the connection checks run.
            if (data.Length > 40)
            {
                string head = BitConverter.ToString(data, 0, 2).Replace("-", " ");
                string tail = BitConverter.ToString(data, data.Length - 2, 2).Replace("-", " ");
                hexString = $"{head} *** {tail}";
            }
            else
            {
                hexString = BitConverter.ToString(data).Replace("-", " ");
            }
            Logger.RalvaVo.Info($"[BluetoothLeConnection] Sending packet --> {data.Length} bytes: {hexString}");

            // Logging runs before this check, so a send attempted while disconnected still leaves
            // a "Sending packet" line in the log.
            if (CurrentState != ConnectionState.Connected)
            {
                ErrorOccurred?.Invoke("Device not connected");
                return false;
            }

            if (_txCharacteristic == null)
            {
                ErrorOccurred?.Invoke("TX characteristic not initialized");
                return false;
            }

            try
            {
                // Fallback chunk size used when no session or service exists, as on the
                // InitializeFromCharacteristics path, where _service comes from the characteristic
                // but no GattSession is ever created.
                int maxChunkSize = 236;
                if (_service != null && _service.Session != null)
                {
                    // Subtracting 11 rather than the usual 3-byte ATT write header leaves extra
                    // headroom under the negotiated PDU; for example a MaxPduSize of 247 gives
                    // 236-byte chunks, matching the fallback. A very small MaxPduSize would make
                    // this zero or negative, and the chunk loop would then never advance.
                    maxChunkSize = _service.Session.MaxPduSize - 11;  // ATT Payload = MaxPduSize - 11
                }

                Logger.RalvaVo.Info($"Sending {data.Length} bytes to device (MTU: {maxChunkSize})");

                // If data fits in single packet, send it whole
                if (data.Length <= maxChunkSize)
                {
                    return await SendSinglePacketAsync(data);
                }

                // If data exceeds MTU, split into chunks and send sequentially
                int offset = 0;
                int packetIndex = 0;

                while (offset < data.Length)
                {
                    // The final chunk takes whatever remains; for example 500 bytes at 236 per
                    // chunk goes out as 236, 236 and 28.
                    int chunkSize = Math.Min(maxChunkSize, data.Length - offset);
                    byte[] chunk = new byte[chunkSize];
                    Array.Copy(data, offset, chunk, 0, chunkSize);

                    Logger.RalvaVo.Info($"Sending packet {packetIndex + 1}, size: {chunkSize} bytes, offset: {offset}");

                    if (!await SendSinglePacketAsync(chunk))
                    {
                        Logger.RalvaVo.Error($"Write failed at packet {packetIndex + 1}");
                        return false;
                    }

                    offset += chunkSize;
                    packetIndex++;

                    // Inter-chunk delay to prevent dropped data on oversized payloads
                    if (offset < data.Length)
                    {
                        await Task.Delay(global::Utils.PrintSpeedSettings.GetPacketTransmissionDelayMs());
                    }
                }

                Logger.RalvaVo.Info($"All {packetIndex} packets sent successfully");
                return true;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"Write error : {ex.Message}");
                ErrorOccurred?.Invoke(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a single packet (within MTU limit).
        /// </summary>
        private async Task<bool> SendSinglePacketAsync(byte[] data)
        {
            try
            {
                var writer = new DataWriter();
                writer.WriteBytes(data);

                // WriteWithResponse makes each chunk wait for the device's acknowledgement before
                // the next one is sent, which keeps the chunks in order.
                var status = await _txCharacteristic.WriteValueAsync(
                    writer.DetachBuffer(),
                    GattWriteOption.WriteWithResponse);

                if (status != GattCommunicationStatus.Success)
                {
                    Logger.RalvaVo.Error($"Write failed with status: {status}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"Write exception: {ex.Message}");
                // Rethrowing lets SendDataAsync's catch raise ErrorOccurred, whereas a non-Success
                // status only returns false and raises no event.
                throw;
            }
        }
        
        /// <summary>
        /// Disconnects from the BLE device and cleans up resources.
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                CurrentState = ConnectionState.Disconnecting;

                // Unsubscribe from disconnection monitoring (explicit disconnect - not unexpected)
                DetachConnectionMonitoring();

                if (_rxCharacteristic != null)
                {
                    // The handler is removed before the descriptor write, so no notification is
                    // delivered during teardown even if that write fails.
                    _rxCharacteristic.ValueChanged -= OnRxCharacteristicValueChanged;
                    try
                    {
                        await _rxCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                            GattClientCharacteristicConfigurationDescriptorValue.None);
                    }
                    catch
                    {
                        Logger.RalvaVo.Warn("[Connection] Failed to unsubscribe from characteristic notifications");
                    }
                }

                // Disposing the session releases MaintainConnection, which allows Windows to drop
                // the link.
                if (_session != null)
                {
                    _session.Dispose();
                    _session = null;
                }

                if (_service != null)
                {
                    _service.Dispose();
                    _service = null;
                }

                _txCharacteristic = null;
                _rxCharacteristic = null;
                _device = null;

                CurrentState = ConnectionState.Disconnected;
                Logger.RalvaVo.Debug("[Connection] Disconnected from device");
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Connection] Disconnect error: {ex.Message}");
                ErrorOccurred?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Gets the underlying BluetoothLEDevice object.
        /// </summary>
        /// <returns>The connected device, or null if not connected.</returns>
        public BluetoothLEDevice GetConnectedDevice()
        {
            return _device;
        }

        /// <summary>
        /// Finds and initializes the GATT service and characteristics.
        /// Uses split service/characteristic discovery for better performance.
        /// </summary>
        private async Task<bool> FindAndInitializeServiceAsync(int timeoutMs)
        {
            try
            {
                Guid serviceUuid = Guid.Parse(Utils.BleConstants.SERVICE_UUID);
                Guid txCharUuid = Guid.Parse(Utils.BleConstants.TX_CHARACTERISTIC_UUID);
                Guid rxCharUuid = Guid.Parse(Utils.BleConstants.RX_CHARACTERISTIC_UUID);

                // Step 1: Discover only the target service (not all services)
                var servicesTask = _device.GetGattServicesForUuidAsync(serviceUuid).AsTask();
                // Each discovery step gets its own full timeout, so the worst case is about three
                // times timeoutMs. When the timeout wins, the discovery call is left running
                // rather than cancelled.
                var timeoutTask1 = Task.Delay(timeoutMs);

                if (await Task.WhenAny(servicesTask, timeoutTask1) != servicesTask)
                {
                    Logger.RalvaVo.Error("[Connection] Service discovery timeout");
                    return false;
                }

                // Result cannot block here, because WhenAny has already shown that the task
                // completed.
                var result = servicesTask.Result;
                if (result.Services.Count == 0)
                {
                    Logger.RalvaVo.Error("[Connection] Service not found");
                    return false;
                }

                // When several services share the UUID, the first one is used.
                _service = result.Services[0];
                Logger.RalvaVo.Debug("[Connection] Found GATT service");

                // Step 1.5: Create GattSession to improve performance
                try
                {
                    // A failed session is not fatal; discovery continues without it, and
                    // SendDataAsync then falls back to the fixed chunk size.
                    _session = await GattSession.FromDeviceIdAsync(_device.BluetoothDeviceId);
                    if (_session != null)
                    {
                        // MaintainConnection asks Windows to keep the link open between writes
                        // instead of letting it drop when idle.
                        _session.MaintainConnection = true;
                        Logger.RalvaVo.Debug($"[Connection] GattSession established - MaintainConnection: {_session.MaintainConnection}, MaxPduSize: {_session.MaxPduSize}");
                    }
                    else
                    {
                        Logger.RalvaVo.Warn("[Connection] Failed to create GattSession");
                    }
                }
                catch (Exception ex)
                {
                    Logger.RalvaVo.Error($"[Connection] GattSession creation failed: {ex.Message}");
                }

                // Step 2: Discover only the target characteristics (not all of them)
                var txCharTask = _service.GetCharacteristicsForUuidAsync(txCharUuid).AsTask();
                var timeoutTask2 = Task.Delay(timeoutMs);

                if (await Task.WhenAny(txCharTask, timeoutTask2) != txCharTask)
                {
                    Logger.RalvaVo.Error("[Connection] TX characteristic discovery timeout");
                    return false;
                }

                var txResult = txCharTask.Result;
                if (txResult.Characteristics.Count == 0)
                {
                    Logger.RalvaVo.Error("[Connection] TX characteristic not found");
                    return false;
                }

                _txCharacteristic = txResult.Characteristics[0];
                Logger.RalvaVo.Debug("[Connection] Found TX characteristic");

                // Step 3: Discover RX characteristic
                var rxCharTask = _service.GetCharacteristicsForUuidAsync(rxCharUuid).AsTask();
                var timeoutTask3 = Task.Delay(timeoutMs);

                if (await Task.WhenAny(rxCharTask, timeoutTask3) != rxCharTask)
                {
                    Logger.RalvaVo.Error("[Connection] RX characteristic discovery timeout");
                    return false;
                }

                var rxResult = rxCharTask.Result;
                if (rxResult.Characteristics.Count == 0)
                {
                    Logger.RalvaVo.Error("[Connection] RX characteristic not found");
                    return false;
                }

                _rxCharacteristic = rxResult.Characteristics[0];
                Logger.RalvaVo.Debug("[Connection] Found RX characteristic");

                return true;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Connection] Error initializing service: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Subscribes to characteristic notifications.
        /// </summary>
        private async Task<bool> SubscribeToNotificationsAsync()
        {
            try
            {
                var status = await _rxCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);

                if (status != GattCommunicationStatus.Success)
                {
                    Logger.RalvaVo.Error($"[Connection] Failed to enable notifications: {status}");
                    return false;
                }

                // The handler is attached only after notifications are enabled, so a rejected
                // subscription leaves no handler behind.
                _rxCharacteristic.ValueChanged += OnRxCharacteristicValueChanged;
                Logger.RalvaVo.Debug("[Connection] Successfully subscribed to characteristic notifications");
                return true;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Connection] Subscription error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Monitors device ConnectionStatusChanged event to detect unexpected disconnections.
        /// </summary>
        private void OnDeviceConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            try
            {
                // Verify we're monitoring the correct device
                if (_device == null || sender.DeviceId != _device.DeviceId)
                {
                    return;
                }

                BluetoothConnectionStatus newStatus = sender.ConnectionStatus;
                Logger.RalvaVo.Info($"[Connection] Device connection status changed: {newStatus}");

                // Unexpected disconnect detected
                if (newStatus != BluetoothConnectionStatus.Connected)
                {
                    // Only a drop from Connected counts as unexpected; drops seen while connecting
                    // or disconnecting are not reported.
                    if (CurrentState == ConnectionState.Connected)
                    {
                        Logger.RalvaVo.Error($"[Connection] Unexpected disconnection detected: {sender.Name}");
                        // The state is set before the event is raised, so subscribers already see
                        // Disconnected when they handle it.
                        CurrentState = ConnectionState.Disconnected;

                        // Create device DTO for disconnection event
                        var deviceInfo = sender.DeviceInformation;
                        var deviceDto = Core.Data.BleDeviceDto.FromBluetoothLEDevice(sender, deviceInfo);

                        // Notify that the device was unexpectedly disconnected
                        UnexpectedDisconnect?.Invoke(deviceDto);
                    }
                }
                else if (CurrentState == ConnectionState.Disconnected)
                {
                    // Device reports connected while in disconnected state: clean up resources
                    DisconnectAsync().Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Connection] Error in ConnectionStatusChanged handler: {ex.Message}");
            }
        }

        /// <summary>
        /// Notification callback for RX characteristic.
        /// </summary>
        private void OnRxCharacteristicValueChanged(
            GattCharacteristic characteristic,
            GattValueChangedEventArgs args)
        {
            try
            {
                // Convert IBuffer to byte array using DataReader
                byte[] data = new byte[args.CharacteristicValue.Length];
                var reader = DataReader.FromBuffer(args.CharacteristicValue);
                reader.ReadBytes(data);
                this.DataReceived?.Invoke(data);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by DataReceived subscribers also land here and are reported as
                // errors instead of escaping into the WinRT callback.
                ErrorOccurred?.Invoke(ex.Message);
            }
        }
    }
}
