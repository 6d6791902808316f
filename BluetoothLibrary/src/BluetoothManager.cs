/*
 * Static entry point through which a client drives a Bluetooth LE printer: it stores the callbacks
 * used to report results, watches the PC Bluetooth radio, searches for and connects to devices,
 * and passes print, cancel and version-check requests to service classes. InitializeBLE should run
 * before StartSearchBluetoothDevices, because the search reads s_Radio, which only
 * EnableNotificationForPCBluetoothStatus sets. InitializeResponseDelegates should run before any
 * call that can report an error, because those delegates are invoked directly. Both connect paths
 * end in EnableNotification, which stores the device in StateManager and starts the background
 * DeviceInformationWatcher thread that several threads share through static state.
 */
using BluetoothLibrary.Service;
using BluetoothLibrary.Utils;
using Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using BluetoothLibrary.BusinessLogic;
using Utils;
using BluetoothLibrary.DTO;

namespace BluetoothLibrary
{
    public partial class BluetoothManager
    {
        /// <summary>
        /// Callback signatures handed in by the client; the static properties and fields below hold
        /// the instances this class invokes.
        /// </summary>
        public delegate void AbnormalSystemErrorResponse(AbnormalSystemError errorResponse, BluetoothDeviceDto bluetoothDeviceDto);
        /// <summary>
        /// Each GetPrinterInformation call replaces this with a new unsignalled event and waits on
        /// it, so only the latest call's event is the one that can release a waiting caller.
        /// </summary>
        public static AutoResetEvent autoResetEvent;
        public delegate void BluetoothSearchResponse(BluetoothDeviceDto bluetoothDeviceDTO);
        public delegate void ConnectionResponse(BluetoothDeviceDto bluetoothDeviceDTO);
        public delegate void DeviceResponse(DeviceResponseResultCode deviceResponseResultCode, BluetoothDeviceDto bluetoothDeviceDto);
        public delegate void PCBluetoothStatusUpdate(PCBluetoothSettingState pCBluetoothSettingState, BluetoothDeviceDto bluetoothDeviceDto);
        public delegate void PrintImageResponse(PrintResponseDto response);
        public delegate void PreviousDeviceConnectionResponse(BluetoothDeviceDto bluetoothDeviceDto);
        public delegate void CartridgeReloadUpdate(int filmCount);
        /// <summary>
        /// Thread running DeviceInformationWatcher; EnableNotification starts a new one only when
        /// this is null or no longer alive, so a later connection reuses a watcher that is still
        /// running.
        /// </summary>
        public static Thread DeviceInformationReader;
        /// <summary>
        /// Invoked about once a second by DeviceInformationWatcher with the remaining film count of
        /// the stored device.
        /// </summary>
        public static CartridgeReloadUpdate CartridgeReloadResponse;

        /// <summary>
        /// One watcher service shared by StartSearchBluetoothDevices and StopDeviceWatcher, so a
        /// stop acts on the search that was started.
        /// </summary>
        private static BluetoothDeviceWatcherService bluetoothDeviceWatcherService = new BluetoothDeviceWatcherService();
        /// <summary>
        /// Set by both connect paths as soon as a connection succeeds, before notifications are
        /// enabled; StateManager.bluetoothDeviceDto is only updated once EnableNotification
        /// succeeds.
        /// </summary>
        internal static BluetoothDeviceDto connectedDevice { get; set; }
        public static DeviceResponse DeviceStatusResponse { get; set; }
        public static AbnormalSystemErrorResponse AbnormalSystemResponse { get; set; }
        public static PreviousDeviceConnectionResponse previousDeviceConnectionResponse { get; set; }

        /// <summary>
        /// Set from the first radio of kind Bluetooth found by
        /// EnableNotificationForPCBluetoothStatus; it stays unset until that method has run.
        /// </summary>
        public static Radio s_Radio { get; set; }

        public static PCBluetoothSettingState PCBluetoothState { get; set; }

        public static PCBluetoothStatusUpdate PCBluetoothStatusResponse { get; set; }

