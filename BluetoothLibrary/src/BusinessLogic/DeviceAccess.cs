/*
 * Reconnects to a stored Bluetooth LE device and unpairs paired devices through the Windows device
 * enumeration APIs. ConnectPreviouslyConnectedDevice resolves the id held in StateManager, wraps
 * the device's DeviceInformation in a BluetoothDeviceDto and races ConnectAsync against a timeout
 * delay. The two bulk unpair methods list paired LE devices, filter them by name prefix and pass
 * each match in turn to DisconnectAndRemoveDeviceAsync. That method unpairs the device and, if it
 * is the one held in StateManager.bluetoothDeviceDto, clears its connected flag and has DataAccess
 * dispose the characteristic services. Each public method logs and swallows exceptions, so a
 * failure shows up as a null result or a quiet return.
 */
using BluetoothLibrary.DTO;
using BluetoothLibrary.Utils;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace BluetoothLibrary.BusinessLogic
{
    public partial class DeviceAccess
    {
        /// <summary>
        /// This method is to connect back to the device on activation of the app.
        /// </summary>
        public static async Task<BluetoothDeviceDto> ConnectPreviouslyConnectedDevice()
        {
            // Any exception from the lookup or the connect is logged and becomes a null result, so
            // callers check for null rather than catch.
            try
            {
                // first try to connect wrt deviceId.
                BluetoothLEDevice bluetoothLeDevice = await BluetoothLEDevice.FromIdAsync(StateManager.BluetoothDeviceId);
                // FromIdAsync gives null when the stored id no longer resolves to a device, which
                // is treated as a failed reconnect.
                if (bluetoothLeDevice == null)
                {
                    Logger.RalvaVo.Error("Invalid device id." +
                        "DeviceData returns Null From BLE", "ConnectPreviouslyConnectedDevice");
                    return null;
                }

                BluetoothDeviceDto device = new BluetoothDeviceDto(bluetoothLeDevice.DeviceInformation);

                //Connect with timeout
                Task<BluetoothDeviceDto> connectTask = ConnectAsync(device);
                // WhenAny completes with whichever task finishes first, and the Task.Delay of
                // CommonConstants.s_ConnectionTimeout acts as the deadline: if ConnectAsync takes
                // longer than that delay, the delay task wins.
                var completedTask = await Task.WhenAny(connectTask, Task.Delay(CommonConstants.s_ConnectionTimeout));

                // Reference comparison tells which task won; on timeout the connect task is left
                // running and its result is never read here.
                if (completedTask != connectTask)
                {
                    Logger.RalvaVo.Error("Connection timeout.", "ConnectPreviouslyConnectedDevice");
                    return null;
                }

                // Result does not block here because connectTask has already completed; if the
                // connect faulted, Result rethrows (wrapped in an AggregateException) and the
                // catch returns null.
                return connectTask.Result;

            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error(ex.Message, "ConnectPreviouslyConnectedDevice");
                return null;
            }

        }

        /// <summary>
        /// Handler for a custom pairing request that accepts every request as offered, with no PIN
        /// or confirmation step.
        /// </summary>
        private static void PairingRequestedHandler(
            DeviceInformationCustomPairing sender,
            DevicePairingRequestedEventArgs args)
        {
            args.Accept();
        }

        /// <summary>
        /// Callers that need the unpair to finish await the returned task; failures stay inside
        /// the catch below.
        /// </summary>
        public static async Task DisconnectAndRemoveDeviceAsync(DeviceInformation pairedDeviceInformation)
        {
            try
            {
                DeviceUnpairingResult unpairingResult = await pairedDeviceInformation.Pairing.UnpairAsync();
                // The null-conditional lets a null result be logged as an empty status instead of
                // throwing; any status other than Unpaired, such as AlreadyUnpaired or Failed, is
                // only logged and execution continues.
                if (unpairingResult?.Status != DeviceUnpairingResultStatus.Unpaired)
                {
                    Logger.RalvaVo.Debug(string.Format("Device status: {0}", unpairingResult?.Status), "DisconnectAndRemoveDeviceAsync");
                }

                // Only the unpaired device's own connection is marked disconnected.
                if (StateManager.bluetoothDeviceDto != null && StateManager.bluetoothDeviceDto.Id == pairedDeviceInformation.Id)
                {
                    // This runs whatever status the unpair returned, because the check depends
                    // only on the device id matching the stored connection.
                    StateManager.bluetoothDeviceDto.IsPrinterDriverConnected = false;
                    DataAccess.DisposeServicesOfCharacteristic();
                    Logger.RalvaVo.Debug(string.Format("Device removed"), "DisconnectAndRemoveDeviceAsync");
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including access denied, are logged at debug level and swallowed, so
                // awaiting callers never see a failure.
                Logger.RalvaVo.Debug("Recovered during access denied " +
                    ex.Message, "DisconnectAndRemoveDeviceAsync");
            }
        }

        /// <summary>
        /// Unpair all device where device name is TELTETRO-2
        /// </summary>
        public static async Task UnpairAllAbnormallyPairedDevicesAsync()
        {
            try
            {
                // A pairing-state selector of true limits the enumeration to LE devices the system
                // reports as paired.
                DeviceInformationCollection deviceList = await DeviceInformation.FindAllAsync(
                    BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));

                if (deviceList.Count == 0)
                {
                    Logger.RalvaVo.Debug("There are no abnormally paired devices.", "UnpairAllAbnormallyPairedDevicesAsync");
                    return;
                }

                foreach (var device in deviceList)
                {
                    // StartsWith(string) is a culture-sensitive, case-sensitive prefix test on the
                    // device name.
                    if (device.Name.StartsWith("TELTETRO-2"))
                    {
                        // Awaited, so the unpairs are done when this method returns.
                        await DisconnectAndRemoveDeviceAsync(device);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only from enumeration or the name checks, since
                // DisconnectAndRemoveDeviceAsync catches its own exceptions; any devices not yet
                // visited are skipped.
                Logger.RalvaVo.Error(ex.Message, "UnpairAllAbnormallyPairedDevicesAsync");
            }
        }

        /// <summary>
        /// Similar to UnpairAllAbnormallyPairedDevicesAsync except the condition
        /// </summary>
        public static async Task UnpairWindowsConnectedDevice()
        {
            try
            {
                DeviceInformationCollection deviceList = await DeviceInformation.FindAllAsync(
                    BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
                if (deviceList.Count == 0)
                {
                    Logger.RalvaVo.Debug("There are no abnormally paired devices.", "UnpairWindowsConnectedDevice");
                    return;
                }

                foreach (var device in deviceList)
                {
                    // The prefix comes from StateManager.DeviceFilterValue rather than a fixed
                    // string.
                    if (device.Name.StartsWith(StateManager.DeviceFilterValue))
                    {
                        // The device of the current connection is kept; when bluetoothDeviceDto is
                        // null, the comparison is against null, so every matching device is
                        // unpaired.
                        if (device.Id != StateManager.bluetoothDeviceDto?.DeviceInformation.Id)
                        {
                            // Awaited as above.
                            await DisconnectAndRemoveDeviceAsync(device);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error(ex.Message, "UnpairWindowsConnectedDevice");
            }
        }
    }
}
