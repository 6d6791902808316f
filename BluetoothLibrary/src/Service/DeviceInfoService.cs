/*
 * Decodes device response payloads into the shared StateManager.bluetoothDeviceDto and checks the
 * device firmware revision against StateManager.FunctionVersionInfos. Each method reads fixed byte
 * positions, and multi-byte numbers are combined big-endian through StreamHelper. Every method
 * except ProcessDeviceInformation reads or writes bluetoothDeviceDto, so it must be assigned
 * before they run. Most methods catch and log exceptions through RalvaVo.Error.
 * ProcessDeviceInformation, GetPrinterOperationHistory and GetTotalPrintAttempts let exceptions
 * reach the caller.
 */
using Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BluetoothLibrary.DTO;
using BluetoothLibrary.Utils;
using Utils;

namespace BluetoothLibrary.Service
{
    public class DeviceInfoService
	{
        #region Device Info

        /// <summary>
        /// Skips the first two bytes and decodes the rest as text with StreamReader's default UTF-8
        /// decoding. A payload of two bytes or fewer gives an empty string, because MemoryStream
        /// accepts a position past its end and reading there returns nothing. There is no
        /// try/catch, so a null payload throws to the caller.
        /// </summary>
        public static string ProcessDeviceInformation(byte[] payLoad)
        {
            var modelNameStream = new MemoryStream(payLoad);
            modelNameStream.Position = 2;
            var reader = new StreamReader(modelNameStream);
            return reader.ReadToEnd();
        }

        #endregion

        #region  Printer Support Info

        /// <summary>
        /// Payloads of 8 bytes or fewer are ignored. Byte 1 holds film count in bits 0-3, battery in
        /// bits 4-6 and charging in bit 7. Byte 2 holds back cover in bit 0, the operation flag in
        /// bit 1 and operation info in bits 4-7. Byte 3 is the exit result, byte 4 the print time, and
        /// bytes 5-8 the big-endian error kind.
        /// </summary>
        public static void ProcessPrinterSupportInformation(byte[] payLoad)
        {
            try
            {
                // Byte 8 is the last byte the error-kind read needs, so a length of at least 9
                // keeps every index below in range.
                if (payLoad.Length > 8)
                {
                    var filmAndBattery = payLoad[1];
                    var statusFlags = payLoad[2];
                    // Example: byte 1 = 0xB5 (1011 0101) gives film 5 from the low nibble, battery
                    // (0xB5 & 0x70) >> 4 = 3, and charging true from bit 7.
                    int filmRemainingCount = (filmAndBattery & 0x0f);
                    StateManager.bluetoothDeviceDto.PrinterInfo.FilmRemaining = filmRemainingCount;

                    //3 bit battery left          
                    int batteryRemainingCount = ((filmAndBattery & (7 << 4)) >> 4);
                    StateManager.bluetoothDeviceDto.PrinterInfo.BatteryRemaining = batteryRemainingCount;

                    //IsCharging
                    bool isCharging = IsBitSet(filmAndBattery, 7);
                    StateManager.bluetoothDeviceDto.PrinterInfo.ChargeFlg = isCharging;

                    // BackCover State
                    bool backCoverState = IsBitSet(statusFlags, 0);
                    StateManager.bluetoothDeviceDto.PrinterInfo.BackCoverState = backCoverState;

                    //Printer Operation Info
                    bool printerOperationFlg = IsBitSet(statusFlags, 1);
                    StateManager.bluetoothDeviceDto.PrinterInfo.PrinterOperationFlg = printerOperationFlg;

                    // (15 << 4) is 0xF0, so the high nibble gives 0-15. For byte 2 = 0x93 (1001
                    // 0011) this is 9, and bits 0 and 1 make back cover and the operation flag
                    // both true.
                    int printerOperationInfo = (statusFlags & (15 << 4)) >> 4;
                    StateManager.bluetoothDeviceDto.PrinterInfo.PrinterOperationInfo = printerOperationInfo;

                    //Printer Exit Result
                    byte printerExitResult = payLoad[3];
                    StateManager.bluetoothDeviceDto.PrinterInfo.PrinterExitResult = printerExitResult;

                    // printer Error Kind
                    byte[] errorKindBytes = new byte[4];
                    // Reading from position 5 takes bytes 5 through 8, and GetInt joins them most
                    // significant first, so 00 00 01 02 gives 258.
                    MemoryStream errorKindStream = new MemoryStream(payLoad.ToArray());
                    errorKindStream.Position = 5;
                    errorKindStream.Read(errorKindBytes, 0, errorKindBytes.Length);
                    int errorKind = errorKindBytes.GetInt(0);
                    StateManager.bluetoothDeviceDto.PrinterInfo.PrinterErrorKind = errorKind;

                    //Print Time
                    byte printTime = payLoad[4];
                    StateManager.bluetoothDeviceDto.PrinterInfo.PrintTime = printTime;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, nameof(ProcessPrinterSupportInformation));
            }
        }
        /// <summary>
        /// The result is true when bit k of n is set. With k at most 7 here the mask is positive,
        /// so "&gt;= 1" works as a nonzero test.
        /// </summary>
        private static bool IsBitSet(int n, int k)
        {
            return (n & (1 << k)) >= 1;
        }