        public static void StartSearchBluetoothDevices(BluetoothSearchResponse bluetoothSearchResponse, string deviceFilterValue)
        {
            // Searching needs the radio switched on; otherwise the error goes out with a null
            // device and no search starts.
            if (s_Radio.State!=RadioState.On)
            {

                RalvaVo.Debug("Can't search devices since PC Bluetooth settings not enabled. "+AbnormalSystemError.NoBluetoothDevice.ToString() , "StartSearchBluetoothDevices");
                AbnormalSystemResponse(AbnormalSystemError.NoBluetoothDevice,null);
                return;
            }
            RalvaVo.Debug("Device searching started with filter value " + deviceFilterValue, "StartSearchBluetoothDevices");
            // The filter is set before the search starts so the watcher service applies it to this
            // search.
            bluetoothDeviceWatcherService.DeviceFilterValue = deviceFilterValue;
            bluetoothDeviceWatcherService.StartSearchBluetoothDevices(bluetoothSearchResponse);
        }

        /// <summary>
        /// Each call replaces all four callbacks together.
        /// </summary>
        public static void InitializeResponseDelegates(DeviceResponse deviceResponse, AbnormalSystemErrorResponse errorResponse, PCBluetoothStatusUpdate pCBluetoothStatusUpdate,CartridgeReloadUpdate cartridgeReloadResponse)
        {
            DeviceStatusResponse = deviceResponse;
            AbnormalSystemResponse = errorResponse;
            PCBluetoothStatusResponse = pCBluetoothStatusUpdate;
            CartridgeReloadResponse = cartridgeReloadResponse;
        }

        /// <summary>
        /// Stores the previous connection state and subscribes for PC Bluetooth setting changes
        /// </summary>
        public static void InitializeBLE(bool isPrinterDriverConnected, string bluetoothDeviceId, List<FunctionVersionInfo> functionVersionInfos)
        {
            try
            {
                // Kept so that VerifyAndConnectPreviousDevice can later decide whether, and to
                // which device, to reconnect.
                StateManager.IsPrinterDeviceConnected = isPrinterDriverConnected;
                StateManager.BluetoothDeviceId = bluetoothDeviceId;

                // Only the version copy sits inside this check; the PC Bluetooth subscription runs
                // even when functionVersionInfos is null, so s_Radio is set for the device search.
                if (functionVersionInfos != null) {

                    // Each entry is copied field by field into a DTO; an empty list stores an
                    // empty list, while a null list leaves StateManager.FunctionVersionInfos as it
                    // was.
                    List<FunctionVersionInfoDto> functionVersionInfoDtos = new List<FunctionVersionInfoDto>();

                    foreach (var functionVersionInfo in functionVersionInfos)
                    {
                        functionVersionInfoDtos.Add(new FunctionVersionInfoDto
                        {
                            BatteryInfoVersion = functionVersionInfo.BatteryInfoVersion,
                        DeviceInfoVersion = functionVersionInfo.DeviceInfoVersion,
                        FWRevision = functionVersionInfo.FWRevision,
                        PrinterFunctionInfoVersion = functionVersionInfo.PrinterFunctionInfoVersion
                    });
                }

                StateManager.FunctionVersionInfos = functionVersionInfoDtos;

                }

                // Blocks the caller until the radio lookup and subscription finish; running the
                // async method through Task.Run keeps its continuations off the caller's context.
                // Any failure comes back wrapped in an AggregateException and lands in the catch
                // below.
                Task.Run(() => EnableNotificationForPCBluetoothStatus()).Wait();


                RalvaVo.Debug("Initialized BLE module", "InitializeBLE");                
            }
            catch(Exception ex)
            {
                // InitializeBLE never throws; failures only reach the log and are not reported
                // through AbnormalSystemResponse.
                RalvaVo.Error("Exception in InitializeBLE: " + ex.Message, "InitializeBLE");
            }
        }

