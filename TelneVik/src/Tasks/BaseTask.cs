using System;
using TelneVik.Core.Data;
using TelneVik.Interfaces;
using Utils;

namespace TelneVik.Tasks
{
    /// <summary>
    /// Base implementation for BLE tasks providing common functionality
    /// </summary>
    public abstract class BaseTask : IBleTask
    {
        /// <summary>
        /// Task type identifier
        /// </summary>
        public abstract TaskType Type { get; }

        /// <summary>
        /// Default timeout in milliseconds (15 seconds)
        /// </summary>
        public virtual int TimeoutMs => 15000;

        /// <summary>
        /// Indicates if the task has finished execution
        /// </summary>
        public bool IsFinished { get; private set; }

        /// <summary>
        /// Indicates if the task completed successfully
        /// </summary>
        public bool IsSuccess { get; private set; }

        /// <summary>
        /// Most recent response received (null until a response arrives)
        /// </summary>
        public BleResponse LastResponse { get; private set; }

        private ITaskListener _listener;

        /// <summary>
        /// Sets the listener for task events
        /// </summary>
        public void SetListener(ITaskListener listener)
        {
            _listener = listener;
        }


        /// <summary>
        /// Starts task execution
        /// </summary>
        public void Start()
        {
            // A finished task cannot be restarted, so Start after completion sends nothing.
            if (IsFinished)
            {
                return;
            }

            OnStart();
        }

        /// <summary>
        /// Called when task should start (implement in derived classes)
        /// </summary>
        protected abstract void OnStart();

        /// <summary>
        /// Sends a request through the task listener
        /// </summary>
        /// <param name="request">Request to send</param>
        protected void SendRequest(BleRequest request)
        {
            // Throws even when no listener is set, so a null request is caught before the listener
            // check.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Notify listener that request should be sent
            _listener?.OnTaskRequestSend(this, request);
        }

        /// <summary>
        /// Handles BLE response for this task
        /// </summary>
        /// <param name="response">Received BLE response</param>
        public void HandleResponse(BleResponse response)
        {
            // Responses arriving after completion are ignored and do not replace LastResponse.
            if (IsFinished)
            {
                return;
            }

            LastResponse = response;

            // A false return keeps the task open for a further response, which multi-step tasks
            // use to chain requests.
            if (OnResponse(response))
            {
                // This passes the response to Finish, which stores it again as LastResponse.
                Finish(true, response);
            }
        }

        /// <summary>
        /// Handles timeout for this task
        /// </summary>
        public void HandleTimeout()
        {
            if (IsFinished)
            {
                return;
            }

            // The subclass hook runs first, then the listener, and only then the task is marked
            // finished, so both still see IsFinished as false.
            OnTimeout();
            _listener?.OnRequestTimeout(this);
            // This clears LastResponse to null even if an earlier response had arrived.
            Finish(false, null);
        }

        /// <summary>
        /// Handles connection lost event
        /// </summary>
        public void HandleConnectionLost()
        {
            if (IsFinished)
            {
                return;
            }

            // Same order as the timeout path: hook, listener, then finish with a null response.
            OnConnectionLost();
            _listener?.OnConnectionLost(this);
            Finish(false, null);
        }

        /// <summary>
        /// Called when response is received (implement in derived classes)
        /// </summary>
        /// <returns>True to finish task successfully, false to continue waiting</returns>
        protected abstract bool OnResponse(BleResponse response);

        /// <summary>
        /// Called when timeout occurs (implement in derived classes)
        /// </summary>
        protected virtual void OnTimeout()
        {
            // Default: do nothing
        }

        /// <summary>
        /// Called when connection is lost (implement in derived classes)
        /// </summary>
        protected virtual void OnConnectionLost()
        {
            // Default: do nothing
        }

        /// <summary>
        /// Completes the task with specified result
        /// </summary>
        /// <param name="success">Whether task was successful</param>
        /// <param name="response">Optional response</param>
        protected void Finish(bool success, BleResponse response)
        {
            // This guard makes completion happen at most once, so the listener gets exactly one
            // OnTaskFinished.
            if (IsFinished)
            {
                return;
            }

            // The flags are set before the listener runs, so a listener reading IsFinished or
            // IsSuccess sees the final values.
            IsFinished = true;
            IsSuccess = success;
            LastResponse = response;

            // Notify listener
            _listener?.OnTaskFinished(this, success, response);
        }
    }
}
