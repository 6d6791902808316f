/*
 * Reports how a print job is going: completion and error flags, status and error text, the current
 * printer status and the current print count.
 */
namespace BluetoothLibrary.DTO
{
    using BluetoothLibrary.Service;
    using BluetoothLibrary.Utils;

    public class PrintResponseDto
    {
        public bool PrintCompleted { get; set; }
        public bool ErrorFlag { get; set; }
        public string PrintProcessStatus { get; set; }
        public string Error { get; set; }

        public PrinterStatus CurrentPrinterStatus { get; set; }
        public int CurrentPrintCount { get; set; }

    }

}
