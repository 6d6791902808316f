/*
 * Callbacks a task uses to report a sent request, finishing with a success flag and optional
 * response, a timeout, or a lost connection.
 */
using TelneVik.Tasks;
using TelneVik.Core.Data;

namespace TelneVik.Interfaces
{
    public interface ITaskListener
    {
        void OnTaskRequestSend(BaseTask task, BleRequest request);
        void OnTaskFinished(BaseTask task, bool success, BleResponse? response);
        void OnRequestTimeout(BaseTask task);
        void OnConnectionLost(BaseTask task);
    }
}