        #endregion

        #region Process Image Support Info

        /// <summary>
        /// Layout: bytes 1-2 width and 3-4 height (big-endian), 5 picture type, 6 picture option,
        /// 7-10 size (big-endian); byte 0 is not read. Every value is read before any ImageInfo
        /// field is written, so an index failure on a short payload is logged and leaves ImageInfo
        /// unchanged.
        /// </summary>
        internal static void ProcessImageInformation(List<byte> payLoad)
        {
            try
            {
                // Get bytes from List<byte>
                var bytes = payLoad.ToArray();

                // Initial position = 0 
                int position = 0;
                byte[] widthbytes = new byte[2] { bytes[1], bytes[2] };
                byte[] heightBytes = new byte[2] { bytes[3], bytes[4] };
                //4 bytes for size
                var byteArray = new byte[4];
                // Position of byte stream starts from 7th position
                MemoryStream stream = new MemoryStream(bytes) { Position = 7 };
                // If fewer than 4 bytes follow position 7, Read returns fewer without error and
                // the missing bytes stay zero. A 9-byte payload therefore gives a size of (b7 <<
                // 24) | (b8 << 16).
                stream.Read(byteArray, 0, byteArray.Length);
                // position stays 0 because width and height were copied into their own two-byte
                // arrays; bytes 0x01, 0x40 give 320.
                int width = StreamHelper.GetShort(widthbytes, position);
                int height = StreamHelper.GetShort(heightBytes, position);
                byte picType = bytes[5];
                byte picOption = bytes[6];
                int size = StreamHelper.GetInt(byteArray, position);
                // Set the object value
                StateManager.bluetoothDeviceDto.ImageInfo.Width = width;
                StateManager.bluetoothDeviceDto.ImageInfo.Height = height;
                StateManager.bluetoothDeviceDto.ImageInfo.PicType = picType;
                StateManager.bluetoothDeviceDto.ImageInfo.PicOption = picOption;
                StateManager.bluetoothDeviceDto.ImageInfo.Size = size;
                stream.Dispose();
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, nameof(ProcessImageInformation));
            }
        }
        #endregion

