using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TelneVik.Core.Data;
using Logger;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Model;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.Services;
using PrintPreferenceApplication.Utils;
using PrintPreferenceApplication.View;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Unity;
using Utils;
using static Logger.RalvaVo;
using static PrintPreferenceApplication.Services.StateManagingService;

namespace PrintPreferenceApplication.ViewModel
{
    /// <summary>
    /// ViewModel class for the communication settings.
    /// </summary>
    public class CommunicationSettingsViewModel : ReactiveObject
    {
        // Unable to connect with device Error key.
        private const string ConnectionErrorMessageKey = "ConnectionError";

        // Synchronization object to prevent multiple thread manipulating the same resource
        private readonly object _syncLock;

        // Property to store the particular error code which comes under unable to connect with device error.
        private string _errorCode;

        // To manipulate the configurations values.
        private ConfigManager _teltetroConfig;

        // To display the alert popup window.
        private IUserNotifier _userNotifier;

        // Dependency injection container accessor. From which classes can be resolved.
        private IUnityContainer _container;

        // Bluetooth communication processing service
        private IBLECommunicationService _bluetoothCommunicationService;

        // BLE service to scan and connect device
        private ITelneVikService _telneVikService;

        // Parent window instance
        private Window _parentWindow;

        // To toggle the search printer button.
        [Reactive] public bool IsSearching { get; set; }

        // Firmware version property
        [Reactive] public string FwVersion { get; set; }

        // Bluetooth device name property
        [Reactive] public string ConnectedDeviceName { get; set; }

        // Property to set the visibility of the pop up control.
        [Reactive] public bool IsPopUpVisible { get; set; }

        [Reactive] public bool IsFWVersionCheckButtonEnable { get; set; }

        [Reactive] public string PrinterSearch { get; set; }

        // Devices discovered.
        [Reactive] public ObservableCollection<BleDeviceModel> PrinterDeviceDiscovered { get; set; }

        // To manipulate print service or methods.
        private IPrintService _printService;

        // Reactive command to search bluetooth printers.
        public ReactiveCommand<Unit, Unit> PrinterSearchCommand { get; }

        // Reactive command to connect or disconnect the bluetooth printers.
        public ReactiveCommand<BleDeviceModel, Unit> ConnectPrinterCommand { get; }

        // Reactive command to open the link in default browser.
        public ReactiveCommand<string, Unit> OpenLinkCommand { get; }

        private BleDeviceModel _currentConnectedDevice { get; set; }

        private BleDeviceModel _deviceNeedToBeConnected { get; set; }

        // To perform Ok action for the message popup window.
        public Action<bool> OkCallBackAction { get; set; }

        // To perform Cancel action for the message popup window.
        public Action<bool> CancelCallBackAction { get; set; }

