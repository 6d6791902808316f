using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Model;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.Utils;
using TelneVik.Core.Communication;
using TelneVik.Core.Data;
using TelneVik.Interfaces;
using TelneVik.Manager;
using TelneVik.Tasks;
using Unity;
using Utils;
using Windows.Devices.Bluetooth;

namespace PrintPreferenceApplication.Services
{
    /// <summary>
    /// The program's printer session over the TelneVik library's manager: discovery with the
    /// configured name filter, pairing and connecting with the checks that the printer is one the
    /// driver supports, and printing.
    /// </summary>
    public class TelneVikService : ITelneVikService
    {
        /// <summary>
        /// Created here and never replaced; IsConnected and every connect, read and print go
        /// through this one manager.
        /// </summary>
        private readonly ITelneVikManager _manager;
        private readonly IBLECommunicationService _bluetoothCommunicationService;

        /// <summary>
        /// The discovered devices by id, so a list entry can be turned back into the library's device.
        /// </summary>
        private readonly ConcurrentDictionary<string, BleDeviceDto> _discoveredDevices = new ConcurrentDictionary<string, BleDeviceDto>();

        public event Action<BleDeviceModel> DeviceFound;
        public event Action<BleDeviceModel> DeviceRemoved;
        public event Action<BleDeviceModel, AbnormalSystemError> ConnectionLost;
        public event Action<string> FirmwareVersionFetched;
        public event Action<bool> PrinterInfoRetrievalCompleted;
        public event Action<PrintResult> PrintProgressChanged;

        public TelneVikService()
        {
            _bluetoothCommunicationService = ContainerAccessor.GetContainer().Resolve<IBLECommunicationService>();
            _manager = new TelneVikManager();
            // The dictionary is filled before DeviceFound is raised, so a handler that calls
            // ConvertOldDtoToBleDeviceDto already finds the device. A repeated id overwrites the
            // earlier entry.
            _manager.DeviceDiscovered += device =>
            {
                _discoveredDevices[device.DeviceId] = device;
                DeviceFound?.Invoke(ToModel(device, false));
            };
            _manager.DeviceRemoved += device =>
            {
                // The entry is dropped before DeviceRemoved is raised, so a lookup made from that
                // handler falls back to a bare id-and-name dto.
                _discoveredDevices.TryRemove(device.DeviceId, out _);
                DeviceRemoved?.Invoke(ToModel(device, true));
            };
            _manager.ConnectionLost += OnConnectionLost;
            _manager.BluetoothStateOff += OnBluetoothStateOff;
            _manager.PrintProgressChanged += result => PrintProgressChanged?.Invoke(result);
            // Keeps PrinterInfo current during a print without raising
            // PrinterInfoRetrievalCompleted.
            _manager.PrinterInfoWhilePrintInProgress += info => PrinterInfo = info;
        }

        public DeviceInfo DeviceInfo { get; private set; }

        public PrinterInfo PrinterInfo { get; private set; }

        public bool IsConnected => _manager.IsConnected;

        public void StartDeviceDiscovery()
        {
            // Not awaited. When the radio is off, the result comes back through BluetoothStateOff,
            // not through this call.
            _ = _manager.StartDiscovery(ConfigManager.ConfigData.DeviceFilterValue);
        }

        public void StopDeviceDiscovery()
        {
            _manager.StopDiscovery();
        }