        #region Function Version Info
        public static void ProcessSupportInfo(List<byte> response)
        {
            try
            {
                // Only bit 0 of byte 0 is tested, so 0x01 and 0x03 both mean available. The fields
                // are assigned in order. A response shorter than 5 bytes keeps the fields set
                // before the index exception, which is caught and logged.
                StateManager.bluetoothDeviceDto.FunctionVersionInfo.IsPrintFunctionAvailable = (response[0] & 0x01) == 0x01;
                StateManager.bluetoothDeviceDto.FunctionVersionInfo.DeviceInfoVersion = response[1];
                StateManager.bluetoothDeviceDto.FunctionVersionInfo.SupportImageInfoVersion = response[2];
                StateManager.bluetoothDeviceDto.FunctionVersionInfo.BatteryInfoVersion = response[3];
                StateManager.bluetoothDeviceDto.FunctionVersionInfo.PrinterFunctionInfoVersion = response[4];
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, nameof(ProcessSupportInfo));
            }
        }
        #endregion

        #region Version Check

        /// <summary>
        /// Runs synchronously. An exact revision match, or a revision between the lowest and
        /// highest known revisions, gives Success. A revision below the lowest gives
        /// UpdateFirmware, and one above the highest gives UpdateDriver. Example with known
        /// revisions 100, 105 and 110: device 103 gives Success, 90 gives UpdateFirmware, and 120
        /// gives UpdateDriver.
        /// </summary>
        public static VersionCheckResult CheckVersionInfoAsync()
        {
            try
            {
                VersionCheckResult versionCheckResult = VersionCheckResult.Success;
                bool updateFirmwareFlag = false;
                bool updateDriverFlag = false;
                if (StateManager.bluetoothDeviceDto.Version == null || StateManager.bluetoothDeviceDto.Version.FWRevision == null)
                {
                    RalvaVo.Error("Device firmware version is not available", nameof(CheckVersionInfoAsync));
                    return VersionCheckResult.DeviceInformationNotAvailable;
                }

                VersionDto versionInfo = StateManager.bluetoothDeviceDto.Version;
                // A revision that Convert.ToInt32 cannot parse throws here or in the lambdas
                // below. A null FunctionVersionInfos fails at Exists, and an empty one fails at
                // Min, which throws on an empty sequence. In every one of these cases the catch
                // returns VersionCheckUnknownError.
                int deviceFwVersion = Convert.ToInt32(versionInfo.FWRevision);
                var fwVersionInfo = StateManager.FunctionVersionInfos;

                bool isFwVersionAvailable = fwVersionInfo.Exists(info => Convert.ToInt32(info.FWRevision) == deviceFwVersion);

                if (!isFwVersionAvailable)
                {
                    fwVersionInfo = fwVersionInfo.OrderBy(info => Convert.ToInt32(info.FWRevision)).ToList();
                    // Min and Max compare the revisions as numbers, as the sort above does.
                    int MinFWRevision = fwVersionInfo.Min(minFw => Convert.ToInt32(minFw.FWRevision));
                    int MaxFWRevision = fwVersionInfo.Max(maxFw => Convert.ToInt32(maxFw.FWRevision));

                    if (deviceFwVersion >= MinFWRevision && deviceFwVersion <= MaxFWRevision)
                        isFwVersionAvailable = true;
                    else if (deviceFwVersion < MinFWRevision)
                        updateFirmwareFlag = true;
                    else
                        updateDriverFlag = true;
                }

                if (updateFirmwareFlag)
                {
                    RalvaVo.Info("Firmware update required.", nameof(CheckVersionInfoAsync));
                    versionCheckResult = VersionCheckResult.UpdateFirmware;
                }
                else if (updateDriverFlag)
                {
                    RalvaVo.Info("Driver version update required.", nameof(CheckVersionInfoAsync));
                    versionCheckResult = VersionCheckResult.UpdateDriver;
                }
                else if (isFwVersionAvailable)
                {
                    RalvaVo.Info("Device and driver versions are compatible.", nameof(CheckVersionInfoAsync));
                    versionCheckResult = VersionCheckResult.Success;
                }
                else
                {
                    versionCheckResult = VersionCheckResult.VersionCheckUnknownError;
                }
                return versionCheckResult;
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, nameof(CheckVersionInfoAsync));
                return VersionCheckResult.VersionCheckUnknownError;
            }
        }
        #endregion

        #region Print History And Total Attempts 
        /// <summary>
        /// Reads a four-byte big-endian count from bytes 1-4; byte 0 is skipped. A response shorter
        /// than 5 bytes leaves the unread count bytes at zero. There is no try/catch, so a null
        /// response or a null bluetoothDeviceDto throws to the caller.
        /// </summary>
        public static void GetPrinterOperationHistory(List<byte> response)
        {
            byte[] countBytes = new byte[4];
            MemoryStream countStream = new MemoryStream(response.ToArray());
            // First position is from where we want to start reading 
            countStream.Position = 1;
            // Read from 1st position upto 4th position, save it in matching byte array
            countStream.Read(countBytes, 0, countBytes.Length);
            int count = countBytes.GetInt(0);
            StateManager.bluetoothDeviceDto.PrinterInfo.TotalNumberOfSuccessfulPrint = count;
            RalvaVo.Debug($"SuccessPrintsCount : {StateManager.bluetoothDeviceDto?.PrinterInfo?.TotalNumberOfSuccessfulPrint}", nameof(GetPrinterOperationHistory));
        }

        /// <summary>
        /// Uses the same layout and failure behaviour as GetPrinterOperationHistory and stores the
        /// count as TotalNumberOfPrintAttempts.
        /// </summary>
        public static void GetTotalPrintAttempts(List<byte> response)
        {
            byte[] countBytes = new byte[4];
            MemoryStream countStream = new MemoryStream(response.ToArray());
            countStream.Position = 1;
            countStream.Read(countBytes, 0, countBytes.Length);
            int count = countBytes.GetInt(0);
            StateManager.bluetoothDeviceDto.PrinterInfo.TotalNumberOfPrintAttempts = count;
            RalvaVo.Debug($"TotalPrintAttempts : {StateManager.bluetoothDeviceDto?.PrinterInfo?.TotalNumberOfPrintAttempts}", nameof(GetTotalPrintAttempts));
        }

        #endregion
    }
}
