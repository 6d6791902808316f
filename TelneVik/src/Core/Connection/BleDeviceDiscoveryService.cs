using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using TelneVik.Core.Data;
using Logger;

namespace TelneVik.Core.Connection
{
    /// <summary>
    /// BLE device discovery service using the WinRT device watcher.
    /// Filters devices by name prefix, maintains active and discovered device collections.
    /// </summary>
    public class BleDeviceDiscoveryService
    {
        private DeviceWatcher? _deviceWatcher;
        private Dictionary<string, BleDeviceDto> _discoveredDevices;
        private Dictionary<string, BleDeviceDto> _activeDevices;
        private string? _deviceNameFilter;
        private readonly object _discoveryLock = new object();

        /// <summary>
        /// Event fired when a BLE device is discovered
        /// </summary>
        public event Action<BleDeviceDto>? DeviceFound;

        /// <summary>
        /// Event fired when a BLE device is removed/disconnected
        /// </summary>
        public event Action<BleDeviceDto>? DeviceRemoved;

        /// <summary>
        /// Event fired when discovery encounters an error
        /// </summary>
        public event Action<string>? DiscoveryError;

        /// <summary>
        /// Event fired when device enumeration is completed
        /// </summary>
        public event Action? DiscoveryCompleted;

        public bool IsDiscovering { get; private set; }

        public BleDeviceDiscoveryService()
        {
            _discoveredDevices = new Dictionary<string, BleDeviceDto>();
            _activeDevices = new Dictionary<string, BleDeviceDto>();
            IsDiscovering = false;
        }

        /// <summary>
        /// Starts device discovery with optional device name filtering.
        /// This uses a WinRT device watcher for association endpoints.
        /// </summary>
        /// <param name="deviceNameFilter">Device name prefix filter (e.g., "TELTETRO-"). Empty = no filtering.</param>
        public void StartDiscovery(string deviceNameFilter = "")
        {
            try
            {
                // A second start while running is a no-op and keeps the old filter; the check is
                // outside the lock, so two concurrent starts can both pass it.
                if (IsDiscovering)
                {
                    Logger.RalvaVo.Debug("[Discovery] Already discovering, ignoring start request");
                    return;
                }

                // An empty or null filter accepts every named device.
                _deviceNameFilter = deviceNameFilter;

                lock (_discoveryLock)
                {
                    EnsureDeviceCollections();
                    // Both maps are emptied on every start, so results from a previous scan are
                    // never mixed in; their device objects are released.
                    DisposeDevices();
                    _discoveredDevices.Clear();
                    _activeDevices.Clear();
                }

                Logger.RalvaVo.Info($"[Discovery] Starting device discovery with filter: '{deviceNameFilter}'");

                // Use a WinRT device watcher restricted to the Bluetooth LE protocol
                string deviceSelector = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";

                // These property keys must match the ones read in ApplyDeviceProperties;
                // properties that are not requested are never delivered.
                string[] requestedProperties = new[]
                {
                    "System.Devices.Aep.DeviceAddress",
                    "System.Devices.Aep.IsConnected",
                    "System.Devices.Aep.SignalStrength",
                    "System.Devices.Aep.Bluetooth.Le.IsConnectable"
                };

                // AssociationEndpoint with the LE protocol selector yields advertising devices,
                // including unpaired ones, not only paired devices.
                _deviceWatcher = DeviceInformation.CreateWatcher(
                    deviceSelector,
                    requestedProperties,
                    DeviceInformationKind.AssociationEndpoint);

                // Subscribe to events
                _deviceWatcher.Added += OnDeviceAdded;
                _deviceWatcher.Updated += OnDeviceUpdated;
                _deviceWatcher.Removed += OnDeviceRemoved;
                _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;
                _deviceWatcher.Stopped += OnWatcherStopped;

                // IsDiscovering is set after Start, so an Added that fires immediately can reach
                // ConvertAndStoreDeviceAsync while it is still false; that check runs only after
                // the awaited call, by which time the flag is normally set.
                _deviceWatcher.Start();
                IsDiscovering = true;

                Logger.RalvaVo.Debug("[Discovery] Device watcher started");
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error starting discovery: {ex.Message}");
                DiscoveryError?.Invoke(ex.Message);
                // A failed start leaves IsDiscovering false, so the caller may retry.
                IsDiscovering = false;
            }
        }

