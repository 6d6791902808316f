using System;
using System.Threading.Tasks;
using PrintPreferenceApplication.Model;
using TelneVik.Core.Data;
using TelneVik.Tasks;
using Utils;

namespace PrintPreferenceApplication.Interfaces
{
    /// <summary>
    /// The program's printer session, over the TelneVik library.
    /// </summary>
    public interface ITelneVikService
    {
        event Action<BleDeviceModel> DeviceFound;

        /// <summary>
        /// Carries the removed device with IsDeleted set.
        /// </summary>
        event Action<BleDeviceModel> DeviceRemoved;

        event Action<BleDeviceModel, AbnormalSystemError> ConnectionLost;

        event Action<string> FirmwareVersionFetched;

        event Action<bool> PrinterInfoRetrievalCompleted;

        event Action<PrintResult> PrintProgressChanged;

        DeviceInfo DeviceInfo { get; }

        PrinterInfo PrinterInfo { get; }

        bool IsConnected { get; }

        void StartDeviceDiscovery();

        void StopDeviceDiscovery();

        /// <summary>
        /// Pairs and connects, then reads the device information, function version and printer information.
        /// </summary>
        Task<bool> ConnectAsync(BleDeviceDto device);

        /// <summary>
        /// Connects to the printer whose id the settings hold.
        /// </summary>
        Task<(bool IsSucceed, BleDeviceModel Device)> AutoConnect();

        Task DisconnectAsync();

        Task UnpairAllAbnormallyPairedDevicesAsync(string deviceFilterValue);

        BleDeviceDto ConvertOldDtoToBleDeviceDto(BleDeviceModel device);

        Task<(bool Success, PrintResult Result)> PrintAsync(PrintRequest request);
    }
}
