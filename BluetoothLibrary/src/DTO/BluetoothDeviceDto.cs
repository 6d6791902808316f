/*
 * Wraps one discovered Bluetooth LE device and the printer data read from it. The constructor
 * copies Id and Name from the given DeviceInformation and creates empty printer, image, version
 * and function-version records, so none of them start null. Update passes enumeration changes to
 * the held DeviceInformation only, so Id and Name keep their first values.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;


namespace BluetoothLibrary.DTO
{
    public class BluetoothDeviceDto:ReactiveObject
    {
        public BluetoothLEDevice BluetoothLEDevice { get; set; }
        public DeviceInformation DeviceInformation { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// ReactiveUI.Fody weaves change notifications into this property, so observers see
        /// connection changes.
        /// </summary>
        [Reactive]
        public bool IsPrinterDriverConnected { get; set; } 
        public void Update(DeviceInformationUpdate deviceInfoUpdate) {  DeviceInformation.Update(deviceInfoUpdate); }
        public PrinterInfoDto PrinterInfo { get; set; }
        public ImageSupportInfoDto ImageInfo { get; set; }
        public VersionDto Version { get; set; }
        public FunctionVersionInfoDto FunctionVersionInfo { get; set; }
        public BluetoothDeviceDto(DeviceInformation deviceInfoIn)
        {
            DeviceInformation = deviceInfoIn;
            Id = deviceInfoIn.Id;
            Name = deviceInfoIn.Name;
            IsPrinterDriverConnected = false;
            PrinterInfo = new PrinterInfoDto();
            ImageInfo = new ImageSupportInfoDto();
            Version = new VersionDto();
            FunctionVersionInfo = new FunctionVersionInfoDto();
        }
    }
}