        /// <summary>
        /// Connects to the specified Bluetooth device asynchronously and subscribes to notifications.
        /// </summary>
        public static async Task<bool> ConnectAsync(BluetoothDeviceDto device)
        {
            try
            {

                // The connect task is started first and then raced against a delay of
                // s_ConnectionTimeout.
                var connectTask = DeviceAccess.ConnectAsync(device);

                // If the delay finishes first, the method returns false at once; the connect task
                // is not cancelled and may still complete, but its result is ignored.
                if (await Task.WhenAny(connectTask, Task.Delay(CommonConstants.s_ConnectionTimeout)) != connectTask)
                {
                    RalvaVo.Error("Connection timeout." , "ConnectAsync");
                    AbnormalSystemResponse(AbnormalSystemError.NoResponseFromPrinter, device);
                    return false; // Timeout
                }


                // A null result and a device that is not in the Connected state both count as a
                // failure; stray pairings are then removed before returning false.
                if (connectTask.Result == null || connectTask.Result?.BluetoothLEDevice?.ConnectionStatus != BluetoothConnectionStatus.Connected)
                {
                    RalvaVo.Error("Device connection failed" , "ConnectAsync");
                    AbnormalSystemResponse(AbnormalSystemError.NoResponseFromPrinter, device);
                    await DeviceAccess.UnpairAllAbnormallyPairedDevicesAsync();
                    return false; // Connection failed
                }

                // Stored before EnableNotification, which reads connectedDevice rather than taking
                // a parameter.
                connectedDevice = connectTask.Result;

                // The overall result is whether notifications could be enabled; EnableNotification
                // reports its own failures through AbnormalSystemResponse.
                return await EnableNotification();

            }
            catch (Exception ex)
            {
                RalvaVo.Error("Exception in ConnectAsync: " + ex.Message, "ConnectAsync");
                AbnormalSystemResponse(AbnormalSystemError.NoResponseFromPrinter, device);
                return false;
            }
        }

        /// <summary>
        /// Synchronous: the calling thread blocks until printer information arrives or
        /// s_ResponseTimeInterval passes, and connectResponse is only called on success.
        /// </summary>
        public static void GetPrinterInformation(ConnectionResponse connectResponse)
        {
            // A fresh event is created per call; the request thread is expected to Set it once the
            // printer information is in StateManager. Until then the calling thread blocks, for at
            // most s_ResponseTimeInterval; without an answer the printer is reported as silent.
            autoResetEvent = new AutoResetEvent(false);
            // The request runs on its own thread so this thread is free to wait on the event.
            Thread deviceInformationRequest = new Thread(() => DataAccess.SendDeviceInformationAcquisitionRequest(DeviceInformationPayLoad.ManufactureName));
            deviceInformationRequest.Start();
            if (!autoResetEvent.WaitOne(CommonConstants.s_ResponseTimeInterval))
            {
                RalvaVo.Error("Printer information was not received.", "GetPrinterInformation");
                AbnormalSystemResponse(AbnormalSystemError.NoResponseFromPrinter, StateManager.bluetoothDeviceDto);
                return;
            }

             // The callback gets the device stored by EnableNotification, so a successful connect
             // must come before this call.
             connectResponse(StateManager.bluetoothDeviceDto);

             RalvaVo.Debug("Printer informtion fetch completed" , "GetPrinterInformation" );
        }

        /// <summary>
        /// Disconnects and removes the currently connected Bluetooth device.
        /// </summary>
        public static bool Disconnect()
        {
            // Both the stored device and its DeviceInformation must be present, or nothing is
            // removed and false is returned.
            if (StateManager.bluetoothDeviceDto == null)
            {
                RalvaVo.Error("Device disconnection failed due to Null value in bluetoothDeviceDto" , "Disconnect");
                return false;
            }
            if (StateManager.bluetoothDeviceDto.DeviceInformation == null) {
                RalvaVo.Error("Device disconnection failed due to Null value in bluetoothDeviceDto.DeviceInformation", "Disconnect");
                return false;
            }
            // The removal is started without awaiting it, so true means the request was issued,
            // not that it finished; the stored device in StateManager is not cleared here.
            DeviceAccess.DisconnectAndRemoveDeviceAsync(StateManager.bluetoothDeviceDto.DeviceInformation);
            RalvaVo.Debug("Device disconnected successfully.", "Disconnect");
            return true;
        }

        public static void StopDeviceWatcher()
        {
            // Stops the search that StartSearchBluetoothDevices started on the shared watcher
            // service.
            bluetoothDeviceWatcherService.StopDeviceWatcher();
            RalvaVo.Debug("Device searching completed" , "StopDeviceWatcher");
        }

