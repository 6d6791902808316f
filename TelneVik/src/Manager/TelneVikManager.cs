/*
 * Runs one printer session on top of the library's parts. The constructor builds a connection, a
 * communication service over it and a sequential task runner over that, forwards their events and
 * starts watching the PC's Bluetooth radio. Requests run as BaseTasks through ExecuteTask, which
 * remembers an unfinished task so an unexpected disconnect can tell it. ExecuteTaskAsync waits for
 * that task's TaskCompleted with a timeout, and the Get and Print methods read the task's fetched
 * data afterward. Polling repeats the printer information read on a cancellable loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using TelneVik.Core.Communication;
using TelneVik.Core.Connection;
using TelneVik.Core.Data;
using TelneVik.Core.System;
using TelneVik.Interfaces;
using TelneVik.Tasks;
using Logger;

namespace TelneVik.Manager
{
    /// <summary>
    /// Joins the library's parts into one printer session: discovery, pairing and connection,
    /// the sequential task runner, status polling and the PC's Bluetooth radio state.
    /// </summary>
    public class TelneVikManager : ITelneVikManager
    {
        /// <summary>
        /// Time between two printer information reads while polling.
        /// </summary>
        private const int PollingIntervalMs = 3000;

        private readonly BleDeviceDiscoveryService _discoveryService;
        private readonly BluetoothLeConnection _connection;
        /// <summary>
        /// The communication service sends over _connection, and the sequential manager runs tasks
        /// through the communication service.
        /// </summary>
        private readonly BleCommunicationService _communicationService;
        private readonly SequentialBleManager _sequentialManager;
        private readonly PcBluetoothStateChecker _bluetoothStateChecker;

        /// <summary>
        /// The task the sequential manager runs, told when the link drops; null when idle.
        /// </summary>
        private BaseTask _runningTask;
        /// <summary>
        /// Non-null exactly while polling is started; IsPollingRunning reads it, and StartPolling
        /// uses it to refuse a second loop.
        /// </summary>
        private CancellationTokenSource _pollingCancellation;
        private bool _disposed;

        public event Action<ConnectionState>? ConnectionStateChanged;
        public event Action<TaskType, bool, BleResponse?>? TaskCompleted;
        public event Action<string>? ErrorOccurred;
        public event Action<string>? BluetoothStateOff;
        public event Action<BleDeviceDto>? DeviceDiscovered;
        public event Action<BleDeviceDto>? DeviceRemoved;
        public event Action<byte[]>? DataReceived;
        public event Action<BleDeviceDto> ConnectionLost;
        public event Action<PrinterInfo>? PrinterInfoUpdated;
        public event Action<PrintResult>? PrintProgressChanged;
        public event Action<PrinterInfo>? PrinterInfoWhilePrintInProgress;

        public TelneVikManager()
        {
            _discoveryService = new BleDeviceDiscoveryService();
            _connection = new BluetoothLeConnection();
            _communicationService = new BleCommunicationService(_connection);
            _sequentialManager = new SequentialBleManager(_communicationService);
            _bluetoothStateChecker = new PcBluetoothStateChecker();

            // The lambdas look up outward subscribers at the moment each event fires, so handlers
            // added after construction are reached.
            _discoveryService.DeviceFound += device => DeviceDiscovered?.Invoke(device);
            _discoveryService.DeviceRemoved += device => DeviceRemoved?.Invoke(device);
            _discoveryService.DiscoveryError += message => ErrorOccurred?.Invoke(message);

            _connection.StateChanged += state => ConnectionStateChanged?.Invoke(state);
            _connection.DataReceived += data => DataReceived?.Invoke(data);
            _connection.ErrorOccurred += message => ErrorOccurred?.Invoke(message);
            _connection.UnexpectedDisconnect += OnUnexpectedDisconnect;

            _sequentialManager.TaskCompleted += OnTaskCompleted;
            _sequentialManager.TaskError += message => ErrorOccurred?.Invoke(message);

            _bluetoothStateChecker.BluetoothRadioTurnedOff += message => BluetoothStateOff?.Invoke(message);
            // Radio monitoring starts without being awaited; the task is discarded, so its outcome
            // is not seen here.
            _ = _bluetoothStateChecker.StartMonitoringAsync();
        }

        public ConnectionState ConnectionState => _connection.CurrentState;

        public bool IsBusy => _sequentialManager.IsBusy;

        public bool IsConnected => _connection.CurrentState == ConnectionState.Connected;

        public bool IsDiscovering => _discoveryService.IsDiscovering;

        public bool IsPollingRunning => _pollingCancellation != null;

        #region Connection

        public Task<bool> ConnectAsync(BluetoothLEDevice device, int timeoutMs = 10000)
        {
            return _connection.ConnectAsync(device, timeoutMs);
        }

        public Task DisconnectAsync()
        {
            return _connection.DisconnectAsync();
        }

        /// <summary>
        /// The default allows 120 000 ms, two minutes, for looking up, pairing and connecting
        /// together.
        /// </summary>
        public async Task<bool> PairAndConnectAsync(BleDeviceDto device, int timeoutMs = 120_000)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            Task<bool> pairAndConnect = PairAndConnectCoreAsync(device);
            // If the delay wins, false is returned, but the pairing task is not cancelled and
            // keeps running; its later result is ignored.
            if (await Task.WhenAny(pairAndConnect, Task.Delay(timeoutMs)) != pairAndConnect)
            {
                RalvaVo.Error($"[TelneVikManager] Pairing and connecting to {device.Name} timed out", nameof(PairAndConnectAsync));
                return false;
            }
            // The task has finished; awaiting it yields its bool or rethrows its exception.
            return await pairAndConnect;
        }

        /// <summary>
        /// Each step needs the one before: device information, then pairing, then a connected
        /// BluetoothLEDevice, then the library's connection over it. The first failure logs and
        /// returns false.
        /// </summary>
        private async Task<bool> PairAndConnectCoreAsync(BleDeviceDto device)
        {
            DeviceInformation deviceInfo = await BlePairingService.GetDeviceInformationAsync(device);
            if (deviceInfo == null)
            {
                RalvaVo.Error($"[TelneVikManager] No device information for {device.Name}", nameof(PairAndConnectAsync));
                return false;
            }

            if (!await BlePairingService.EnsurePairedAsync(deviceInfo))
            {
                RalvaVo.Error($"[TelneVikManager] Pairing with {device.Name} failed", nameof(PairAndConnectAsync));
                return false;
            }

            BluetoothLEDevice connectedDevice = await BlePairingService.CreateConnectedDeviceAsync(deviceInfo);
            if (connectedDevice == null)
            {
                RalvaVo.Error($"[TelneVikManager] {device.Name} did not connect", nameof(PairAndConnectAsync));
                return false;
            }

            return await _connection.ConnectAsync(connectedDevice);
        }

        private void OnUnexpectedDisconnect(BleDeviceDto device)
        {
            RalvaVo.Error($"[TelneVikManager] Connection lost: {device}", nameof(OnUnexpectedDisconnect));
            // The tracked task hears of the loss before ConnectionLost reaches subscribers; with
            // no tracked task, only the event is raised.
            _runningTask?.HandleConnectionLost();
            ConnectionLost?.Invoke(device);
        }

        #endregion

        #region Device Discovery

        public async Task StartDiscovery(string deviceFilter = "")
        {
            // With the radio off, discovery is not started, and BluetoothStateOff carries the
            // checker's off message instead.
            if (!await PcBluetoothStateChecker.IsBluetoothRadioOnAsync())
            {
                RalvaVo.Warn("[TelneVikManager] Bluetooth radio is off; discovery not started", nameof(StartDiscovery));
                BluetoothStateOff?.Invoke(PcBluetoothStateChecker.BluetoothOffMessage);
                return;
            }

            _discoveryService.StartDiscovery(deviceFilter);
        }

        public void StopDiscovery()
        {
            _discoveryService.StopDiscovery();
        }

        #endregion

        #region Polling

        /// <summary>
        /// Reads the printer information at once and then every PollingIntervalMs, skipping a read
        /// while no printer is connected or a task runs.
        /// </summary>
        public void StartPolling()
        {
            // A second call while polling does nothing, so only one loop runs.
            if (_pollingCancellation != null)
            {
                return;
            }

            _pollingCancellation = new CancellationTokenSource();
            _ = PollAsync(_pollingCancellation.Token);
        }

        public void StopPolling()
        {
            // The field is cleared before cancelling, so IsPollingRunning is false at once and a
            // following StartPolling makes a new source.
            CancellationTokenSource cancellation = _pollingCancellation;
            _pollingCancellation = null;
            cancellation?.Cancel();
        }

        private async Task PollAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // A skipped read still waits the full interval: while disconnected or busy,
                    // the loop only sleeps.
                    if (IsConnected && !IsBusy)
                    {
                        await GetPrinterInfoAsync();
                    }
                    // Cancelling during the delay throws TaskCanceledException, an
                    // OperationCanceledException, which the catch below turns into a normal end; a
                    // cancel between reads is seen at the loop check.
                    await Task.Delay(PollingIntervalMs, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                RalvaVo.Debug("[TelneVikManager] Polling stopped", nameof(PollAsync));
            }
        }

        #endregion

        #region Task Execution

        public bool ExecuteTask(IBleTask task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            if (!(task is BaseTask baseTask))
            {
                throw new ArgumentException("Tasks must derive from BaseTask", nameof(task));
            }
            // A task the sequential manager does not accept is not tracked, and the call returns
            // false.
            if (!_sequentialManager.ExecuteTask(baseTask))
            {
                return false;
            }

            // A finished task needs no word of a lost link.
            if (!baseTask.IsFinished)
            {
                // Only one task is tracked; an accepted unfinished task replaces the previous
                // reference.
                _runningTask = baseTask;
            }
            return true;
        }

        public async Task<(bool Success, BleResponse? Response)> ExecuteTaskAsync(IBleTask task, int timeoutMs = 30000)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // TaskCompleted handler that sets the result.
            var completion = new TaskCompletionSource<(bool, BleResponse)>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<BaseTask, bool, BleResponse> onCompleted = (finishedTask, success, response) =>
            {
                // The handler sees every completed task; the reference check picks out this one,
                // and TrySetResult ignores a second completion.
                if (finishedTask == task)
                {
                    completion.TrySetResult((success, response));
                }
            };

            // Subscribed before ExecuteTask, so a task that completes during that call is still
            // caught.
            _sequentialManager.TaskCompleted += onCompleted;
            try
            {
                if (!ExecuteTask(task))
                {
                    return (false, null);
                }

                // With the 30 000 ms default, a task still running after 30 s is timed out, and
                // the call returns (false, null).
                if (await Task.WhenAny(completion.Task, Task.Delay(timeoutMs)) != completion.Task)
                {
                    RalvaVo.Error($"[TelneVikManager] {task.Type} did not finish within {timeoutMs}ms", nameof(ExecuteTaskAsync));
                    // Ends the task so the sequential manager takes the next one.
                    task.HandleTimeout();
                    return (false, null);
                }
                return await completion.Task;
            }
            finally
            {
                // Unsubscribes on every path, including the early return, the timeout and
                // exceptions.
                _sequentialManager.TaskCompleted -= onCompleted;
            }
        }

        private void OnTaskCompleted(BaseTask task, bool success, BleResponse response)
        {
            // Clears the tracked task only when it is the one that finished, leaving a newer
            // tracked task in place.
            if (_runningTask == task)
            {
                _runningTask = null;
            }
            TaskCompleted?.Invoke(task.Type, success, response);
        }

        public async Task<(bool Success, DeviceInfo? DeviceInfo)> GetDeviceInfoAsync(int timeoutMs = 10000)
        {
            var task = new GetDeviceInfoTask();
            var (success, _) = await ExecuteTaskAsync(task, timeoutMs);
            // FetchedInfo is read only on success; otherwise null is returned.
            return (success, success ? task.FetchedInfo : null);
        }

        public async Task<(bool Success, FunctionVersionInfo? Response)> GetFunctionVersionInfo(int timeoutMs = 10000)
        {
            var task = new GetFunctionVersionInfoTask();
            var (success, _) = await ExecuteTaskAsync(task, timeoutMs);
            return (success, success ? task.FetchedFunctionVersionInfo : null);
        }

        public async Task<(bool Success, PrinterInfo? PrinterInfo)> GetPrinterInfoAsync(int timeoutMs = 10000)
        {
            var task = new GetPrinterInfoTask();
            var (success, _) = await ExecuteTaskAsync(task, timeoutMs);
            if (!success)
            {
                return (false, null);
            }

            // Subscribers hear every successful read, including the polling loop's, before the
            // caller gets it.
            PrinterInfoUpdated?.Invoke(task.FetchedInfo);
            return (true, task.FetchedInfo);
        }

        public async Task<(bool Success, PrintResult? PrintResult)> PrintImageAsync(PrintRequest request, int timeoutMs = 360_000)
        {
            var task = new StartPrintTask(request);
            // Progress handlers are attached before the task runs, so the first update is
            // forwarded.
            task.ProgressChanged += result => PrintProgressChanged?.Invoke(result);
            task.PrinterInfoWhilePrintInProgress += info => PrinterInfoWhilePrintInProgress?.Invoke(info);

            var (success, _) = await ExecuteTaskAsync(task, timeoutMs);
            // The default allows 360 000 ms, six minutes. The result is true only when the task
            // succeeded and the printer's PrintResult reports success; the PrintResult is returned
            // either way.
            return (success && task.PrintResult.Success, task.PrintResult);
        }

        #endregion

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Polling and discovery stop first so no new reads start; then the radio checker is
            // disposed, the link is closed, and the communication service over it is disposed
            // last.
            StopPolling();
            StopDiscovery();
            _bluetoothStateChecker.Dispose();
            // Running DisconnectAsync on a pool thread keeps its continuations off the caller's
            // synchronization context, so blocking with Wait from the UI thread does not wait on
            // itself.
            Task.Run(() => _connection.DisconnectAsync()).Wait();
            _communicationService.Dispose();
        }
    }
}
