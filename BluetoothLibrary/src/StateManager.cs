/*
 * Static state shared across the library with no locking. DeviceInfoService writes decoded device
 * data into bluetoothDeviceDto and reads FunctionVersionInfos, so both must be assigned before its
 * methods run.
 */
using BluetoothLibrary.DTO;
using System.Collections.Generic;
using Utils;

namespace BluetoothLibrary
{
    public static class StateManager
    {
        public static ApplicationState s_ApplicationState;
        public static BluetoothDeviceDto bluetoothDeviceDto { get; set; }
        public static int? MaxPduSize { get; set; }
        public static string BluetoothDeviceId { get; set; }
        public static bool IsPrinterDeviceConnected { get; set; }
        public static List<FunctionVersionInfoDto> FunctionVersionInfos { get; set; }
        public static byte[] ResponseData { get; set; }
        public static string DeviceFilterValue { get; set; }
        public static bool IsDeviceInformationWatcherStarted { get; set; }
    }
}