        public static void PrintImage(PrintRequestDto printRequestDTO, PrintImageResponse printImageResponse)
        {
            // A new PrintService is created for each print request; the response callback is
            // handed straight through.
            PrintService printManager = new PrintService();
            printManager.PrintImage(printRequestDTO, printImageResponse);
        }

        public static VersionCheckResult CheckVersionInfo()
        {
            RalvaVo.Debug("Check firmware version compatibility", "CheckVersionInfo");
            // The result is returned synchronously to the caller.
            return DeviceInfoService.CheckVersionInfoAsync();
        }

        /// <summary>
        /// Returns None when no earlier connection was recorded, Connected after a full reconnect
        /// with notifications, and Error for every other outcome, exceptions included; the callback
        /// is only invoked on Connected.
        /// </summary>
        public static async Task<DeviceConnectionStatus> VerifyAndConnectPreviousDevice(PreviousDeviceConnectionResponse connectionResponse)
        {
            try
            {

                // Stored before any check, so the callback is replaced even when the method
                // returns None or Error.
                previousDeviceConnectionResponse = connectionResponse;

                if (StateManager.IsPrinterDeviceConnected == false)
                {
                    RalvaVo.Debug("There is no previously connected device.", "VerifyAndConnectPreviousDevice");
                    return DeviceConnectionStatus.PreviousDeviceConnectionStatusNone;
                }

                if (!string.IsNullOrEmpty(StateManager.BluetoothDeviceId))
                {
                    // Looks for the stored device id among devices currently paired for Bluetooth
                    // LE.
                    var devicesInformation = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
                    var pairedDeviceinformation = devicesInformation.FirstOrDefault(x => x.Id == StateManager.BluetoothDeviceId);

                    // If device is still paired
                    if (pairedDeviceinformation != null)
                    {
                        // Disconnect and unpair the previous device
                        RalvaVo.Debug("Unpairing device.", "VerifyAndConnectPreviousDevice");
                        // A device that is still paired is not reconnected: it is removed without
                        // awaiting, the saved state is cleared and Error is returned. A reconnect
                        // is only tried when the stored id is empty or the device is no longer
                        // paired.
                        DeviceAccess.DisconnectAndRemoveDeviceAsync(pairedDeviceinformation);
                        StateManager.BluetoothDeviceId = "";
                        StateManager.IsPrinterDeviceConnected = false;
                        RalvaVo.Debug("Updating StateManager due to invalid connection." , "VerifyAndConnectPreviousDevice");

                        return DeviceConnectionStatus.PreviousDeviceConnectionStatusError;
                    }
                }

                var connectTask = DeviceAccess.ConnectPreviouslyConnectedDevice();

                // Same timeout race as ConnectAsync, but a timeout here is only logged and not
                // reported through AbnormalSystemResponse.
                if (await Task.WhenAny(connectTask, Task.Delay(CommonConstants.s_ConnectionTimeout)) != connectTask)
                {
                    RalvaVo.Debug("Connection timeout.", "VerifyAndConnectPreviousDevice");
                    return DeviceConnectionStatus.PreviousDeviceConnectionStatusError;
                }


                connectedDevice = connectTask.Result;

                // Same connected-state test that EnableNotification applies; failing it skips the
                // subscription.
                if (connectedDevice == null || connectedDevice?.BluetoothLEDevice == null || connectedDevice?.BluetoothLEDevice?.ConnectionStatus != BluetoothConnectionStatus.Connected)
                {
                    RalvaVo.Debug("Device connection failed.", "VerifyAndConnectPreviousDevice");
                    return DeviceConnectionStatus.PreviousDeviceConnectionStatusError;
                }

                // On failure EnableNotification has already reported NoResponseFromPrinter.
                bool isSubscribed = await EnableNotification();

                if (isSubscribed == false)
                {
                    return DeviceConnectionStatus.PreviousDeviceConnectionStatusError;
                }
               

                RalvaVo.Debug("Device connected successfully.", "VerifyAndConnectPreviousDevice");
                previousDeviceConnectionResponse(connectedDevice);


                return DeviceConnectionStatus.PreviousDeviceConnectionStatusConnected;
            }
            catch (Exception ex)
            {
                RalvaVo.Error("Exception in VerifyAndConnectPreviousDevice: " + ex.Message, "VerifyAndConnectPreviousDevice");
                return DeviceConnectionStatus.PreviousDeviceConnectionStatusError;
            }

        }

