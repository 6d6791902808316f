/*
 * Snapshot of printer state: film and battery levels, flags, error and operation codes, exit
 * result, print time and print counters.
 */
namespace BluetoothLibrary.DTO
{
    public class PrinterInfoDto
    {
        public int FilmRemaining { get; set; }
        public int BatteryRemaining { get; set; }
        public bool ChargeFlg { get; set; }
        public bool BackCoverState { get; set; }
        public bool PrinterOperationFlg { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0, so an unset value can be told apart from a code of zero.
        /// </summary>
        public int PrinterErrorKind { get; set; } = -1;
        public int PrinterOperationInfo { get; set; } = -1;
        public byte PrinterExitResult { get; set; }
        public int PrintTime { get; set; }
        public int TotalNumberOfPrintAttempts { get; set; }
        public int TotalNumberOfSuccessfulPrint { get; set; }
    }
}
