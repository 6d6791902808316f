namespace TelneVik.Tasks;

/// <summary>
/// Steps run in declaration order; the first two apply only to the model named in their notes, and
/// other printers start at SendDownloadStart.
/// </summary>
public enum PrintState
{
    PrePrintCheck, // CHECK_PRN_BUSY_STATE  check printer busy on "XYZ" only
    BleConnectionSettingsCommand, // PRN_BLE_CONN_SETTINGS_CMD   check connection setting on "XYZ" only
    SendDownloadStart,
    SendImageData,
    SendDownloadEnd,
    SendPostDownloadEndCheck, // 6	PRN_BUSY_STATE_NORMAL	Check printer busy in normal mode
    SendPrintCommand,
    /// <summary>
    /// Polls running state until the printer reports the print done.
    /// </summary>
    WaitForPrintCompletion,   // 8	PRN_RUNNING_STATE	    Check on-going printing
    Finished,
}
