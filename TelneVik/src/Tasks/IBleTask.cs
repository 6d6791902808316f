/*
 * Defines the task kinds and the BLE task contract: a type, a timeout in milliseconds, a listener,
 * a start step, and handlers for a response, a timeout or a lost connection.
 */
using TelneVik.Core.Data;
using TelneVik.Interfaces;
using System;

namespace TelneVik.Tasks;

public enum TaskType
{
    GetFunctionVersionInfo,
    GetDeviceInfo,
    GetPrinterInfo,
    StartPrint,
    CancelPrint,
    GetStatus
}

public interface IBleTask
{
    TaskType Type { get; }
    int TimeoutMs { get; }

    void SetListener(ITaskListener listener);

    void Start();

    void HandleResponse(BleResponse response);
    void HandleTimeout();
    void HandleConnectionLost();
}
