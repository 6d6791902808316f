/*
 * Drives the main window's status line and its four buttons. The constructor takes its print and
 * printer services from the container in ContainerAccessor, so SetContainer must run first. It
 * also ties the status text to the static BLECommunicationService events and to the services'
 * info, connection-loss and print-progress events. OK checks the image state and the connection,
 * prints through IPrintService, writes the configuration and shuts the application down. Apply
 * only writes, and Reset asks through a pop-up and lets the print service pass the answer on.
 */
using System;
using System.Reactive;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Logger;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.Services;
using PrintPreferenceApplication.Utils;
using PrintPreferenceApplication.View;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using TelneVik.Tasks;
using Unity;
using Utils;

namespace PrintPreferenceApplication.ViewModel
{
    /// <summary>
    /// View model of the main window: the printer status line and the Reset, OK, Cancel and Apply buttons.
    /// </summary>
    public class MainViewModel : ReactiveObject
    {
        private readonly IUnityContainer _container;
        private readonly IPrintService _printService;
        private readonly ITelneVikService _telneVikService;
        private readonly ConfigManager _teltetroConfig;
        private Window _parentWindow;

        [Reactive] public string DriverVersion { get; set; }

        [Reactive] public bool IsSpinnerVisible { get; set; }

        [Reactive] public string PrinterStatus { get; set; }

        [Reactive] public int TabIndex { get; set; }

        [Reactive] public Visibility TabControlScrollButtonsVisibility { get; set; }

        public ReactiveCommand<Unit, Unit> ResetCommand { get; }

        public ReactiveCommand<Unit, Unit> OkButtonCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public ReactiveCommand<Unit, Unit> ApplyCommand { get; }

        public MainViewModel()
        {
            RalvaVo.Debug("MainViewModel loaded...");
            _container = ContainerAccessor.GetContainer();
            _printService = _container.Resolve<IPrintService>();
            _telneVikService = _container.Resolve<ITelneVikService>();
            _teltetroConfig = new ConfigManager();

            string version = ConfigManager.ConfigData.DriverVersion ?? Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            DriverVersion = string.Format(ResourceLoader.GetStringResource("DriverVersionFormat"), version);
            // Starts as no device; ShowPrinterStatus replaces it once printer information arrives.
            PrinterStatus = ResourceLoader.GetStringResource("NoDeviceConnected");

            ResetCommand = ReactiveCommand.Create(ResetSettings);
            OkButtonCommand = ReactiveCommand.CreateFromTask(PrintAndCloseAsync);
            CancelCommand = ReactiveCommand.Create(Close);
            // The lambda drops the bool WriteSettings returns, so a failed write is only logged.
            ApplyCommand = ReactiveCommand.Create(() => { WriteSettings(); });

            // These events are static, so each MainViewModel instance adds its own handlers and
            // stays referenced by them.
            BLECommunicationService.SpinnerVisibilityEvent += isVisible => IsSpinnerVisible = isVisible;
            BLECommunicationService.WindowEnableDisableEvent += isEnabled =>
            {
                // The event can come before SetParentWindow has run.
                if (_parentWindow != null)
                {
                    _parentWindow.IsEnabled = isEnabled;
                }
            };
            BLECommunicationService.DeviceConnectedEvent += isConnected =>
            {
                // Only a disconnect changes the status here; a connection shows through
                // ShowPrinterStatus.
                if (!isConnected)
                {
                    PrinterStatus = ResourceLoader.GetStringResource("NoDeviceConnected");
                }
            };
            _telneVikService.PrinterInfoRetrievalCompleted += ShowPrinterStatus;
            _telneVikService.ConnectionLost += (device, error) => PrinterStatus = ResourceLoader.GetStringResource("NoDeviceConnected");
            _printService.PrintProgressChanged += ShowPrintProgress;
        }

        public void SetParentWindow(Window parentWindow)
        {
            _parentWindow = parentWindow;
        }