        // Unable to connect with device process handler event.
        public event Action<BleDeviceModel, AbnormalSystemError> UnableToConnectDeviceError;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CommunicationSettingsViewModel"/> class.
        /// </summary>
        public CommunicationSettingsViewModel()
        {
            _syncLock = new object();
            _errorCode = string.Empty;
            _teltetroConfig = new ConfigManager();
            _container = ContainerAccessor.GetContainer();
            FwVersion = "_";
            ConnectedDeviceName = ResourceLoader.GetStringResource("NoDeviceConnected");
            RalvaVo.Debug("CommunicationSettingsViewModel loaded..");

            _bluetoothCommunicationService = _container.Resolve<IBLECommunicationService>();
            _telneVikService = _container.Resolve<ITelneVikService>();
            _printService = _container.Resolve<IPrintService>();

            PrinterDeviceDiscovered = new ObservableCollection<BleDeviceModel>();
            PrinterSearchCommand = ReactiveCommand.Create(SearchConnectablePrinter);
            ConnectPrinterCommand = ReactiveCommand.Create<BleDeviceModel>(ConnectDisconnectPrinter);

            BLECommunicationService.ReconnectionRequest += Reconnection_Request;
            BLECommunicationService.SignalLostNotificationEvent += SignalLost_NotificationEvent;
            BLECommunicationService.UpdateDeviceListEvent += UpdateDeviceList_EventHandler;
            PrintService.RestoreDefaultSettingsClicked += RestoreDefaultSettingsClicked;
            BLECommunicationService.DiscoverySpinnerEvent += DeviceSearchSpinnerEventHandler;

            _telneVikService.ConnectionLost += SignalLost_NotificationEvent;
            _telneVikService.FirmwareVersionFetched += FWVersionFetched;
            _telneVikService.PrinterInfoRetrievalCompleted += PrinterInfoRetrievalCompleted;

            OpenLinkCommand = ReactiveCommand.Create<string>(url => { OpenLink(url); });
            UnableToConnectDeviceError += SignalLost_NotificationEvent;

            // The last printer is reconnected only when the saved flag is set and a device id
            // exists; otherwise any abnormally paired devices are unpaired. AutoConnectAsync is
            // started without being awaited, so the constructor returns before the connection
            // attempt finishes.
            if (ConfigManager.ConfigData.IsPrinterDeviceConnected && ConfigManager.ConfigData.BluetoothDeviceId != null)
            {
                AutoConnectAsync();
            }
            else
            {
                UnpairAbnormallyPairedDevices(ConfigManager.ConfigData.DeviceFilterValue);
            }
        }
        #endregion

        /// <summary>
        /// Autoconnect to the printer from the first service.
        /// </summary>
        private async Task AutoConnectAsync()
        {
            _bluetoothCommunicationService.InvokeSpinnerVisibilityEvent(true);
            _bluetoothCommunicationService.InvokeWindowEnableDisableEvent(false);
            // While the attempt runs, the spinner is shown and the window is disabled. Both are
            // restored after either branch so the window never stays locked.
            var (isSucceed, device) = await _telneVikService.AutoConnect();
            if (isSucceed)
            {
                _currentConnectedDevice = device;
                ConnectedDeviceName = _currentConnectedDevice.Name;
                // The reconnected device is passed through the search handler so it enters the
                // discovered list like a found device. It is added there only if no entry with the
                // same Id exists.
                BluetoothSearchResponse(device);
            }
            else
            {
                // On a failed auto connect the saved id is set to a single space and the flag is
                // cleared, so the next start does not try again. The disconnect path writes the
                // same space, but the failure and signal lost paths write an empty string.
                ConfigManager.ConfigData.BluetoothDeviceId = " ";
                ConfigManager.ConfigData.IsPrinterDeviceConnected = false;
                if (!_teltetroConfig.SetConfiguration())
                {
                    RalvaVo.Error("Error occurred while writing the configuration file");
                }
            }
            _bluetoothCommunicationService.InvokeSpinnerVisibilityEvent(false);
            _bluetoothCommunicationService.InvokeWindowEnableDisableEvent(true);
        }

        /// <summary>
        /// Assigns the parent window instance to access the UI control of the parent window.
        /// </summary>
        /// <param name="parentWindow">Parent window instance</param>
        public void SetParentWindow(Window parentWindow)
        {
            _parentWindow = parentWindow;
        }

        /// <summary>
        /// Method to search whether any device is available for connection in the nearby.
        /// </summary>
        private void SearchConnectablePrinter()
        {
            // One command toggles the search. A press while searching stops discovery and clears
            // keyboard focus instead of starting a new search.
            if (!IsSearching)
            {
                // The handlers are removed before the list is rebuilt and added again after
                // discovery starts. This keeps repeated searches from subscribing
                // BluetoothSearchResponse more than once, which would deliver every event several
                // times.
                _telneVikService.DeviceFound -= BluetoothSearchResponse;
                _telneVikService.DeviceRemoved -= BluetoothSearchResponse;
                PrinterDeviceDiscovered.Clear();
                // The connected printer is put back after the clear so it stays visible and can
                // still be disconnected while the search runs.
                if (_currentConnectedDevice != null)
                {
                    PrinterDeviceDiscovered.Add(_currentConnectedDevice);
                }

                IsSearching = true;
                _telneVikService.StartDeviceDiscovery();
                _telneVikService.DeviceFound += BluetoothSearchResponse;
                _telneVikService.DeviceRemoved += BluetoothSearchResponse;
            }
            else
            {
                _telneVikService.StopDeviceDiscovery();
                Keyboard.ClearFocus();
                IsSearching = false;
            }
        }