        /// <summary>
        /// Stops the current device watcher. IsDiscovering is cleared when the watcher reports
        /// Stopped, and devices still being converted are dropped.
        /// </summary>
        public void StopDiscovery()
        {
            try
            {
                if (_deviceWatcher == null || !IsDiscovering)
                {
                    return;
                }

                Logger.RalvaVo.Info("[Discovery] Stopping device discovery");
                _deviceWatcher.Stop();
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error stopping discovery: {ex.Message}");
                DiscoveryError?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Gets a device by name (case-sensitive)
        /// </summary>
        public BleDeviceDto? GetDeviceByName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return null;
            }

            // A linear scan that returns the first match; devices sharing a name make the result
            // arbitrary.
            lock (_discoveryLock)
            {
                return _discoveredDevices.Values.FirstOrDefault(d => d.Name == deviceName);
            }
        }

        /// <summary>
        /// Gets a device by Windows device ID
        /// </summary>
        public BleDeviceDto? GetDeviceById(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return null;
            }

            lock (_discoveryLock)
            {
                _discoveredDevices.TryGetValue(deviceId, out BleDeviceDto? device);
                return device;
            }
        }

        /// <summary>
        /// Gets all discovered devices
        /// </summary>
        public List<BleDeviceDto> GetAllDiscoveredDevices()
        {
            // A snapshot copy taken under the lock, so callers can iterate while the watcher
            // changes the maps.
            lock (_discoveryLock)
            {
                return new List<BleDeviceDto>(_discoveredDevices.Values);
            }
        }

        /// <summary>
        /// Gets active (connectable) devices
        /// </summary>
        public List<BleDeviceDto> GetActiveDevices()
        {
            lock (_discoveryLock)
            {
                return new List<BleDeviceDto>(_activeDevices.Values);
            }
        }

        /// <summary>
        /// Clears all stored devices
        /// </summary>
        public void ClearDevices()
        {
            // The BluetoothLEDevice instances held by the DTOs are released with them.
            lock (_discoveryLock)
            {
                DisposeDevices();
                _discoveredDevices.Clear();
                _activeDevices.Clear();
            }
            Logger.RalvaVo.Debug("[Discovery] All devices cleared");
        }

        /// <summary>
        /// Gets the count of discovered devices
        /// </summary>
        public int DiscoveredDeviceCount => _discoveredDevices?.Count ?? 0;

        /// <summary>
        /// Gets the count of active devices
        /// </summary>
        public int ActiveDeviceCount => _activeDevices?.Count ?? 0;

        // Private event handlers

        private void OnDeviceAdded(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            try
            {
                // Callbacks from a previous watcher may still arrive after a restart; only the
                // current watcher's events are processed.
                if (!ReferenceEquals(sender, _deviceWatcher))
                {
                    return;
                }

                // Filter by device name if specified
                if (!string.IsNullOrEmpty(_deviceNameFilter))
                {
                    // StartsWith here uses the current culture and is case-sensitive, so "TELTETRO-"
                    // will not match "teltetro-".
                    if (string.IsNullOrEmpty(deviceInfo.Name) || !deviceInfo.Name.StartsWith(_deviceNameFilter))
                    {
                        return; // Skip devices that don't match filter - don't even convert them
                    }
                }

                // Skip devices with no name
                if (string.IsNullOrEmpty(deviceInfo.Name))
                {
                    return;
                }

                // The ID check skips a second FromIdAsync for a device that is already stored. A
                // conversion still in flight is not yet in the dictionary, so a duplicate Added
                // can start a second conversion.
                lock (_discoveryLock)
                {
                    if (_discoveredDevices.ContainsKey(deviceInfo.Id))
                    {
                        return; // Already known — skip redundant conversion
                    }
                }

                Logger.RalvaVo.Debug($"[Discovery] Device added: {deviceInfo.Name} ({deviceInfo.Id})");

                // Convert asynchronously so the device watcher's callback returns quickly.
                ConvertAndStoreDeviceAsync(deviceInfo);
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error in OnDeviceAdded: {ex.Message}");
                DiscoveryError?.Invoke(ex.Message);
            }
        }