        /// <summary>
        /// Returns false for a null device, for a failed pair and connect, or when an information
        /// read fails (the link is then closed). An unsupported printer still returns true, and its
        /// error arrives afterwards through ConnectionLost.
        /// </summary>
        public async Task<bool> ConnectAsync(BleDeviceDto device)
        {
            if (device == null)
            {
                return false;
            }

            Logger.RalvaVo.Info($"Connecting to {device.Name}");
            if (!await _manager.PairAndConnectAsync(device))
            {
                return false;
            }

            // Both reads always run, one after the other, each with its own timeout, before either
            // result is checked.
            var (deviceInfoRead, deviceInfo) = await _manager.GetDeviceInfoAsync();
            var (functionVersionRead, functionVersion) = await _manager.GetFunctionVersionInfo();
            if (!deviceInfoRead || !functionVersionRead)
            {
                Logger.RalvaVo.Error($"Reading the information of {device.Name} failed");
                await _manager.DisconnectAsync();
                return false;
            }
            // DeviceInfo and the firmware event are set before the product checks, so they are
            // also set for a printer that is then refused.
            DeviceInfo = deviceInfo;
            FirmwareVersionFetched?.Invoke(deviceInfo.FWRevision);

            AbnormalSystemError? productError = null;
            // The print function is checked first, so InvalidProduct wins over a firmware
            // mismatch.
            if (!functionVersion.IsPrintFunctionAvailable)
            {
                productError = AbnormalSystemError.InvalidProduct;
            }
            else if (CheckVersionInfo(deviceInfo.FWRevision) != VersionCheckResult.CompatibleVersion)
            {
                productError = AbnormalSystemError.ProductIncompatibility;
            }

            if (productError.HasValue)
            {
                // Not a printer to print on. The connect is still reported as made, and the error
                // follows once the device list has marked it connected, so the error pop-up's
                // clean-up comes last.
                Logger.RalvaVo.Error($"{device.Name}: {productError.Value}");
                await _manager.DisconnectAsync();
                if (ConfigManager.RegionData.IsLogCollection)
                {
                    ServerEvents.PostConnectFailureEvent(productError.Value.ToString());
                }
                BleDeviceModel model = ToModel(device, false);
                // Background priority runs this after the work already queued at normal priority
                // on the UI thread. The caller's handling of the true result therefore comes
                // first.
                _ = Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => ConnectionLost?.Invoke(model, productError.Value)));
                return true;
            }