        /// <summary>
        /// Method to connect or disconnect the ble device.
        /// </summary>
        /// <param name="bluetoothDevice">Instance of selected device object</param>
        private async void ConnectDisconnectPrinter(BleDeviceModel bluetoothDevice)
        {
            // Discovery is stopped before any connect or disconnect, so search results do not
            // change the list during the operation.
            _telneVikService.StopDeviceDiscovery();
            IsSearching = false;

            // A device whose Id matches the saved id is treated as connected, so selecting it
            // disconnects. Any other device is connected. The saved id therefore decides the
            // toggle, not the IsPrinterDriverConnected flag.
            if (bluetoothDevice.Id == ConfigManager.ConfigData.BluetoothDeviceId)
            {
                await _telneVikService.DisconnectAsync();
                bluetoothDevice.IsPrinterDriverConnected = false;
                ConnectedDeviceName = ResourceLoader.GetStringResource("NoDeviceConnected");
                FwVersion = "_";
                _currentConnectedDevice = null;
                ConfigManager.ConfigData.BluetoothDeviceId = " ";
                ConfigManager.ConfigData.IsPrinterDeviceConnected = false;
                if (!_teltetroConfig.SetConfiguration())
                {
                    RalvaVo.Error("Error occurred while writing the configuration file");
                }
                IsFWVersionCheckButtonEnable = PrinterDeviceDiscovered.Any(item => item.IsPrinterDriverConnected);
                _bluetoothCommunicationService.SetApplicationBleState(ApplicationState.DeviceDisconnected);
                StateManagingService.currentState = ProcessState.BleDisconneted;
                // A film count of -1 means no printer is connected. The signal lost and failed
                // connect paths use the same value.
                _printService.FilmRemaining = -1;
            }
            else
            {
                if (!await ConnectPrinter(bluetoothDevice))
                {
                    // A failed connect raises UnableToConnectDeviceError. The constructor routes
                    // this event to SignalLost_NotificationEvent, which shows the
                    // unable-to-connect pop-up.
                    UnableToConnectDeviceError?.Invoke(bluetoothDevice, AbnormalSystemError.DE002);
                }
            }
        }