        private void OnDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            try
            {
                if (!ReferenceEquals(sender, _deviceWatcher))
                {
                    return;
                }

                BleDeviceDto? device;
                bool known;
                lock (_discoveryLock)
                {
                    known = _discoveredDevices.TryGetValue(deviceInfoUpdate.Id, out device);
                }
                if (!known)
                {
                    // Device wasn't known yet — try to resolve it as a new device
                    // instead of silently dropping the update.
                    Logger.RalvaVo.Debug($"[Discovery] Update for unknown device: {deviceInfoUpdate.Id}");
                    // Updates can arrive for IDs whose Added was filtered out or whose conversion
                    // is still pending; this resolves them instead of dropping the update.
                    TryDiscoverUpdatedDeviceAsync(deviceInfoUpdate.Id);
                    return;
                }

                Logger.RalvaVo.Debug($"[Discovery] Device updated: {device.Name}");
                UpdateDeviceProperties(device, deviceInfoUpdate);

                // Update active devices list; the map is written under the lock, as in
                // ConvertAndStoreDeviceAsync.
                if (device.SignalStrength < 0 && device.IsConnectable)
                {
                    bool becameActive;
                    lock (_discoveryLock)
                    {
                        becameActive = _activeDevices.TryAdd(deviceInfoUpdate.Id, device);
                    }
                    if (becameActive)
                    {
                        Logger.RalvaVo.Debug($"[Discovery] Device became active: {device.Name} (RSSI: {device.SignalStrength})");
                        // DeviceFound means "became active", not "was added", so the UI may see it
                        // first from an update rather than from Added.
                        DeviceFound?.Invoke(device);  // Notify UI that this device just became active
                    }
                    else
                    {
                        Logger.RalvaVo.Debug($"[Discovery] Active device updated: {device.Name} (RSSI: {device.SignalStrength})");
                    }
                }
                else
                {
                    // A device that is no longer connectable or has lost its signal is not active.
                    lock (_discoveryLock)
                    {
                        _activeDevices.Remove(deviceInfoUpdate.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error in OnDeviceUpdated: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves a device that appeared as an update without a prior Added event.
        /// Looks up the device information from the ID, applies the same name filter, and stores it.
        /// Runs asynchronously since CreateFromIdAsync involves Windows device stack I/O.
        /// </summary>
        private async void TryDiscoverUpdatedDeviceAsync(string deviceId)
        {
            try
            {
                // Re-checked after the async hop in the caller, because the device may have been
                // stored in the meantime.
                if (string.IsNullOrEmpty(deviceId) || _discoveredDevices.ContainsKey(deviceId))
                    return;

                DeviceInformation? deviceInfo = await DeviceInformation.CreateFromIdAsync(deviceId);
                if (deviceInfo == null || string.IsNullOrEmpty(deviceInfo.Name))
                    return;

                // The same prefix filter as OnDeviceAdded, so a device cannot bypass the filter by
                // arriving only through updates.
                if (!string.IsNullOrEmpty(_deviceNameFilter) && !deviceInfo.Name.StartsWith(_deviceNameFilter))
                    return;

                Logger.RalvaVo.Debug($"[Discovery] Resolving unknown update as device: {deviceInfo.Name} ({deviceId})");
                ConvertAndStoreDeviceAsync(deviceInfo);
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Debug($"[Discovery] Failed to resolve unknown update {deviceId}: {ex.Message}");
            }
        }

        private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            try
            {
                if (!ReferenceEquals(sender, _deviceWatcher))
                {
                    return;
                }

                BleDeviceDto? device = null;

                // Remove from both collections, under the lock that guards their writes, and save
                // the device for notification
                lock (_discoveryLock)
                {
                    if (_discoveredDevices.TryGetValue(deviceInfoUpdate.Id, out BleDeviceDto? foundDevice))
                    {
                        device = foundDevice;
                        _discoveredDevices.Remove(deviceInfoUpdate.Id);
                        Logger.RalvaVo.Debug($"[Discovery] Device removed from discovered: {foundDevice.Name}");
                    }

                    // A device is looked up in both maps independently. The active entry is normally
                    // the same object as the discovered one, so the discovered copy is preferred for
                    // the notification.
                    if (_activeDevices.TryGetValue(deviceInfoUpdate.Id, out BleDeviceDto? activeDev))
                    {
                        if (device == null)
                        {
                            device = activeDev;
                        }
                        _activeDevices.Remove(deviceInfoUpdate.Id);
                        Logger.RalvaVo.Debug($"[Discovery] Device removed from active: {activeDev.Name}");
                    }
                }

                if (device != null)
                {
                    Logger.RalvaVo.Debug($"[Discovery] Notifying UI - Device removed: {device.Name}");
                    // Subscribers are notified before disposal, so during the handler the DTO's
                    // BluetoothLEDevice is still usable, but it must not be kept afterwards.
                    DeviceRemoved?.Invoke(device);

                    // Dispose the BLE device to release COM resources
                    try
                    {
                        device.BluetoothLEDevice?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.RalvaVo.Error($"[Discovery] Error disposing device: {ex.Message}");
                    }
                }
                else
                {
                    Logger.RalvaVo.Debug($"[Discovery] Device not found in collections: {deviceInfoUpdate.Id}");
                }
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error in OnDeviceRemoved: {ex.Message}");
            }
        }

        /// <summary>
        /// No sender check here: a stale watcher's completion still raises DiscoveryCompleted.
        /// </summary>
        private void OnEnumerationCompleted(DeviceWatcher sender, object args)
        {
            try
            {
                Logger.RalvaVo.Debug(
                    $"[Discovery] Enumeration completed. " +
                    $"Discovered: {_discoveredDevices.Count}, Active: {_activeDevices.Count}");

                DiscoveryCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error in OnEnumerationCompleted: {ex.Message}");
            }
        }

        private void OnWatcherStopped(DeviceWatcher sender, object args)
        {
            try
            {
                Logger.RalvaVo.Debug("[Discovery] Device watcher stopped");
                // The only place IsDiscovering is cleared after a successful start, so a new
                // StartDiscovery is ignored until the watcher reports Stopped.
                IsDiscovering = false;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error in OnWatcherStopped: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts device info to DTO and stores it. Async because
        /// BluetoothLEDevice.FromIdAsync can take a while for specific devices,
        /// and the device watcher's callback should not wait for it.
        /// </summary>
        private async void ConvertAndStoreDeviceAsync(DeviceInformation deviceInfo)
        {
            try
            {
                if (deviceInfo == null || string.IsNullOrEmpty(deviceInfo.Id))
                    return;

                string deviceId = deviceInfo.Id;
                string? deviceName = deviceInfo.Name;
                IReadOnlyDictionary<string, object>? properties = deviceInfo.Properties;

                // Both this conversion and the unknown-update path are fire-and-forget async void;
                // exceptions must stay inside the try/catch, or they are rethrown on the
                // synchronization context.
                BluetoothLEDevice? bleDevice = await BluetoothLEDevice.FromIdAsync(deviceId);
                if (bleDevice == null)
                {
                    Logger.RalvaVo.Debug($"[Discovery] FromIdAsync returned null for {deviceName}");
                    return;
                }

                // Check if discovery was stopped while we were converting
                if (!IsDiscovering)
                {
                    bleDevice.Dispose();
                    return;
                }

                BleDeviceDto? dto = BleDeviceDto.FromBluetoothLEDevice(bleDevice, deviceInfo);
                if (dto == null)
                {
                    Logger.RalvaVo.Debug($"[Discovery] DTO creation failed for {deviceName}");
                    bleDevice.Dispose();
                    return;
                }

                ApplyDeviceProperties(dto, properties);

                bool deviceIsActive = false;
                // Collection writes happen under the lock because this continuation can run on a
                // different thread from the watcher callbacks.
                lock (_discoveryLock)
                {
                    EnsureDeviceCollections();
                    // Indexer assignment, not Add, so a second conversion for the same ID (from
                    // both Added and an unknown Updated) replaces the entry instead of throwing; the
                    // entry it replaces releases its device, and an active entry takes the new one.
                    if (_discoveredDevices.TryGetValue(deviceId, out BleDeviceDto? previous))
                    {
                        previous.BluetoothLEDevice?.Dispose();
                        if (_activeDevices.ContainsKey(deviceId))
                        {
                            _activeDevices[deviceId] = dto;
                        }
                    }
                    _discoveredDevices[deviceId] = dto;
                    Logger.RalvaVo.Debug(
                        $"[Discovery] BLE device converted: {dto.Name} " +
                        $"(RSSI: {dto.SignalStrength}, Connectable: {dto.IsConnectable})");

                    // A device counts as active only with a negative RSSI and IsConnectable true;
                    // an RSSI of zero or above is treated as not yet measured. The ContainsKey
                    // check keeps DeviceFound from firing twice for the same ID when a later
                    // update has already marked it active.
                    if (dto.SignalStrength < 0 && dto.IsConnectable && !_activeDevices.ContainsKey(deviceId))
                    {
                        _activeDevices[deviceId] = dto;
                        deviceIsActive = true;
                    }
                }

                // DeviceFound is raised outside the lock so subscribers cannot deadlock or stall
                // other conversions.
                if (deviceIsActive)
                {
                    Logger.RalvaVo.Debug($"[Discovery] Device is active (RSSI: {dto.SignalStrength}): {dto.Name}");
                    DeviceFound?.Invoke(dto);
                }
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error converting device {deviceInfo?.Name ?? "<unknown>"}: {ex.Message}");
            }
        }

        // Helper methods

        private void UpdateDeviceProperties(BleDeviceDto device, DeviceInformationUpdate deviceInfoUpdate)
        {
            try
            {
                ApplyDeviceProperties(device, deviceInfoUpdate?.Properties);
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"[Discovery] Error updating device properties: {ex.Message}");
            }
        }

        private static void ApplyDeviceProperties(BleDeviceDto device, IReadOnlyDictionary<string, object>? properties)
        {
            // A null property bag, as when an update carries no properties, leaves the DTO
            // untouched.
            if (device == null || properties == null) return;

            // RSSI is parsed from its string form to accept whatever numeric type the property
            // holds. A value outside the short range wraps silently in the cast, e.g. 40000
            // becomes -25536.
            if (properties.TryGetValue("System.Devices.Aep.SignalStrength", out object? rssiObj) && rssiObj != null)
            {
                if (int.TryParse(rssiObj.ToString(), out int rssiValue))
                {
                    device.SignalStrength = (short)rssiValue;
                }
            }

            // Only boxed bools are applied; a missing or non-bool value leaves the previous flag
            // unchanged.
            if (properties.TryGetValue("System.Devices.Aep.IsConnected", out object? connectedObj) && connectedObj is bool isConnected)
            {
                device.IsConnected = isConnected;
            }

            if (properties.TryGetValue("System.Devices.Aep.Bluetooth.Le.IsConnectable", out object? connectableObj) && connectableObj is bool isConnectable)
            {
                device.IsConnectable = isConnectable;
            }
        }

        /// <summary>
        /// Releases the device objects of the stored devices; called under the lock before the
        /// maps are cleared.
        /// </summary>
        private void DisposeDevices()
        {
            foreach (BleDeviceDto device in _discoveredDevices.Values)
            {
                device.BluetoothLEDevice?.Dispose();
            }
        }

        /// <summary>
        /// Both maps are recreated if null, so code under the lock can assume they exist.
        /// </summary>
        private void EnsureDeviceCollections()
        {
            if (_discoveredDevices == null)
            {
                _discoveredDevices = new Dictionary<string, BleDeviceDto>();
            }

            if (_activeDevices == null)
            {
                _activeDevices = new Dictionary<string, BleDeviceDto>();
            }
        }
    }
}