            // A failed printer information read does not fail the connect. PrinterInfo may be
            // null, and the event carries false.
            var (printerInfoRead, printerInfo) = await _manager.GetPrinterInfoAsync();
            PrinterInfo = printerInfo;
            PrinterInfoRetrievalCompleted?.Invoke(printerInfoRead);
            return true;
        }

        /// <summary>
        /// Connects to the printer id saved in the configuration. Any exception during the lookup
        /// is logged and counts as not found.
        /// </summary>
        public async Task<(bool IsSucceed, BleDeviceModel Device)> AutoConnect()
        {
            string deviceId = ConfigManager.ConfigData.BluetoothDeviceId;
            BleDeviceDto device = null;
            try
            {
                BluetoothLEDevice bluetoothDevice = await BluetoothLEDevice.FromIdAsync(deviceId);
                device = BleDeviceDto.FromBluetoothLEDevice(bluetoothDevice, bluetoothDevice?.DeviceInformation);
            }
            catch (Exception exception)
            {
                Logger.RalvaVo.Error($"The saved printer {deviceId} cannot be found: {exception.Message}");
            }

            if (device == null || !await ConnectAsync(device))
            {
                Logger.RalvaVo.Info($"Auto connect to {deviceId} failed");
                return (false, null);
            }

            // Stored because discovery never reported this device, so later conversions return
            // this dto.
            _discoveredDevices[device.DeviceId] = device;
            BleDeviceModel model = ToModel(device, false);
            // Set here because the device list does not hear about this connect through
            // DeviceFound.
            model.IsPrinterDriverConnected = true;
            return (true, model);
        }

        public async Task DisconnectAsync()
        {
            await _manager.DisconnectAsync();
            // Cleared after the link closes, so no cached information outlives the session.
            DeviceInfo = null;
            PrinterInfo = null;
        }

        /// <summary>
        /// Unpairs the printers left paired while none is connected.
        /// </summary>
        public Task UnpairAllAbnormallyPairedDevicesAsync(string deviceFilterValue)
        {
            Logger.RalvaVo.Info($"Unpairing printers named {deviceFilterValue}");
            return BlePairingService.UnpairExistingTeltetroDevicesAsync(string.Empty);
        }

        public BleDeviceDto ConvertOldDtoToBleDeviceDto(BleDeviceModel device)
        {
            if (device == null)
            {
                return null;
            }
            // A device that was never discovered, or has been removed, becomes a new dto that
            // carries only its id and name.
            if (_discoveredDevices.TryGetValue(device.Id, out BleDeviceDto found))
            {
                return found;
            }
            return new BleDeviceDto { DeviceId = device.Id, Name = device.Name };
        }

        public async Task<(bool Success, PrintResult Result)> PrintAsync(PrintRequest request)
        {
            // Success is true only when the task completed and the printer's own result also
            // reports success.
            return await _manager.PrintImageAsync(request);
        }

        /// <summary>
        /// Compares the printer's firmware revision with the supported ones: an exact match, or a
        /// revision inside their range, is compatible; an older one needs a firmware update and a
        /// newer one a driver update.
        /// </summary>
        private static VersionCheckResult CheckVersionInfo(string firmwareRevision)
        {
            // Example with supported "120", "130", "150": "120" matches exactly; "140" lies inside
            // the range, so it is compatible; "110" is too old for the firmware; "160" needs a
            // newer driver.
            var supported = ConfigManager.ConfigData.FunctionVersionInfos;
            if (string.IsNullOrEmpty(firmwareRevision) || supported == null || supported.Count == 0)
            {
                return VersionCheckResult.DeviceVersionError;
            }
            // An exact string match is tried first. A revision such as "1.3" can then still pass
            // even though it would never parse as a number.
            if (supported.Any(info => info.FWRevision == firmwareRevision))
            {
                return VersionCheckResult.CompatibleVersion;
            }

            // Entries that are not integers are left out of the range. If none is an integer, the
            // result is FirmwareVersionCheckError.
            var revisions = supported.Select(info => int.TryParse(info.FWRevision, out int revision) ? revision : (int?)null)
                .Where(revision => revision.HasValue).Select(revision => revision.Value).ToList();
            if (!int.TryParse(firmwareRevision, out int deviceRevision) || revisions.Count == 0)
            {
                return VersionCheckResult.FirmwareVersionCheckError;
            }
            if (deviceRevision < revisions.Min())
            {
                return VersionCheckResult.OldFirmwareVersionError;
            }
            if (deviceRevision > revisions.Max())
            {
                return VersionCheckResult.OldDriverVersionError;
            }
            return VersionCheckResult.CompatibleVersion;
        }

        private void OnConnectionLost(BleDeviceDto device)
        {
            // While the program shuts down, a dropped link is expected, so nothing is cleared or
            // shown.
            if (BLECommunicationService.ApplicationBleState == ApplicationState.ShutdownRequested)
            {
                return;
            }

            DeviceInfo = null;
            PrinterInfo = null;
            BleDeviceModel model = ToModel(device, false);
            // Sent through the UI dispatcher because the handlers change bound properties. Every
            // unexpected drop is reported as DE002.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => ConnectionLost?.Invoke(model, AbnormalSystemError.DE002)));
        }

        /// <summary>
        /// Asks the user to check the PC's Bluetooth settings; until the message is dismissed,
        /// connection errors caused by the radio going off are not shown.
        /// </summary>
        private void OnBluetoothStateOff(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _bluetoothCommunicationService.InvokeDiscoverySpinnerEvent(false);
                // ShowMessage is modal, so OperationOngoing lasts exactly as long as the message
                // stays open.
                StateManagingService.currentBluetoothState = PCBluetoothSettingState.OperationOngoing;
                MessageUtil.ShowMessage(ResourceLoader.GetStringResource("BluetoothOffError"), Application.Current.MainWindow);
                StateManagingService.currentBluetoothState = PCBluetoothSettingState.BluetoothSettingsDisabled;
            }));
        }

        /// <summary>
        /// IsDeleted is true only for devices reported as removed.
        /// </summary>
        private static BleDeviceModel ToModel(BleDeviceDto device, bool isDeleted)
        {
            return new BleDeviceModel { Id = device.DeviceId, Name = device.Name, IsDeleted = isDeleted };
        }
    }
}