        /// <summary>
        /// Method to receive the bluetooth devices which are nearby available for connection.
        /// </summary>
        /// <param name="device">Available bluetooth device instance</param>
        private void BluetoothSearchResponse(BleDeviceModel device)
        {
            // Device events may arrive from a non-UI thread. The lookup and the add or remove run
            // together on the dispatcher, so the list is only read and changed on the UI thread
            // and two quick events for the same Id are applied one after the other.
            Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                lock (_syncLock)
                {
                    var existingDevice =
                            PrinterDeviceDiscovered.FirstOrDefault(item => item.Id == device.Id);
                    // A new device is added only if it is not marked deleted. A removal notice is
                    // applied only to a device already in the list; other combinations are ignored.
                    if (existingDevice is null && !device.IsDeleted)
                    {
                        PrinterDeviceDiscovered.Add(device);
                    }
                    else if (existingDevice != null && device.IsDeleted)
                    {
                        PrinterDeviceDiscovered.Remove(existingDevice);
                    }
                }
            }));
        }

        /// <summary>
        /// Manually connect event received
        /// </summary>
        /// <param name="isReconnectionRequested"> Flag to check whether reconnection is requested or not</param>
        private async void Reconnection_Request(bool isReconnectionRequested)
        {
            // A reconnection request reuses the current device, so without one there is nothing to
            // reconnect.
            if (isReconnectionRequested && _currentConnectedDevice != null)
            {
                await ConnectPrinter(_currentConnectedDevice);
            }
        }

        /// <summary>
        /// Method to pair the printer.
        /// </summary>
        /// <param name="bluetoothDevice">Available bluetooth device instance</param>
        /// <returns>Flag to return as operation is success or failure</returns>
        private async Task<bool> ConnectPrinter(BleDeviceModel bluetoothDevice)
        {
            _bluetoothCommunicationService.SetApplicationBleState(ApplicationState.InitializeBluetooth);
            // The target is remembered so a later UpdateDeviceList event can remove it from the
            // list after an error pop-up is confirmed.
            _deviceNeedToBeConnected = bluetoothDevice;
            _bluetoothCommunicationService.InvokeSpinnerVisibilityEvent(true);
            // The parent window must be set through SetParentWindow before any connect, or this
            // line fails. It is re-enabled after both the success and failure branches.
            _parentWindow.IsEnabled = false;
            var deviceInfo = _telneVikService.ConvertOldDtoToBleDeviceDto(bluetoothDevice);
            bool isSucceed = await _telneVikService.ConnectAsync(deviceInfo);
            if (isSucceed)
            {
                // After a successful connect only the entry with a matching Id is marked
                // connected, and every other entry is cleared. This keeps at most one connected
                // device in the list. The saved id and connected device are updated only if the
                // device appears in the list.
                foreach (var item in PrinterDeviceDiscovered)
                {
                    if (item.Id == bluetoothDevice.Id)
                    {
                        item.IsPrinterDriverConnected = true;
                        bluetoothDevice.IsPrinterDriverConnected = true;
                        ConnectedDeviceName = bluetoothDevice.Name;
                        ConfigManager.ConfigData.BluetoothDeviceId = bluetoothDevice.Id;
                        ConfigManager.ConfigData.IsPrinterDeviceConnected = true;
                        _currentConnectedDevice = item;
                    }
                    else
                    {
                        item.IsPrinterDriverConnected = false;
                    }
                }

                if (!_teltetroConfig.SetConfiguration())
                {
                    RalvaVo.Error("Error occurred while writing the configuration file");
                }
                // The firmware check button is enabled only while some listed device is marked
                // connected.
                IsFWVersionCheckButtonEnable = PrinterDeviceDiscovered.Any(item => item.IsPrinterDriverConnected);
                StateManagingService.currentState = ProcessState.BleConnected;
            }

            if (!isSucceed)
            {
                _bluetoothCommunicationService.SetApplicationBleState(ApplicationState.DeviceDisconnected);
                bluetoothDevice.IsPrinterDriverConnected = false;
                ConnectedDeviceName = ResourceLoader.GetStringResource("NoDeviceConnected");
                _printService.FilmRemaining = -1;
                FwVersion = "_";
                // The saved choice is cleared only when a device was connected before. A failed
                // first connect leaves the configuration file unchanged.
                if (_currentConnectedDevice != null)
                {
                    _currentConnectedDevice.IsPrinterDriverConnected = false;
                    ConfigManager.ConfigData.BluetoothDeviceId = "";
                    ConfigManager.ConfigData.IsPrinterDeviceConnected = false;
                    if (!_teltetroConfig.SetConfiguration())
                    {
                        RalvaVo.Error("Error occurred while writing the configuration file");
                    }
                    _currentConnectedDevice = null;
                }

                foreach (var item in PrinterDeviceDiscovered)
                {
                    item.IsPrinterDriverConnected = false;
                }
                // Computed after the entries are cleared, so the button follows the list.
                IsFWVersionCheckButtonEnable = PrinterDeviceDiscovered.Any(item => item.IsPrinterDriverConnected);
                // The failure is reported to the server only when log collection is enabled for
                // the region.
                if (ConfigManager.RegionData.IsLogCollection)
                {
                    ServerEvents.PostConnectFailureEvent(AbnormalSystemError.DE002.ToString());
                }
                StateManagingService.currentState = ProcessState.BleDisconneted;
            }
            _parentWindow.IsEnabled = true;
            _bluetoothCommunicationService.InvokeSpinnerVisibilityEvent(false);
            return isSucceed;
        }

        /// <summary>
        /// Method to read the signal lost notification.
        /// </summary>
        /// <param name="device">Instance of available bluetooth device.</param>
        /// <param name="abnormalSystemError">Flag to represent what is the abnormal error.</param>
        private void SignalLost_NotificationEvent(BleDeviceModel device, AbnormalSystemError abnormalSystemError)
        {
            PopUpWindow popUpWindow = new PopUpWindow
            {
                Content = new AlertPopUp(),
            };
            _userNotifier = _container.Resolve<IUserNotifier>();
            var ErrorMessageKey = string.Empty;
            switch (abnormalSystemError)
            {
                case AbnormalSystemError.DE002:
                    Error("Unable to connect: " + $"{abnormalSystemError}.");
                    // No pop-up is shown while a PC Bluetooth settings operation is in progress.
                    // This early return also skips hiding the spinner and re-enabling the window.
                    if (currentBluetoothState == PCBluetoothSettingState.OperationOngoing)
                    {
                        return;
                    }


                    ErrorMessageKey = "ErrorUnableToConnect";
                    _errorCode = abnormalSystemError.ToString();
                    ShowDE002ErrorMessageBox(popUpWindow, ErrorMessageKey);
                    _bluetoothCommunicationService.InvokeSpinnerVisibilityEvent(false);
                    _parentWindow.IsEnabled = true;
                    break;
                case AbnormalSystemError.InvalidProduct:
                    _telneVikService.StopDeviceDiscovery();
                    IsSearching = false;
                    OkCallBackAction = (bool isOkClicked) =>
                    {
                        if (isOkClicked)
                        {
                            // Pressing OK at startup shuts the application down. The clear and UI
                            // reset after it are written as if execution could continue.
                            if (currentState == ProcessState.Started)
                            {
                                Application.Current.Shutdown();
                            }

                            if (PrinterDeviceDiscovered != null)
                            {
                                PrinterDeviceDiscovered.Clear();
                                PerformSignalLostUiUpdate();
                            }
                        }
                    };
                    _userNotifier.SetOkButtonVisibility(true, OkCallBackAction);
                    _userNotifier.SetPopUpMessage(ResourceLoader.GetStringResource("ErrorDeviceUnrecognized"));
                    popUpWindow.Owner = _parentWindow;
                    popUpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    popUpWindow.ShowDialog();
                    break;
                case AbnormalSystemError.ProductIncompatibility:
                    CancelCallBackAction = (bool isCancelClicked) =>
                    {
                        if (isCancelClicked)
                        {
                            if (currentState == ProcessState.Started)
                            {
                                Application.Current.Shutdown();
                            }

                            // Only the incompatible device is removed from the list; the other
                            // discovered devices stay.
                            var deviceToRemove = PrinterDeviceDiscovered.FirstOrDefault(devices => devices.Id == device.Id);
                            if (deviceToRemove != null)
                            {
                                PrinterDeviceDiscovered.Remove(deviceToRemove);
                                PerformSignalLostUiUpdate();
                            }
                        }
                    };
                    _userNotifier.SetCancelButtonVisibility(true, CancelCallBackAction);
                    _userNotifier.SetPopUpMessage(ResourceLoader.GetStringResource("DeviceSpecificError"));
                    popUpWindow.Owner = _parentWindow;
                    popUpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    popUpWindow.ShowDialog();
                    break;
                default:
                    ErrorMessageKey = "UnknownError";
                    _errorCode = abnormalSystemError.ToString();
                    ShowDE002ErrorMessageBox(popUpWindow, ErrorMessageKey);
                    _bluetoothCommunicationService.InvokeSpinnerVisibilityEvent(false);
                    break;
            }
        }

        /// <summary>
        /// Method to show the DE002 Error message box.
        /// </summary>
        /// <param name="popUpWindow">Popup window to show error messages.</param>
        /// <param name="ErrorMessageKey">Any error message key to show in the popup window.</param>
        private void ShowDE002ErrorMessageBox(PopUpWindow popUpWindow, string ErrorMessageKey)
        {
            OkCallBackAction = (bool isOkClicked) =>
            {
                if (isOkClicked)
                {
                    // Confirming the pop-up raises UpdateDeviceList, which removes the device that
                    // failed to connect from the list.
                    _bluetoothCommunicationService.InvokeUpdateDeviceListEvent(true);
                }
            };
            _userNotifier.SetOkButtonVisibility(true, OkCallBackAction);
            // Only the unable-to-connect message gets the extra text about removing the Bluetooth
            // pairing. Every other key uses the plain message with the error code.
            if (ErrorMessageKey == "ErrorUnableToConnect")
            {
                PrepareErrorMessageBoxDetailsWithDescription(popUpWindow, ErrorMessageKey, "RemoveBluetoothPairing");
            }
            else
            {
                PrepareErrorMessageBoxDetails(popUpWindow, ErrorMessageKey);
            }
        }

        /// <summary>
        /// Method to prepare the error message.
        /// </summary>
        /// <param name="popUpWindow">Popup window to set the error message.</param>
        /// <param name="ErrorMessageKey">Error key which has to be append to the popup message.</param>
        private void PrepareErrorMessageBoxDetails(PopUpWindow popUpWindow, string ErrorMessageKey)
        {
            // _errorCode holds the code of the error being shown.
            _userNotifier.SetPopUpMessage(ResourceLoader.GetStringResource(ErrorMessageKey) + Environment.NewLine + Environment.NewLine +
                            ResourceLoader.GetStringResource("Error") + " : " + _errorCode);
            popUpWindow.Owner = _parentWindow;
            popUpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            popUpWindow.ShowDialog();
        }

        /// <summary>
        /// Method to prepare the error message.
        /// </summary>
        /// <param name="popUpWindow">Popup window to set the error message.</param>
        /// <param name="errorDescriptionKey">Error key which is causing the error.</param>
        private void PrepareErrorMessageBoxDetailsWithDescription(PopUpWindow popUpWindow, string ErrorMessageKey, string errorDescriptionKey)
        {
            _userNotifier.SetPopUpMessage(ResourceLoader.GetStringResource(ErrorMessageKey) + ", " +
           ResourceLoader.GetStringResource("Error") + ": " + _errorCode,
           ResourceLoader.GetStringResource(errorDescriptionKey));
            popUpWindow.Owner = _parentWindow;
            popUpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            popUpWindow.ShowDialog();
        }

        /// <summary>
        /// Method to remove abnormally paired bluetooth devices.
        /// </summary>
        /// <param name="deviceFilterValue">Initial to search any device.</param>
        private async void UnpairAbnormallyPairedDevices(string deviceFilterValue)
        {
            await _telneVikService.UnpairAllAbnormallyPairedDevicesAsync(deviceFilterValue);
        }

        /// <summary>
        /// Hyperlink control asynchronous method
        /// </summary>
        /// <param name="url">Url link to open in the default browser.</param>
        private async void OpenLink(string url)
        {
            try
            {
                await HyperLinkControl.OpenLink(url);
            }
            catch (Exception exception)
            {
                Error($"An error occurred while open the hyper link : " + exception.Message);
                System.Windows.MessageBox.Show(ResourceLoader.GetStringResource(ConnectionErrorMessageKey),
                string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Update device list event handler
        /// </summary>
        /// <param name="listShouldUpdate">Flag to check whether list need to be updated on the ui.</param>
        private void UpdateDeviceList_EventHandler(bool listShouldUpdate)
        {
            // Nothing is removed until a connection has been attempted, because no target device
            // exists before then.
            if (listShouldUpdate && _deviceNeedToBeConnected != null)
            {
                PrinterDeviceDiscovered.Remove(_deviceNeedToBeConnected);
            }
        }

        /// <summary>
        /// Event to perform following UI updates for signal lost.
        /// </summary>
        private void PerformSignalLostUiUpdate()
        {
            // Clears the in-memory connection, the UI fields and the saved choice, then tells
            // other components that no device is connected.
            _currentConnectedDevice = null;
            IsFWVersionCheckButtonEnable = PrinterDeviceDiscovered.Any(item => item.IsPrinterDriverConnected);
            ConnectedDeviceName = ResourceLoader.GetStringResource("NoDeviceConnected");
            _printService.FilmRemaining = -1;
            FwVersion = "_";
            ConfigManager.ConfigData.BluetoothDeviceId = "";
            ConfigManager.ConfigData.IsPrinterDeviceConnected = false;
            if (!_teltetroConfig.SetConfiguration())
            {
                RalvaVo.Error("Error occurred while writing the configuration file");
            }
            _bluetoothCommunicationService.InvokeDeviceConnectedEvent(false);
        }

        /// <summary>
        /// Method to initiate the following actions when the restore button is clicked in the printer settings tab.
        /// </summary>
        /// <param name="isRestoreClicked">Flag to check whether restore button is event called or cancel button</param>
        private void RestoreDefaultSettingsClicked(bool isRestoreClicked)
        {
            // After a restore, the list is reduced to the connected printer only, if there is one.
            if (isRestoreClicked)
            {
                _telneVikService.StopDeviceDiscovery();
                IsSearching = false;
                PrinterDeviceDiscovered.Clear();
                if (_currentConnectedDevice != null)
                {
                    PrinterDeviceDiscovered.Add(_currentConnectedDevice);
                }
            }
        }

        /// <summary>
        /// Event which is fired when the Firmware version is fetched.
        /// </summary>
        private void FWVersionFetched(string version)
        {
            // The firmware event may be raised off the UI thread, so the bound property is set on
            // the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                FwVersion = version;
            });
        }

        /// <summary>
        /// Event which is called when the printer information like Battery level, temperature level, film remaining.
        /// etc are availaible.
        /// </summary>
        /// <param name="isCompleted">Flag to check whether printer info is retrieved or not.</param>
        private void PrinterInfoRetrievalCompleted(bool isCompleted)
        {
            // The non-short-circuit & still evaluates isCompleted, but with bool operands the
            // result is the same as &&.
            if (ConfigManager.RegionData.IsLogCollection & isCompleted)
            {
                if (_telneVikService.PrinterInfo != null && _telneVikService.DeviceInfo != null)
                {
                    ServerEvents.PostConnectSuccessEvent(_telneVikService.PrinterInfo.TotalNumberOfPrintAttempts,
                        _telneVikService.PrinterInfo.TotalNumberOfSuccessfulPrint,
                        _telneVikService.DeviceInfo.DeviceId,
                        _telneVikService.DeviceInfo.FWRevision);
                }
            }
        }

        /// <summary>
        /// Event to receive when the spinner is visible when a device search start and stops.
        /// </summary>
        /// <param name="isSearching">Flag to check whether its spinning is need to be start or stop.</param>
        private void DeviceSearchSpinnerEventHandler(bool isSearching)
        {
            // The service controls the search state so the button text follows discovery that
            // starts or stops on its own.
            IsSearching = isSearching;
        }
    }
}
