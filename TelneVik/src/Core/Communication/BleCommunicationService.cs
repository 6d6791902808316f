/*
 * Sends framed requests over a Bluetooth connection and pairs each one with its reply by service
 * identifier. SendRequestAsync stores a completion source under the request's service id, sends
 * the built bytes and waits. OnDataReceived, fed by the connection's DataReceived event, rebuilds
 * replies through BleDataHandler and completes the matching source. OnConnectionError faults every
 * waiting request at once. Only one request per service id may be outstanding, and all three paths
 * share the pending table.
 */
using TelneVik.Core.Connection;
using TelneVik.Core.Data;
using TelneVik.Utils;
using Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVik.Core.Communication
{
    /// <summary>
    /// Interface pro bezdrátovou komunikační vrstvu.
    /// </summary>
    public interface IBleCommunicationService
    {
        Task<BleResponse> SendRequestAsync(BleRequest request, int timeoutMs);
    }

    /// <summary>
    /// Služba pro bezdrátovou komunikaci s requesty a responses.
    /// </summary>
    public class BleCommunicationService : IBleCommunicationService
    {
        private readonly IBluetoothConnection _connection;
        /// <summary>
        /// Replies are routed to callers by service id alone. An entry lives from just before
        /// sending until SendRequestAsync returns or throws.
        /// </summary>
        private readonly Dictionary<BleServiceIdentifier, TaskCompletionSource<BleResponse>> _pendingRequests;
        /// <summary>
        /// Holds partial bytes between DataReceived events, so it must see every chunk of this
        /// connection in order.
        /// </summary>
        private BleDataHandler _dataHandler;

        /// <summary>
        /// Static, so subscribers get data raised through RaiseOnRawDataReceived from any caller,
        /// with no service instance involved.
        /// </summary>
        public static event Action<byte[]> OnRawDataReceived;

        public static void RaiseOnRawDataReceived(byte[] data)
        {
            OnRawDataReceived?.Invoke(data);
        }

        public BleCommunicationService(IBluetoothConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _pendingRequests = new Dictionary<BleServiceIdentifier, TaskCompletionSource<BleResponse>>();
            _dataHandler = new BleDataHandler();
            // These handlers stay attached until Dispose detaches them.
            _connection.DataReceived += OnDataReceived;
            _connection.ErrorOccurred += OnConnectionError;
        }

        public async Task<BleResponse> SendRequestAsync(BleRequest request, int timeoutMs)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            BleServiceIdentifier serviceId = request.ServiceId;

            // A second request with the same service id could not be told apart on reply, so it is
            // refused while the first is outstanding.
            if (_pendingRequests.ContainsKey(serviceId))
            {
                throw new InvalidOperationException($"Request for {serviceId} already pending");
            }

            byte[] data = request.Build();
            TaskCompletionSource<BleResponse> tcs = new TaskCompletionSource<BleResponse>();
            // Registered before sending, so a reply that arrives while SendDataAsync is still
            // running finds its entry.
            _pendingRequests[serviceId] = tcs;

            try
            {
                bool sent = await _connection.SendDataAsync(data);
                if (!sent)
                {
                    throw new InvalidOperationException("Failed to send data to device");
                }
                // The timeout starts only after a successful send. When it fires, the registration
                // cancels the source, the await throws OperationCanceledException, and that is
                // turned into a TimeoutException.
                using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
                using (cts.Token.Register(() => tcs.TrySetCanceled()))
                {
                    try
                    {
                        BleResponse response = await tcs.Task.ConfigureAwait(false);
                        RalvaVo.Debug($"[Communication] Response received: {response}", nameof(SendRequestAsync));
                        return response;
                    }
                    catch (OperationCanceledException)
                    {
                        RalvaVo.Error($"[Communication] Request timeout for {request}", nameof(SendRequestAsync));
                        throw new TimeoutException($"No response received within {timeoutMs}ms");
                    }
                }
            }
            finally
            {
                // Runs on success, timeout, send failure and connection error alike. After
                // OnConnectionError has cleared the table, removing the key does nothing.
                _pendingRequests.Remove(serviceId);
            }
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.DataReceived -= OnDataReceived;
                _connection.ErrorOccurred -= OnConnectionError;
            }
        }

        private void OnDataReceived(byte[] data)
        {
            if (data == null || data.Length == 0) return;

            string hex = BitConverter.ToString(data).Replace("-", " ");
            RalvaVo.Info($"[Communication] Received --> {data.Length} bytes: {hex}", nameof(OnDataReceived));

            try
            {
                List<byte[]> completeResponses = _dataHandler.ProcessReceivedData(data);

                foreach (byte[] responseData in completeResponses)
                {
                    BleResponse response = new BleResponse(responseData);

                    // Failed responses complete nothing, so a request waiting on one ends only by
                    // timeout or connection error.
                    if (response.Status != BleResponseStatus.OK)
                    {
                        RalvaVo.Error($"[Communication] Invalid response: {response.Status} - {response.ErrorMessage}", nameof(OnDataReceived));
                        continue;
                    }

                    // Payload hex is logged only for service type code 4.
                    if (response.ServiceId.TypeCode == 4 && response.Payload != null)
                    {
                        string payloadHex = BitConverter.ToString(response.Payload).Replace("-", " ");
                        RalvaVo.Info($"[Communication] Received payload for {response.ServiceId}: {payloadHex}", nameof(OnDataReceived));
                    }

                    BleServiceIdentifier key = response.ServiceId;
                    if (_pendingRequests.TryGetValue(key, out TaskCompletionSource<BleResponse> value))
                    {
                        value.TrySetResult(response);
                        RalvaVo.Debug($"[Communication] Response matched for request: {key}", nameof(OnDataReceived));
                    }
                    else
                    {
                        RalvaVo.Warn($"[Communication] Received response for unmatched request: {key}", nameof(OnDataReceived));
                    }
                }
            }
            catch (Exception ex)
            {
                // Caught here because this runs as an event handler, so parsing errors are logged
                // instead of being raised to the connection that fired the event.
                RalvaVo.Error($"[Communication] Error processing received data: {ex.Message}", nameof(OnDataReceived));
            }
        }

        private void OnConnectionError(string errorMessage)
        {
            RalvaVo.Error($"[Communication] Connection error: {errorMessage}", nameof(OnConnectionError));
            // The values are copied and the table cleared before faulting. The awaiting
            // SendRequestAsync calls then get a plain Exception rather than a timeout, and their
            // finally blocks find nothing to remove.
            List<TaskCompletionSource<BleResponse>> pending = _pendingRequests.Values.ToList();
            _pendingRequests.Clear();
            foreach (TaskCompletionSource<BleResponse> tcs in pending)
            {
                tcs.TrySetException(new Exception($"Connection error: {errorMessage}"));
            }
        }
    }
}
