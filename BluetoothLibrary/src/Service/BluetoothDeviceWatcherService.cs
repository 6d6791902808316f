using System;
using System.Collections.ObjectModel;
using Windows.Devices.Enumeration;
using BluetoothLibrary.BusinessLogic;
using BluetoothLibrary.DTO;
using Logger;

namespace BluetoothLibrary.Service
{
    /// <summary>
    /// Tracks discovered BLE endpoints. discoveredDevices holds every name-matched device seen,
    /// while activeDevices holds those that have reported signal strength and were passed to the
    /// callback.
    /// </summary>
    public class BluetoothDeviceWatcherService
    {
        private DeviceWatcher deviceWatcher;
        private readonly Collection<BluetoothDeviceDto> discoveredDevices = new Collection<BluetoothDeviceDto>();
        private readonly Collection<BluetoothDeviceDto> activeDevices = new Collection<BluetoothDeviceDto>();
        private BluetoothDeviceDto connectedDevice = null;

        /// <summary>
        /// Event to handle callback of List of paired devices
        /// </summary>
        internal BluetoothManager.BluetoothSearchResponse searchBluetoothDevices = null;

        /// <summary>
        /// Device Name Filter
        /// </summary>
        public string DeviceFilterValue { get; set; }

        /// <summary>
        /// Public Method to call function to get list of paired bluetooth devices
        /// </summary>
        public void StartSearchBluetoothDevices(BluetoothManager.BluetoothSearchResponse searchBluetoothDevicesCallBack)
        {
            // Blocks the caller until the unpair step finishes, so a device Windows still holds is
            // released before discovery starts.
            System.Threading.Tasks.Task.Run(() => DeviceAccess.UnpairWindowsConnectedDevice()).Wait();

            searchBluetoothDevices = searchBluetoothDevicesCallBack;
            StartDeviceWatcher();
        }

        private void StartDeviceWatcher()
        {
            try
            {
                // Additional properties we would like about the device.
                // Property strings are documented here https://msdn.microsoft.com/en-us/library/windows/desktop/ff521659(v=vs.85).aspx
                string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.SignalStrength", "System.Devices.Aep.Bluetooth.Le.IsConnectable" };

                // A watcher from an earlier search is stopped and its handlers detached, so only
                // the new one scans.
                if (deviceWatcher != null)
                {
                    deviceWatcher.Added -= DeviceWatcher_Added;
                    deviceWatcher.Updated -= DeviceWatcher_Updated;
                    deviceWatcher.Removed -= DeviceWatcher_Removed;
                    if (deviceWatcher.Status == DeviceWatcherStatus.Started || deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                    {
                        deviceWatcher.Stop();
                    }
                }

                // BT_Code: Example showing paired and non-paired in a single query.
                string aqsAllBluetoothLEDevices = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";

                // Association-endpoint kind lists paired and unpaired LE devices together.
                deviceWatcher =
                        DeviceInformation.CreateWatcher(
                                aqsAllBluetoothLEDevices,
                                requestedProperties,
                                DeviceInformationKind.AssociationEndpoint);

                // Register event handlers before starting the watcher.
                deviceWatcher.Added += DeviceWatcher_Added;
                deviceWatcher.Updated += DeviceWatcher_Updated;
                deviceWatcher.Removed += DeviceWatcher_Removed;

                // Clear existing bluetooth devices list
                discoveredDevices.Clear();
                // Both lists are cleared before Start so events from the new watcher begin from
                // empty state.
                activeDevices.Clear();

                // Start over with an empty collection.
                deviceWatcher.Start();
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, nameof(StartDeviceWatcher));
            }
        }