        /// <summary>
        /// Shared final step of both connect paths: it needs connectedDevice to be set and
        /// connected, attaches the status handler, enables data notifications and, on success,
        /// stores the device and ensures the watcher thread runs.
        /// </summary>
        private static async Task<bool> EnableNotification()
        {
            if (connectedDevice != null && connectedDevice?.BluetoothLEDevice != null && connectedDevice?.BluetoothLEDevice?.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                var bluetoothLEDevice = connectedDevice.BluetoothLEDevice;
                // Attached before notifications are enabled, so a drop during the subscription is
                // still seen; each call adds the handler again to this device object.
                bluetoothLEDevice.ConnectionStatusChanged += BluetoothLEDevice_ConnectionStatusChanged;
                if (await DataAccess.EnableNotification(connectedDevice))
                {

                    RalvaVo.Debug("Subscribed for getting notifications.", "EnableNotification");
                    // Only after notifications succeed is the device marked as connected and
                    // stored in StateManager, which GetPrinterInformation and Disconnect read.
                    connectedDevice.IsPrinterDriverConnected = true;
                    StateManager.bluetoothDeviceDto = connectedDevice;

                    // Set before the thread starts so the watcher's loop condition holds when it
                    // first checks.
                    StateManager.IsDeviceInformationWatcherStarted = true;
                    // A watcher still running from an earlier connection goes on for this one.
                    if (DeviceInformationReader == null || !DeviceInformationReader.IsAlive)
                    {
                        DeviceInformationReader = new Thread(() => DeviceInformationWatcher());
                        DeviceInformationReader.Start();
                    }

                    return true;

                }
                else
                {
                    RalvaVo.Error("Failed to subscribe the notification event handler." + AbnormalSystemError.NoResponseFromPrinter.ToString(), "EnableNotification");
                    // Both failure branches report NoResponseFromPrinter with connectedDevice,
                    // which can be null in the branch below.
                    AbnormalSystemResponse(AbnormalSystemError.NoResponseFromPrinter, connectedDevice);
                    return false;
                }
            }
            else
            {
                RalvaVo.Error("Failed to connect with device." + AbnormalSystemError.NoResponseFromPrinter.ToString(), "EnableNotification");
                AbnormalSystemResponse(AbnormalSystemError.NoResponseFromPrinter, connectedDevice);
                return false;
            }
        }
                

        /// <summary>
        /// Cancels the print process.
        /// </summary>
        public static void CancelPrintProcess(PrintImageResponse printImageResponse)
        {
            RalvaVo.Debug("CancelPrint invoked" , "CancelPrintProcess");
            // Cancellation goes through the static task-state path of PrintService, not through a
            // new instance.
            PrintService.ProcessPrintTask(PrintTasksState.PrintImageDownloadCancel, printImageResponse);

        }

        /// <summary>
        /// Reports a lost link with the current printer; when the device id also matches, stray
        /// pairings are cleared and the print flag is reset first.
        /// </summary>
        private static void BluetoothLEDevice_ConnectionStatusChanged(BluetoothLEDevice bluetoothLEDevice, object args)
        {
            RalvaVo.Debug("Connection status changed to " + bluetoothLEDevice.ConnectionStatus.ToString(), "BluetoothLEDevice_ConnectionStatusChanged");

            // Only status changes from the current device that leave the Connected state are
            // handled. Events from an earlier device object, or a reconnect, are ignored. Until
            // notifications are enabled the stored device is not set, and the device being
            // connected stands for it.
            BluetoothDeviceDto currentDevice = StateManager.bluetoothDeviceDto ?? connectedDevice;
            if (currentDevice?.BluetoothLEDevice == bluetoothLEDevice && bluetoothLEDevice.ConnectionStatus != BluetoothConnectionStatus.Connected) 
            {
                if (currentDevice.Id == bluetoothLEDevice.DeviceId)
                {
                    // Blocks the event thread until the unpairing finishes, so the error below is
                    // raised only after cleanup.
                    Task.Run(() => DeviceAccess.UnpairAllAbnormallyPairedDevicesAsync()).Wait();
                    if (DataAccess.IsPrintNotification)
                    {
                        DataAccess.IsPrintNotification = false;
                    }
                }

                // PrinterDisconnected is raised whenever the device object matched and left the
                // Connected state, even if the id check above failed.
                AbnormalSystemResponse(AbnormalSystemError.PrinterDisconnected, currentDevice);
            }
        }

