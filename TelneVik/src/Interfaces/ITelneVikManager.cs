using TelneVik.Core.Connection;
using TelneVik.Core.Data;
using TelneVik.Tasks;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace TelneVik.Interfaces
{
    /// <summary>
    /// Contract for one printer session: connection, discovery, status polling and task execution;
    /// disposing it releases the session.
    /// </summary>
    public interface ITelneVikManager : IDisposable
    {
        ConnectionState ConnectionState { get; }
        bool IsBusy { get; }
        bool IsConnected { get; }
        bool IsDiscovering { get; }

        event Action<ConnectionState>? ConnectionStateChanged;
        /// <summary>
        /// Raised once per task with its type, whether it succeeded, and the last response if one
        /// arrived.
        /// </summary>
        event Action<TaskType, bool, BleResponse?>? TaskCompleted;
        event Action<string>? ErrorOccurred;
        event Action<string>? BluetoothStateOff;
        event Action<BleDeviceDto>? DeviceDiscovered;
        event Action<BleDeviceDto>? DeviceRemoved;
        event Action<byte[]>? DataReceived;
        /// <summary>
        /// Unlike the other events this one is declared non-nullable, so subscribers receive the
        /// device whose link dropped.
        /// </summary>
        event Action<BleDeviceDto> ConnectionLost;
        event Action<PrinterInfo>? PrinterInfoUpdated;
        event Action<PrintResult>? PrintProgressChanged;        
        /// <summary>
        /// Status readings taken during an active print are reported here rather than through
        /// PrinterInfoUpdated.
        /// </summary>
        event Action<PrinterInfo>? PrinterInfoWhilePrintInProgress;

        #region Connection
        /// <summary>
        /// Takes a raw Windows Runtime device, whereas pairing takes the discovery DTO; the timeout
        /// defaults to ten seconds.
        /// </summary>
        Task<bool> ConnectAsync(BluetoothLEDevice device, int timeoutMs = 10000);
        Task DisconnectAsync();
        /// <summary>
        /// The default of two minutes leaves room for the user to confirm pairing on the system
        /// prompt.
        /// </summary>
        Task<bool> PairAndConnectAsync(BleDeviceDto device, int timeoutMs = 120_000);
        #endregion

        #region Device Discovery
        /// <summary>
        /// An empty filter is the default value.
        /// </summary>
        Task StartDiscovery(string deviceFilter = "");
        void StopDiscovery();
        #endregion

        #region Polling
        void StartPolling();
        void StopPolling();
        bool IsPollingRunning { get; }
        #endregion

        #region Task Execution
        /// <summary>
        /// Synchronous counterpart of ExecuteTaskAsync; the returned flag reports only whether the
        /// task was accepted, and its outcome arrives through TaskCompleted.
        /// </summary>
        bool ExecuteTask(IBleTask task);

        /// <summary>
        /// Completes with the task result or after timeoutMs; the default is thirty seconds.
        /// </summary>
        Task<(bool Success, BleResponse? Response)> ExecuteTaskAsync(
            IBleTask task,
            int timeoutMs = 30000);

        /// <summary>
        /// Retrieves device information such as manufacturer name, hardware/firmware revision, model number, and serial number.
        /// </summary>
        /// <param name="timeoutMs">Timeout in milliseconds. Default is 10000 ms.</param>
        /// <returns>
        /// A DeviceInfo object containing device metadata.
        /// </returns>
        Task<(bool Success, DeviceInfo? DeviceInfo)> GetDeviceInfoAsync(int timeoutMs = 10000);

        /// <summary>
        /// Retrieves printer-specific information such as film count, battery level, device state, error state, and printing option flags.
        /// </summary>
        /// <param name="timeoutMs">Timeout in milliseconds. Default is 10000 ms.</param>
        /// <returns>
        /// A tuple containing:
        /// - Success: Whether the information was successfully retrieved.
        /// - PrinterInfo: An object containing printer status and state details.
        /// </returns>
        Task<(bool Success, PrinterInfo? PrinterInfo)> GetPrinterInfoAsync(int timeoutMs = 10000);

        /// <summary>
        /// Sends an image to the printer for printing.
        /// Handles full print flow including index locking, package splitting, and completion waiting.
        /// </summary>
        /// <param name="request">
        /// The print request containing the image data, device dimensions, 
        /// density level (normal/extended), and print speed option.
        /// </param>
        /// <param name="timeoutMs">Timeout in milliseconds. Default is 360000 ms (6 minutes).</param>
        /// <returns>
        /// A task that returns a tuple indicating whether the print was successfully completed
        /// and a PrintResult object containing printing progress and completion state.
        /// </returns>
        Task<(bool Success, PrintResult? PrintResult)> PrintImageAsync(
            PrintRequest request,
            int timeoutMs = 360_000);

        /// <summary>
        /// Requests the printer's function version information such as
        /// supported commands and feature versions.
        /// </summary>
        /// <param name="timeoutMs">Timeout in milliseconds. Default is 10000 ms.</param>
        /// <returns>
        /// A tuple containing success status and the parsed <see cref="FunctionVersionInfo"/>.
        /// </returns>
        Task<(bool Success, FunctionVersionInfo? Response)> GetFunctionVersionInfo(int timeoutMs = 10000);

        #endregion
    }
}