        /// <summary>
        /// Only devices already reported as active produce a callback, flagged IsDeleted so the
        /// receiver can drop them.
        /// </summary>
        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            // The same lock as the other handlers, so the lists change one event at a time.
            lock (this)
            {
                try
                {
                    // Protect against race condition if the task runs after the app stopped the deviceWatcher.
                    if (sender != deviceWatcher)
                    {
                        return;
                    }

                    var bluetoothDeviceDisplay = FindBluetoothDeviceDisplay(deviceInfoUpdate.Id, activeDevices);

                    if (bluetoothDeviceDisplay != null)
                    {
                        // Remove it from the collection.
                        bluetoothDeviceDisplay.IsDeleted = true;
                        activeDevices.Remove(bluetoothDeviceDisplay);
                        searchBluetoothDevices(bluetoothDeviceDisplay);
                    }
                }
                catch (Exception ex)
                {
                    RalvaVo.Error(ex.Message, nameof(DeviceWatcher_Removed));
                }
            }
        }

        /// <summary>
        /// A device becomes active on its first update that carries signal strength, which is when
        /// the callback first fires for it.
        /// </summary>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            lock (this)
            {
                // Protect against race condition if the task runs after the app stopped the deviceWatcher.
                if (sender != deviceWatcher)
                {
                    return;
                }

                // Find the corresponding BluetoothLEDeviceDisplay with the same Id.
                BluetoothDeviceDto bluetoothDisplay = FindBluetoothDeviceDisplay(deviceInfoUpdate.Id, discoveredDevices);
                // Updates for devices filtered out in Added are ignored.
                if (bluetoothDisplay == null)
                {
                    return;
                }

                bluetoothDisplay.Update(deviceInfoUpdate);

                var activeDisplay = FindBluetoothDeviceDisplay(deviceInfoUpdate.Id, activeDevices);

                if (activeDisplay != null)
                {
                    bluetoothDisplay.Update(deviceInfoUpdate);
                }
                else
                {
                    // Add it to the Connectable device list.
                    // This will only work for devices that don't need to be paired
                    // and have notfied the OS they are advertising(such as Bluetooth 4.0
                    // non-classic Bluetooth devices.
                    if (deviceInfoUpdate.Properties.ContainsKey("System.Devices.Aep.SignalStrength"))
                    {
                        // When the update matches the stored connected device, that existing
                        // object is reported so its state is kept, rather than the freshly updated
                        // one.
                        if (this.connectedDevice != null)
                        {
                            if (this.connectedDevice.Id == bluetoothDisplay.Id)
                            {
                                connectedDevice.IsDeleted = false;
                                activeDevices.Add(connectedDevice);
                                searchBluetoothDevices(connectedDevice);
                            }
                            else
                            {
                                bluetoothDisplay.IsDeleted = false;
                                activeDevices.Add(bluetoothDisplay);
                                searchBluetoothDevices(bluetoothDisplay);
                            }
                        }
                        else
                        {
                            bluetoothDisplay.IsDeleted = false;
                            activeDevices.Add(bluetoothDisplay);
                            searchBluetoothDevices(bluetoothDisplay);
                        }
                    }
                }
            }
        }

        private BluetoothDeviceDto FindBluetoothDeviceDisplay(String id, Collection<BluetoothDeviceDto> devices)
        {
            foreach (BluetoothDeviceDto bluetoothDeviceDisplay in devices)
            {
                if (bluetoothDeviceDisplay.Id == id)
                {
                    return bluetoothDeviceDisplay;
                }
            }
            return null;
        }


        /// <summary>
        /// Records devices only: once per Id, only when the name is non-empty and starts with
        /// DeviceFilterValue. No callback fires here.
        /// </summary>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            lock (this)
            {
                // Protect against race condition if the task runs after the app stopped the deviceWatcher.
                if (sender != deviceWatcher)
                {
                    return;
                }

                if (FindBluetoothDeviceDisplay(deviceInfo.Id, discoveredDevices) == null)
                    if (deviceInfo.Name != string.Empty)
                        if (deviceInfo.Name.StartsWith(DeviceFilterValue))
                            discoveredDevices.Add(new BluetoothDeviceDto(deviceInfo));
            }
        }
    }
}