        /// <summary>
        /// Asks before the defaults are restored; every tab hears the answer through RestoreDefaultSettingsClicked.
        /// </summary>
        private void ResetSettings()
        {
            // UserMediator sends messages to the pop-up that registered last, so the content is
            // made before the message and buttons are set.
            var popUpWindow = new PopUpWindow { Content = new AlertPopUp() };
            IUserNotifier userNotifier = _container.Resolve<IUserNotifier>();
            userNotifier.SetPopUpMessage(ResourceLoader.GetStringResource("RestoreDefaultSettingsConfirmation"));
            // Both callbacks ignore their argument: OK passes true and Cancel passes false to
            // InvokeRestoreDefaultSettingsClickedEvent.
            userNotifier.SetOkButtonVisibility(true, isOkClicked => _printService.InvokeRestoreDefaultSettingsClickedEvent(true));
            userNotifier.SetCancelButtonVisibility(true, isCancelClicked => _printService.InvokeRestoreDefaultSettingsClickedEvent(false));
            popUpWindow.Owner = _parentWindow;
            popUpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog blocks here until the pop-up closes.
            popUpWindow.ShowDialog();
        }

        /// <summary>
        /// Prints the image with the chosen settings on the connected printer, then writes the
        /// settings and closes the program. A failed print keeps the program open.
        /// </summary>
        private async Task PrintAndCloseAsync()
        {
            // The checks run in order: image ready, printer connected, then print; each failed
            // check shows a message or asks for reconnection and returns.
            if (StateManagingService.currentImageState != ImageState.ImageReady)
            {
                MessageUtil.ShowMessage(ResourceLoader.GetStringResource("ErrorImageNotReady"), _parentWindow);
                return;
            }
            if (!_telneVikService.IsConnected)
            {
                // The printer that was connected lost its link (it may have switched itself off):
                // it is connected again, and OK prints once it is.
                if (ConfigManager.ConfigData.IsPrinterDeviceConnected)
                {
                    _container.Resolve<IBLECommunicationService>().InvokeReconnectionRequest(true);
                    return;
                }
                MessageUtil.ShowMessage(ResourceLoader.GetStringResource("NoDeviceConnected"), _parentWindow);
                return;
            }

            IsSpinnerVisible = true;
            // _parentWindow must be set by now; a null window throws here.
            _parentWindow.IsEnabled = false;
            var (success, result) = await _printService.PrintAsync();
            IsSpinnerVisible = false;
            _parentWindow.IsEnabled = true;

            if (!success)
            {
                // result may be null; then ?. yields null, which concatenates as an empty string,
                // so the message ends with the line break.
                MessageUtil.ShowMessage(ResourceLoader.GetStringResource("PrintFailedError") + Environment.NewLine + result?.ErrorMessage, _parentWindow);
                return;
            }

            // Close runs whether or not WriteSettings succeeded.
            WriteSettings();
            Close();
        }

        private bool WriteSettings()
        {
            // || short-circuits: when SetConfiguration fails, SetRegionConfiguration is not tried,
            // and both failures log the same error.
            if (!_teltetroConfig.SetConfiguration() || !_teltetroConfig.SetRegionConfiguration())
            {
                RalvaVo.Error("Error occurred while writing the configuration file");
                return false;
            }
            return true;
        }

        private void Close()
        {
            // Shutdown ends the whole application, not only the main window.
            Application.Current.Shutdown();
        }

        private void ShowPrinterStatus(bool isCompleted)
        {
            PrinterInfo printerInfo = _telneVikService.PrinterInfo;
            // A false flag or missing information leaves the previous status text.
            if (isCompleted && printerInfo != null)
            {
                PrinterStatus = string.Format(ResourceLoader.GetStringResource("PrinterStatusFormat"), printerInfo.FilmRemaining, printerInfo.BatteryRemainingAmountType);
            }
        }

        private void ShowPrintProgress(PrintResult result)
        {
            // Arguments fill the format in order: {0} current copy, {1} target copies, {2} print
            // state, {3} percent, e.g. copy 2 of 3 at 60 percent.
            PrinterStatus = string.Format(ResourceLoader.GetStringResource("PrintingStatusFormat"),
                result.CurrentPrintCount, result.TargetPrintCount, result.PrintState, result.ProgressPercent);
        }
    }
}
