/*
 * Holds version numbers for each device function, plus a print-availability flag and a firmware
 * revision string.
 */
namespace BluetoothLibrary.DTO
{
    public class FunctionVersionInfoDto
    {
        public int DeviceInfoVersion { get; set; }
        public int SupportImageInfoVersion { get; set; }
        public int BatteryInfoVersion { get; set; }
        public int PrinterFunctionInfoVersion { get; set; }
        public bool IsPrintFunctionAvailable { get; set; }
        public string FWRevision { get; set; }
    }
}
