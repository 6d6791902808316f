using System;
using System.Threading;
using System.Threading.Tasks;
using TelneVik.Core.Communication;
using TelneVik.Core.Data;
using TelneVik.Interfaces;
using TelneVik.Tasks;
using Logger;

namespace TelneVik.Manager
{
    /// <summary>
    /// Central coordinator for sequential BLE request/response handling.
    /// Ensures only ONE BLE request is sent at a time, but allows tasks to continue
    /// processing responses asynchronously after the request is sent.
    /// </summary>
    public class SequentialBleManager : ITaskListener
    {
        /// <summary>
        /// Sends and replies go through this service; it is never null after construction.
        /// </summary>
        private readonly IBleCommunicationService _communicationService;
        
        /// <summary>
        /// The only task whose requests and replies are accepted; null when idle.
        /// </summary>
        private BaseTask _currentTask;
        /// <summary>
        /// Set when a task starts and cleared only in OnTaskFinished; a task that never reports
        /// finishing keeps the manager busy.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// One permit, so at most one SendRequestAsync is in flight at a time. Other requests wait
        /// in HandleRequestAsync rather than being rejected.
        /// </summary>
        private SemaphoreSlim _requestSemaphore = new SemaphoreSlim(1, 1);

        public event Action<BaseTask, bool, BleResponse> TaskCompleted;
        public event Action<string> TaskError;

        public SequentialBleManager(IBleCommunicationService communicationService)
        {
            _communicationService = communicationService ?? 
                throw new ArgumentNullException(nameof(communicationService));
        }

        /// <summary>
        /// Check if manager is currently processing a task
        /// </summary>
        public bool IsBusy => _isBusy;

        /// <summary>
        /// Execute a task asynchronously. Only one task can run at a time.
        /// </summary>
        public bool ExecuteTask(BaseTask task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            
            // A second task is refused rather than queued; the caller gets false and must retry
            // later.
            if (_isBusy)
            {
                RalvaVo.Warn($"[Manager] Cannot execute {task.Type} - already busy", nameof(ExecuteTask));
                return false;
            }

            // A finished task cannot start again and would never report finishing, so it is
            // refused before the manager turns busy.
            if (task.IsFinished)
            {
                RalvaVo.Warn($"[Manager] Cannot execute {task.Type} - already finished", nameof(ExecuteTask));
                return false;
            }

            // Busy state and the current task are set before Start, because Start may call
            // OnTaskRequestSend straight away, and that request is checked against _currentTask.
            _isBusy = true;
            _currentTask = task;
            task.SetListener(this);

            RalvaVo.Debug($"[Manager] Starting task: {task.Type}", nameof(ExecuteTask));
            try
            {
                task.Start();
            }
            catch (Exception ex)
            {
                // A start that throws ends the task as failed, as a failed send does, so the
                // manager is free again.
                RalvaVo.Error($"[Manager] Task start error: {ex.Message}", nameof(ExecuteTask));
                task.HandleTimeout();
            }
            return true;
        }

        /// <summary>
        /// Task requests to send a BLE request. This is called by the task when it needs to send
        /// a command to the printer. The manager will handle transmitting it and routing responses back to the task.
        /// </summary>
        public void OnTaskRequestSend(BaseTask task, BleRequest request)
        {
            if (task == null || request == null) return;
            // A stale task from an earlier run may still try to send; its requests are dropped so
            // they cannot interleave with the active task.
            if (task != _currentTask)
            {
                RalvaVo.Error("[Manager] Request from non-current task", nameof(OnTaskRequestSend));
                return;
            }

            // Handle request asynchronously with semaphore
            _ = HandleRequestAsync(task, request);
        }

        /// <summary>
        /// Called by task when it completes
        /// </summary>
        public void OnTaskFinished(BaseTask task, bool success, BleResponse response)
        {
            // Ignores finish reports from tasks that are no longer current, so a late report
            // cannot clear the state of a newer task.
            if (_currentTask != task) return;

            RalvaVo.Debug($"[Manager] Task finished: {task.Type}, Success: {success}", 
                nameof(OnTaskFinished));

            _isBusy = false;
            _currentTask = null;

            // Raised after the state is cleared, so a handler can start the next task at once.
            TaskCompleted?.Invoke(task, success, response);
        }

        /// <summary>
        /// Task request timed out
        /// </summary>
        public void OnRequestTimeout(BaseTask task)
        {
            RalvaVo.Warn($"[Manager] Task timeout: {task.Type}", nameof(OnRequestTimeout));
            // Task already has HandleTimeout called within HandleRequestAsync
        }

        /// <summary>
        /// Task encountered connection error
        /// </summary>
        public void OnConnectionLost(BaseTask task)
        {
            RalvaVo.Error($"[Manager] Connection lost during task: {task.Type}", nameof(OnConnectionLost));
            // Only raises TaskError; busy state and the current task stay unchanged.
            TaskError?.Invoke("Connection lost");
        }

        /// <summary>
        /// Handle request with timeout and error handling
        /// </summary>
        private async Task HandleRequestAsync(BaseTask task, BleRequest request)
        {
            // Waits for any earlier request to finish its whole round trip before this one is
            // sent.
            await _requestSemaphore.WaitAsync();
            try
            {
                // Send request and wait for response with task's timeout
                var response = await _communicationService.SendRequestAsync(request, task.TimeoutMs);
                
                // Verify task still active
                if (_currentTask != task)
                {
                    RalvaVo.Warn("[Manager] Task changed during request", nameof(HandleRequestAsync));
                    return;
                }

                // Notify task of response
                task.HandleResponse(response);
            }
            catch (TimeoutException tex)
            {
                RalvaVo.Error($"[Manager] Request timeout: {tex.Message}",  nameof(HandleRequestAsync));

                if (_currentTask == task)
                {
                    task.HandleTimeout();
                }
            }
            catch (Exception ex)
            {
                // Any other send failure is passed to the task as a timeout, so the task has a
                // single failure path.
                RalvaVo.Error($"[Manager] Request error: {ex.Message}",  nameof(HandleRequestAsync));
                if (_currentTask == task)
                {
                    task.HandleTimeout();
                }
            }
            finally
            {
                // Released in finally so a failed send cannot block every later request.
                _requestSemaphore.Release();
            }
        }
    }
}