        /// <summary>
        /// Moving to background or closed stops the watcher loop; returning to the foreground does
        /// not restart it, only EnableNotification does.
        /// </summary>
        public static void SetApplicationBleState(ApplicationState state)
        {
            StateManager.s_ApplicationState = state;

            if (StateManager.s_ApplicationState == ApplicationState.BackgroundState || StateManager.s_ApplicationState == ApplicationState.ApplicationClosed) {

                StateManager.IsDeviceInformationWatcherStarted = false;
            }
        }

        public static async Task UnpairAbnormallyPairedDevices(string deviceFilterValue)
        {
            StateManager.DeviceFilterValue = deviceFilterValue;
            await DeviceAccess.UnpairAllAbnormallyPairedDevicesAsync();
        }

        public static async Task EnableNotificationForPCBluetoothStatus()
        {
            var radios = await Radio.GetRadiosAsync();
            // When no Bluetooth radio exists, the subscription on the next line throws, which
            // InitializeBLE catches and logs.
            var bluetooth = radios.FirstOrDefault(radio => radio.Kind == RadioKind.Bluetooth);
            s_Radio = bluetooth;

            // Radio state changes from now on go to BluetoothSettings_StateChanged.
            bluetooth.StateChanged += BluetoothSettings_StateChanged;
            RalvaVo.Debug("Subscribed to get PC bluetooth settings state change notification." , "EnableNotificationForPCBluetoothStatus");
        }

        /// <summary>
        /// Each outer pass sends one support-info request, then waits in one-second steps until
        /// ApplicationStateCheckInterval milliseconds have passed. With an interval of 5000 the
        /// inner loop runs five times, counter 1000 to 5000, reporting film count after each sleep,
        /// then the request is sent again.
        /// </summary>
        public static void DeviceInformationWatcher()
        {
            try
            {
                RalvaVo.Debug("Device information watcher thread started...", "DeviceInformationWatcher");

                int intervalCounter = 0;

                while (StateManager.IsDeviceInformationWatcherStarted)
                {
                    DataAccess.SendSupportInfoRequest(SidTypeCode.SupportFunctionInfo);

                    while (intervalCounter < CommonConstants.ApplicationStateCheckInterval)
                    {
                        intervalCounter = intervalCounter + 1000;
                        Thread.Sleep(1000);
                        // Background or closed state ends the wait within about a second, without
                        // sending the film count for that step.
                        if (StateManager.s_ApplicationState == ApplicationState.ApplicationClosed || StateManager.s_ApplicationState == ApplicationState.BackgroundState)
                        {
                            RalvaVo.Debug("Exit request from Device Info watcher exit inner loop", "DeviceInformationWatcher");
                            break;
                        }
                        // If the stored device, its printer info or FilmRemaining is null, .Value
                        // throws and the catch below ends the watcher thread.
                        CartridgeReloadResponse((StateManager.bluetoothDeviceDto?.PrinterInfo?.FilmRemaining).Value);
                    }

                    // Repeats the state check so the break above also leaves the outer loop
                    // instead of sending another request.
                    if (StateManager.s_ApplicationState == ApplicationState.BackgroundState || StateManager.s_ApplicationState == ApplicationState.ApplicationClosed) {
                        break;
                    }

                    // Reset so the next pass waits the full interval again.
                    intervalCounter = 0;
                }
            }
            catch(Exception ex)
            {
                // Any exception ends the thread; DeviceInformationReader is then no longer alive,
                // so the next successful EnableNotification starts a new watcher.
                RalvaVo.Error("Exception in DeviceInformationWatcher: " + ex.Message, "DeviceInformationWatcher");
            }
        }
    }
}
