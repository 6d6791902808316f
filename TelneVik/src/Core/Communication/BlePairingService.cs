/*
 * Pairs with and connects to a Windows Bluetooth LE device through the WinRT enumeration and
 * Bluetooth APIs, retrying each step a fixed number of times. Callers resolve a DeviceInformation,
 * call EnsurePairedAsync, and then call CreateConnectedDeviceAsync to get a connected
 * BluetoothLEDevice. Pairing is made anew on both paths: an existing pairing is removed first. On
 * the not-yet-paired path, other paired devices whose names start with the prefix are also
 * unpaired.
 */
using TelneVik.Core.Data;
using Logger;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace TelneVik.Core.Communication
{
    public static class BlePairingService
    {
        private const string DEVICE_NAME_PREFIX = "TELTETRO";
        private const int PAIR_RETRY_COUNT = 5;
        private const int PAIR_RETRY_DELAY_MS = 500;
        private const int CONNECT_RETRY_COUNT = 5;
        private const int BLE_CONNECT_DELAY_MS = 6000; // 6 seconds delay

        public static async Task<DeviceInformation> GetDeviceInformationAsync(BleDeviceDto device)
        {
            // Uses the DeviceInformation the DTO already holds. Otherwise it looks one up by id,
            // or returns null when there is no id.
            if (device.DeviceInformation != null)
                return device.DeviceInformation;

            if (string.IsNullOrEmpty(device.DeviceId))
                return null;

            return await DeviceInformation.CreateFromIdAsync(device.DeviceId);
        }

        public static async Task<bool> EnsurePairedAsync(DeviceInformation deviceInfo)
        {
            if (deviceInfo == null)
                return false;

            if (!deviceInfo.Pairing.IsPaired)
            {
                await UnpairExistingTeltetroDevicesAsync(deviceInfo.Id);
                return await PairWithRetriesAsync(deviceInfo);
            }

            // An already paired device is unpaired and then paired again. An unexpected unpair
            // status is only logged, and pairing goes ahead anyway.
            DeviceUnpairingResult unpairResult = await deviceInfo.Pairing.UnpairAsync();
            if (unpairResult.Status != DeviceUnpairingResultStatus.Unpaired && unpairResult.Status != DeviceUnpairingResultStatus.AlreadyUnpaired)
            {
                RalvaVo.Debug($"[TelneVikManager] Unpair status: {unpairResult.Status}", nameof(EnsurePairedAsync));
            }

            return await PairWithRetriesAsync(deviceInfo);
        }

        private static async Task<bool> PairWithRetriesAsync(DeviceInformation deviceInfo)
        {
            DeviceInformationCustomPairing customPairing = deviceInfo.Pairing.Custom;
            if (customPairing != null)
            {
                // The handler accepts the ConfirmOnly request that the custom PairAsync raises,
                // and the finally block detaches it.
                customPairing.PairingRequested += PairingRequestedHandler;
            }

            try
            {
                // Up to five attempts, with 500 ms after each failure including the last, so a
                // full failure adds 2.5 s of delay.
                for (int i = 0; i < PAIR_RETRY_COUNT; i++)
                {
                    // Custom pairing raises PairingRequested, which the handler accepts.
                    DevicePairingResult result = customPairing != null
                        ? await customPairing.PairAsync(DevicePairingKinds.ConfirmOnly)
                        : await deviceInfo.Pairing.PairAsync();

                    if (result.Status == DevicePairingResultStatus.Paired || result.Status == DevicePairingResultStatus.AlreadyPaired)
                    {
                        return true;
                    }

                    await Task.Delay(PAIR_RETRY_DELAY_MS);
                }

                return false;
            }
            finally
            {
                // Detached once, whichever way the attempts end.
                if (customPairing != null)
                {
                    customPairing.PairingRequested -= PairingRequestedHandler;
                }
            }
        }

        public static async Task<BluetoothLEDevice> CreateConnectedDeviceAsync(DeviceInformation deviceInfo)
        {
            for (int i = 0; i < CONNECT_RETRY_COUNT; i++)
            {
                BluetoothLEDevice bluetoothLeDevice = await BluetoothLEDevice.FromIdAsync(deviceInfo.Id);
                // Connection status is checked only after a fixed 6 s wait, so five failed
                // attempts take at least 5 × (6000 + 500) ms = 32.5 s.
                await Task.Delay(BLE_CONNECT_DELAY_MS);

                if (bluetoothLeDevice?.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    return bluetoothLeDevice;

                await Task.Delay(PAIR_RETRY_DELAY_MS);
                // A device that did not connect is disposed before the next attempt. After all
                // attempts fail, the result is null.
                bluetoothLeDevice?.Dispose();
            }

            return null;
        }

        public static async Task UnpairExistingTeltetroDevicesAsync(string currentDeviceId)
        {
            DeviceInformationCollection paired = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
            foreach (DeviceInformation deviceInfo in paired)
            {
                if (deviceInfo.Id == currentDeviceId)
                    continue;
                // Only devices other than the current one whose names begin with the prefix are
                // unpaired. Unpair results are ignored.
                if (string.IsNullOrEmpty(deviceInfo.Name) || !deviceInfo.Name.StartsWith(DEVICE_NAME_PREFIX))
                    continue;
                await deviceInfo.Pairing.UnpairAsync();
            }
        }

        private static void PairingRequestedHandler(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            args.Accept();
        }
    }
}
