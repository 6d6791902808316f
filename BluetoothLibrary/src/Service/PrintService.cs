/*
 * Runs one print job on a Bluetooth LE printer as a chain of requests, each sent when the printer
 * answers the one before. PrintImage checks the connection, the device information, the printer
 * status and the firmware and function versions. It then stores the image bytes and job settings
 * in static fields and sends BLE connection settings. ProcessResponseAsync reads the type of each
 * answer and calls ProcessPrintTask with the next state: image header, frame-by-frame data, end of
 * transfer, print, film cover eject, and the same again for each further copy. All progress
 * counters are static and shared by every instance and every call, and SetToDefault resets them
 * before a new job and when one ends.
 */
using BluetoothLibrary.BusinessLogic;
using BluetoothLibrary.DTO;
using BluetoothLibrary.Utils;
using Logger;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using static BluetoothLibrary.BusinessLogic.DataAccess;
using static BluetoothLibrary.Utils.RequestCreator;
using static BluetoothLibrary.Utils.ResponseParser;
using static BluetoothLibrary.Utils.StreamHelper;
using static BluetoothManager;

namespace BluetoothLibrary.Service
{

    #region PrintServiceClass
    /// <summary>
    /// PrintImage is an instance method, but every later step is static and works on the same
    /// static fields, so all instances share one job's state.
    /// </summary>
    public class PrintService
    {
        #region private variables
        /// <summary>
        /// Encoded image bytes from ImageToByte. CreateFramedata cuts frames from them.
        /// SetToDefault does not clear them; the next PrintImage overwrites them once its checks
        /// pass.
        /// </summary>
        private static byte[] _image;
        /// <summary>
        /// Set true once PrintImage's checks pass. Set false on cancel, when the printer reports an
        /// error kind, and on completion.
        /// </summary>
        private static bool _isPrinting { get; set; }
        /// <summary>
        /// Chooses the option byte in the image header. RichFilter and Unfiltered each write one
        /// byte; any other value writes no option byte, so the later header bytes move up by one.
        /// </summary>
        private static ImageFilter _filter { get; set; }
        /// <summary>
        /// Bytes per frame, read from the printer's ImageInformation answer. Zero means no size has
        /// been received, and ProcessResponseAsync will not divide by it.
        /// </summary>
        private static int _frameSize = 0;
        /// <summary>
        /// Number of copies from the request. SetToDefault puts it back to 1.
        /// </summary>
        private static int _totalPrintCount = 1;
        /// <summary>
        /// One-based number of the copy now printing. It goes up by one after each eject while
        /// copies remain.
        /// </summary>
        private static int _currentPrintCount = 1;
        /// <summary>
        /// Offset in _image of the next frame. ProcessPrintTask sets it to _seqNo * _frameSize
        /// before each CreateFramedata call.
        /// </summary>
        private static int _currentIndex = 0;
        /// <summary>
        /// Callback stored by PrintImage. ProcessPrintTask always reports through it, whatever
        /// callback it is given.
        /// </summary>
        public static PrintImageResponse _printImageResponse;

        /// <summary>
        /// Count of frames built so far. CreateFramedata raises it before building a frame, so the
        /// frame it writes carries _seqNo - 1 and the numbering starts at 0.
        /// </summary>
        private static int _seqNo = 0;
        /// <summary>
        /// Length of _image, kept for the offset, remainder and progress calculations.
        /// </summary>
        private static long _imageLength = 0;
        /// <summary>
        /// Number of frames, rounded up. Example: 10000 bytes with a 4096-byte frame gives 2 full
        /// frames plus a remainder, so 3.
        /// </summary>
        private static int _iterationCount = 0;
        /// <summary>
        /// Percentage of the image sent, as last reported in ProcessResponseAsync.
        /// </summary>
        private static long _progress = 0;
        #endregion

        #region private methods

        /// <summary>
        /// Set image header file as per the image filter.
        /// </summary>
        /// <returns></returns>
        private static byte[] GetPrintTaskPayLoad(SidTypeCode sidTypeCode)
        {
            // Builds the ImageInformation header: a JPEG type byte, an option byte chosen by
            // _filter, two zero bytes, then the image length as WriteInt writes it. Any other SID
            // type gives an empty array, and an exception gives null.
            try
            {
                // For a type other than ImageInformation, this stream stays empty and ToArray
                // returns zero bytes.
                MemoryStream stream = new MemoryStream();

                if (sidTypeCode == SidTypeCode.ImageInformation)
                {
                    stream = new MemoryStream();
                    stream.WriteByte(CommonConstants.s_PicTypeJpeg);

                    // If _filter is neither value, no option byte is written here.
                    if (_filter == ImageFilter.RichFilter)
                    {
                        stream.WriteByte(CommonConstants.s_PicOptionRich);
                    }
                    else if (_filter == ImageFilter.Unfiltered)
                    {
                        stream.WriteByte(CommonConstants.s_PicOptionNone);
                    }

                    // Two zero bytes sit between the option byte and the length.
                    stream.WriteByte(0x00);
                    stream.WriteByte(0x00);

                    // _image must already be set. If it is null this throws, and the method logs
                    // the error and returns null.
                    WriteInt(stream, _image.Length);
                    stream.Flush();
                }

                return stream.ToArray();
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "GetPrintTaskPayLoad");
                return null;
            }
        }

        /// <summary>
        /// Check the printer status, battery remaining and film remaining.
        /// </summary>
        /// <returns>printStatus</returns>
        private static PrintResponseDto GetPrinterStatus()
        {
            // Turns the status from IsPrinterGoodForPrinting into a response: each non-ready
            // status sets ErrorFlag, a message and the status, and Ready clears ErrorFlag and
            // leaves Error unset. Callers test CurrentPrinterStatus against Ready. An exception is
            // logged and gives null.
            try
            {
                PrintResponseDto printResponse = new PrintResponseDto();
                PrinterStatus printerStatus = IsPrinterGoodForPrinting();

                switch (printerStatus)
                {
                    case PrinterStatus.NotConnected:
                        printResponse.ErrorFlag = true;
                        printResponse.Error = "Printer is not connected";
                        printResponse.CurrentPrinterStatus = PrinterStatus.NotConnected;

                        break;

                    case PrinterStatus.ConnectionLost:
                        printResponse.ErrorFlag = true;
                        printResponse.Error = "Connection lost, unable to print";
                        printResponse.CurrentPrinterStatus = PrinterStatus.ConnectionLost;

                        break;

                    case PrinterStatus.Busy:
                        printResponse.ErrorFlag = true;
                        printResponse.Error = "Printer is busy";
                        printResponse.CurrentPrinterStatus = PrinterStatus.Busy;

                        break;

                    case PrinterStatus.InsufficientBattery:
                        printResponse.ErrorFlag = true;
                        printResponse.Error = "Insufficient battery";
                        printResponse.CurrentPrinterStatus = PrinterStatus.InsufficientBattery;

                        break;

                    case PrinterStatus.Error:
                        printResponse.ErrorFlag = true;
                        printResponse.Error = "Printer error";
                        printResponse.CurrentPrinterStatus = PrinterStatus.Error;

                        break;

                    case PrinterStatus.NotEnoughFilm:
                        printResponse.ErrorFlag = true;
                        printResponse.Error = "Not enough film";
                        printResponse.CurrentPrinterStatus = PrinterStatus.NotEnoughFilm;

                        break;

                    case PrinterStatus.DoorOpen:
                        printResponse.ErrorFlag = true;
                        printResponse.Error = "Door open";
                        printResponse.CurrentPrinterStatus = PrinterStatus.DoorOpen;

                        break;

                    // Ready is the only case that leaves ErrorFlag false.
                    case PrinterStatus.Ready:
                        printResponse.ErrorFlag = false;
                        printResponse.CurrentPrinterStatus = PrinterStatus.Ready;

                        break;
                }

                return printResponse;
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "GetPrinterStatus");
                return null;
            }
        }

        /// <summary>
        /// Set BLE connection settings before starting print image.
        /// </summary>
        private static void SetBLEConnectionSettings()
        {
            // Sends the link parameters (minimum and maximum connection interval, slave latency,
            // supervision timeout) as a Common-mode BLEConnect request. It is the last step of
            // PrintImage and does not wait for an answer. A failure is only logged; no callback is
            // told.
            try
            {
                BLEConnectionPayload payload = new BLEConnectionPayload(CommonConstants.s_ConnectionIntervalMinLinkWide, CommonConstants.s_ConnectionIntervalMaxLinkWide,
                                                                        CommonConstants.s_SlaveLatencyLinkWide, CommonConstants.s_ConnectionSupervisionTimeoutLinkWide);

                // AddToByteArray turns the four values into the request payload.
                byte[] payLoadData = payload.AddToByteArray();

                byte[] data = CreateRequest(SidModeCode.Common, SidTypeCode.BLEConnect, payLoadData);
                // The outcome of SendRequest is not checked here.
                SendRequest(StateManager.bluetoothDeviceDto, data);

                RalvaVo.Debug("request send for setting BLE connection configurations.", methodName: "SetBLEConnectionSettings");
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "SetBLEConnectionSettings");
            }
        }

        /// <summary>
        /// Check whether printer is ready for printing.
        /// </summary>
        /// <returns></returns>
        private static PrinterStatus IsPrinterGoodForPrinting()
        {
            // Reads the cached PrinterInfo and tests its conditions in a fixed order, and the
            // first one that holds decides the result. Example: a nonzero error kind with zero
            // battery gives Error, not InsufficientBattery. Callers send a SupportFunctionInfo
            // request and wait before reading this status.
            try
            {
                // No device or no BLE device object means not connected, checked before
                // PrinterInfo is read.
                if (StateManager.bluetoothDeviceDto == null || StateManager.bluetoothDeviceDto.BluetoothLEDevice == null)
                    return PrinterStatus.NotConnected;

                PrinterInfoDto printerInfo = StateManager.bluetoothDeviceDto.PrinterInfo;

                // An operation value of -1 means the connection was lost. It is tested before the
                // error kind.
                if (printerInfo.PrinterOperationInfo == -1)
                    return PrinterStatus.ConnectionLost;

                if (printerInfo.PrinterErrorKind != 0)
                    return PrinterStatus.Error;

                // Printer is already running a print request.
                if (printerInfo.PrinterOperationInfo == CommonConstants.s_PrintRequestRunning)
                    return PrinterStatus.Busy;

                // Battery and film are tested as counts below 1, so 0 or any negative value fails.
                if (printerInfo.BatteryRemaining < 1)
                    return PrinterStatus.InsufficientBattery;

                // BackCoverState true reports DoorOpen, which is tested before film.
                if (printerInfo.BackCoverState == true)
                    return PrinterStatus.DoorOpen;

                if (printerInfo.FilmRemaining < 1)
                    return PrinterStatus.NotEnoughFilm;

                return PrinterStatus.Ready;
            }
            catch (Exception ex)
            {
                // Any exception, such as a null PrinterInfo, is reported as Error.
                RalvaVo.Error(ex.Message, methodName: "IsPrinterGoodForPrinting");
                return PrinterStatus.Error;
            }
        }



        /// <summary>
        /// Create the frame data for the next image sequence.
        /// </summary>
        /// <returns></returns>
        private static MemoryStream CreateFramedata()
        {
            // Builds one frame: the zero-based sequence number as written by WriteInt, then
            // _frameSize image bytes from _currentIndex. The last frame holds the remainder,
            // padded with zero bytes to a full frame. Example: 10000 bytes, frame 4096, 3 frames:
            // offsets 0 and 4096 take full frames, and the third takes 1808 bytes plus 2288 zeros.
            // An exception gives null.
            MemoryStream stream = new MemoryStream();
            try
            {
                // Incremented first, so the test below sees the count including this frame.
                _seqNo += 1;
                // Depends on ProcessPrintTask having set _currentIndex from the sequence count
                // before this call.
                var nextIndex = _currentIndex;

                byte[] tempData;

                // Every frame except the last is a full copy of _frameSize bytes.
                if (_seqNo < _iterationCount)
                {
                    tempData = new byte[_frameSize];

                    Array.Copy(_image, nextIndex, tempData, 0, _frameSize);

                    WriteInt(stream, _seqNo - 1);

                    foreach (var item in tempData)
                    {
                        stream.WriteByte(item);
                    }
                }
                else
                {
                    // Bytes left after the full frames already sent.
                    var restOfData = (int)_imageLength - _currentIndex;

                    tempData = new byte[restOfData];

                    Array.Copy(_image, nextIndex, tempData, 0, restOfData);

                    WriteInt(stream, _seqNo - 1);

                    foreach (var item in tempData)
                    {
                        stream.WriteByte(item);
                    }

                    // Pads the last frame to _frameSize. When the remainder is exactly one frame,
                    // no padding is written.
                    for (int i = restOfData; i < _frameSize; i++)
                    {
                        stream.WriteByte(0x00);
                    }
                }

                return stream;
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "CreateFramedata");
                return null;
            }
        }

        /// <summary>
        /// Convert image to byte.
        /// </summary>
        /// <returns></returns>
        private static byte[] ImageToByte(Image imageToPrint)
        {
            // ImageConverter encodes the Image as a byte array. There is no catch here, so a
            // failure reaches the catch in PrintImage.
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(imageToPrint, typeof(byte[]));
        }

        /// <summary>
        /// Check device information of Teltetro sharesmart printer
        /// </summary>
        /// <returns>true, if device info available, else false</returns>
        private static PrintResponseDto CheckVersionInfo()
        {
            // Rejects the job when the device's function version information is missing or the
            // firmware check fails, with a message for each result. For a supported firmware, it
            // compares the device's three function info versions with the required entry for its
            // revision. Any version below the required one is an error. An exception gives an
            // error response, not null.
            try
            {
                PrintResponseDto printResponseDto = null;
                // Without function version data no comparison can be made, so the job is refused
                // with this message.
                if (StateManager.bluetoothDeviceDto.FunctionVersionInfo == null)
                {
                    printResponseDto = new PrintResponseDto()
                    {
                        Error = "Function version read error.",
                        ErrorFlag = true
                    };

                    RalvaVo.Error($"{TeltetroGeneralError.UnableToPrint}:{printResponseDto.Error}", methodName: "CheckVersionInfo");
                    return printResponseDto;
                }

                // The device's values are compared as integers directly, while the required
                // entries are converted with Convert.ToInt32.
                FunctionVersionInfoDto printerFunctionVersion = StateManager.bluetoothDeviceDto.FunctionVersionInfo;
                List<FunctionVersionInfoDto> minMaxFunctionVersionInfos = StateManager.FunctionVersionInfos;
                VersionCheckResult firmwareVersionCheckResult = CheckFirmwareVersion();

                switch (firmwareVersionCheckResult)
                {
                    case VersionCheckResult.FwNeedUpdate:
                        printResponseDto = new PrintResponseDto() { Error = "Firmware needs to be updated.", ErrorFlag = true };
                        RalvaVo.Error($"{firmwareVersionCheckResult}:{printResponseDto.Error}", methodName: "CheckVersionInfo");
                        break;

                    case VersionCheckResult.DriverNeedUpdate:
                        printResponseDto = new PrintResponseDto() { Error = "Driver version needs to be updated.", ErrorFlag = true };
                        RalvaVo.Error($"{firmwareVersionCheckResult}:{printResponseDto.Error}", methodName: "CheckVersionInfo");
                        break;

                    case VersionCheckResult.SuppotedVersion:
                        // Only the entry for the device's firmware revision decides the result. A
                        // revision that is supported without its own entry leaves the result null.
                        int deviceFwVersion = Convert.ToInt32(StateManager.bluetoothDeviceDto.Version.FWRevision);
                        foreach (var functionVersion in minMaxFunctionVersionInfos.Where(info => Convert.ToInt32(info.FWRevision) == deviceFwVersion))
                        {
                            // Device info, battery info and printer function versions are checked
                            // in that order, and only the first one that falls short is reported.
                            // When several entries share the revision, the last one matched
                            // decides.
                            if (Convert.ToInt32(functionVersion.DeviceInfoVersion) > printerFunctionVersion.DeviceInfoVersion)
                            {
                                printResponseDto = new PrintResponseDto() { Error = "Device info version is not compatible.", ErrorFlag = true };
                            }
                            else if (Convert.ToInt32(functionVersion.BatteryInfoVersion) > printerFunctionVersion.BatteryInfoVersion)
                            {
                                printResponseDto = new PrintResponseDto() { Error = "Battery info version is not compatible.", ErrorFlag = true };
                            }
                            else if (Convert.ToInt32(functionVersion.PrinterFunctionInfoVersion) > printerFunctionVersion.PrinterFunctionInfoVersion)
                            {
                                printResponseDto = new PrintResponseDto() { Error = "Printer function info version is not compatible.", ErrorFlag = true };
                            }
                            else
                            {
                                // All three versions meet the entry, so the result is Ready with
                                // no error.
                                printResponseDto = new PrintResponseDto() { ErrorFlag = false, CurrentPrinterStatus = PrinterStatus.Ready };
                            }
                        }
                        break;

                    case VersionCheckResult.FwNotAvailable:
                        printResponseDto = new PrintResponseDto() { Error = "Device firmware version is not available.", ErrorFlag = true };
                        RalvaVo.Error($"{firmwareVersionCheckResult}:{printResponseDto.Error}", methodName: "CheckVersionInfo");
                        break;

                    case VersionCheckResult.UnKnown:
                        printResponseDto = new PrintResponseDto() { Error = "Error occured in firmware version check.", ErrorFlag = true };
                        RalvaVo.Error($"{firmwareVersionCheckResult}:{printResponseDto.Error}", methodName: "CheckVersionInfo");
                        break;
                }
                return printResponseDto;
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "CheckVersionInfo");
                return new PrintResponseDto() { Error = "Unable to perform version check.", ErrorFlag = true };
            }
        }

        /// <summary>
        /// Send error response.
        /// </summary>
        /// <param name="printImageResponse"></param>
        private static void SendErrorResponse(PrintImageResponse printImageResponse)
        {
            // Logs and sends one generic error response through the given callback. There is no
            // catch here, so a null callback throws to the caller.
            RalvaVo.Error("Error occurred, unable to print.", "SendErrorResponse");
            var printResponseDto = new PrintResponseDto() { ErrorFlag = true, Error = "Error Occurred , Unable to Print" };
            printImageResponse(printResponseDto);
        }

        /// <summary>
        /// Check firmware version using mini, max function version data.
        /// </summary>
        /// <returns></returns>
        private static VersionCheckResult CheckFirmwareVersion()
        {
            // Sorts the device's firmware revision against the numeric revisions in
            // StateManager.FunctionVersionInfos. An exact match is supported. Otherwise a revision
            // between the lowest and highest entries is also supported, one below is FwNeedUpdate,
            // and one above is DriverNeedUpdate. Example: entries 3, 5, 8 give 4 supported, 2
            // FwNeedUpdate, 9 DriverNeedUpdate. A missing version gives FwNotAvailable, and any
            // exception, such as a non-numeric revision, gives UnKnown.
            try
            {
                VersionCheckResult resultCode = VersionCheckResult.UnKnown;
                bool isFirmwareNeedToBeUpdated = false, isDriverVersionNeedToBeUpdated = false;

                // Checked before Convert.ToInt32, which needs a revision value to convert.
                if (StateManager.bluetoothDeviceDto.Version == null || StateManager.bluetoothDeviceDto.Version.FWRevision == null)
                {
                    RalvaVo.Error("Device firmware version is not available", methodName: "CheckFirmwareVersion");
                    return VersionCheckResult.FwNotAvailable;
                }

                var deviceVersion = StateManager.bluetoothDeviceDto.Version;

                int deviceFwVersion = Convert.ToInt32(deviceVersion.FWRevision);
                List<FunctionVersionInfoDto> minMaxFunctionVersionInfos = StateManager.FunctionVersionInfos;


                // An exact entry for this revision makes it supported without the range check.
                bool isFunctionVersionExisting = minMaxFunctionVersionInfos.Exists(info => Convert.ToInt32(info.FWRevision) == deviceFwVersion);

                if (!isFunctionVersionExisting)
                {
                    // Sort minMaxFunctionVersionInfos by FWRevision
                    minMaxFunctionVersionInfos = minMaxFunctionVersionInfos.OrderBy(info => Convert.ToInt32(info.FWRevision)).ToList();

                    // Min and Max compare the revisions as numbers, as the sort above does.
                    // If the list is empty, this throws and the catch below returns UnKnown.
                    int minFwRevision = minMaxFunctionVersionInfos.Min(minFw => Convert.ToInt32(minFw.FWRevision));
                    int maxFwRevision = minMaxFunctionVersionInfos.Max(maxFw => Convert.ToInt32(maxFw.FWRevision));

                    // In range counts as supported even with no exact entry. CheckVersionInfo then
                    // finds no entry to compare and returns null.
                    if (deviceFwVersion >= minFwRevision && deviceFwVersion <= maxFwRevision)
                    {
                        isFunctionVersionExisting = true;
                    }
                    else if (deviceFwVersion < minFwRevision)
                    {
                        isFirmwareNeedToBeUpdated = true;
                    }
                    else if (deviceFwVersion > maxFwRevision)
                    {
                        isDriverVersionNeedToBeUpdated = true;
                    }
                }

                // At most one of these flags is set above, so this order decides only between set
                // and unset.
                if (isFirmwareNeedToBeUpdated)
                {
                    resultCode = VersionCheckResult.FwNeedUpdate;
                }
                else if (isDriverVersionNeedToBeUpdated)
                {
                    resultCode = VersionCheckResult.DriverNeedUpdate;
                }
                else if (isFunctionVersionExisting)
                {
                    resultCode = VersionCheckResult.SuppotedVersion;
                }
                else
                {
                    resultCode = VersionCheckResult.UnKnown;
                }

                return resultCode;

            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "CheckFirmwareVersion");
                return VersionCheckResult.UnKnown;
            }
        }

        /// <summary>
        /// Get printer error kind error message.
        /// </summary>
        /// <param name="errorKind"></param>
        /// <returns></returns>
        private static DeviceResponseResultCode GetPrinterErrorKind(int errorKind)
        {
            // Casts the error kind to a byte and scans its bits from 7 down to 0. Each set bit's
            // position is matched against the DeviceResponseErrorKind values. Because later bits
            // overwrite earlier ones, the lowest set bit decides. Example: 0x05 has bits 2 and 0
            // set, so bit 0's mapping is returned. Zero returns Unknown.
            byte receivedError = (byte)errorKind;
            var responseErrorkind = DeviceResponseResultCode.Unknown;
            // i runs only from 7 to 0, so only enum members with values 0 to 7 can match.
            for (int i = 7; i >= 0; i--)
            {
                if (((receivedError >> i) & 1) == 1)
                {
                    switch (i)
                    {
                        case (int)DeviceResponseErrorKind.BatteryError:
                            responseErrorkind = DeviceResponseResultCode.BatteryError;
                            break;
                        case (int)DeviceResponseErrorKind.MechanicalError:
                            responseErrorkind = DeviceResponseResultCode.MechanicalError;
                            break;
                        case (int)DeviceResponseErrorKind.ElectricError:
                            responseErrorkind = DeviceResponseResultCode.ElectricError;
                            break;
                        case (int)DeviceResponseErrorKind.KeyShortError:
                            responseErrorkind = DeviceResponseResultCode.KeyShortError;
                            break;
                        case (int)DeviceResponseErrorKind.ErrorFS01LockFail:
                            responseErrorkind = DeviceResponseResultCode.ErrorFS01LockFail;
                            break;
                        case (int)DeviceResponseErrorKind.ErrorFS02LockFail:
                            responseErrorkind = DeviceResponseResultCode.ErrorFS02LockFail;
                            break;
                        case (int)DeviceResponseErrorKind.Misprint:
                            responseErrorkind = DeviceResponseResultCode.Misprint;
                            break;
                        case (int)DeviceResponseErrorKind.MotorTimeout:
                            responseErrorkind = DeviceResponseResultCode.MotorTimeout;
                            break;
                        case (int)DeviceResponseErrorKind.MisprintOfColor:
                            responseErrorkind = DeviceResponseResultCode.MisprintOfColor;
                            break;
                        case (int)DeviceResponseErrorKind.MisprintOfMotor:
                            responseErrorkind = DeviceResponseResultCode.MisprintOfMotor;
                            break;
                        default:
                            // A set bit with no matching member also overwrites any earlier match
                            // with Unknown.
                            responseErrorkind = DeviceResponseResultCode.Unknown;
                            break;
                    }
                }
            }
            return responseErrorkind;
        }

        /// <summary>
        /// Checks for errors in Printer status from the printer's response and returns true if no errors exist
        /// </summary>
        /// <returns></returns>
        private static bool GetPrinterErrorKindStatus()
        {
            // Reads the cached error kind after the last status refresh. A nonzero value is
            // decoded, logged and reported through DeviceStatusResponse, and the method returns
            // false. An exception also returns false, so the eject step stops the job in either
            // case.
            try
            {
                PrinterInfoDto printerInfo = StateManager.bluetoothDeviceDto.PrinterInfo;

                if (printerInfo.PrinterErrorKind != 0)
                {
                    DeviceResponseResultCode deviceResponseResultCode = GetPrinterErrorKind(printerInfo.PrinterErrorKind);

                    RalvaVo.Error($"Device response error:{deviceResponseResultCode}", methodName: "GetPrinterErrorKindStatus");

                    // The device status is reported here, so the eject step only resets state and
                    // ends.
                    DeviceStatusResponse(deviceResponseResultCode, StateManager.bluetoothDeviceDto);

                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "GetPrinterErrorKindStatus");
                return false;
            }
        }

        #endregion


        #region public methods
        /// <summary>
        /// Method to print image with the given print request.
        /// </summary>
        /// <param name="printRequest"></param>
        /// <param name="printImageResponse"></param>
        public async void PrintImage(PrintRequestDto printRequest, PrintImageResponse printImageResponse)
        {
            // Runs the checks for a new job and stores its data. Each failed check sends one error
            // response through the callback and returns. When all pass, the image, copy count and
            // filter are stored and the BLE settings request goes out. Later steps follow the
            // printer's answers. The method is async void, so the caller cannot await it; its own
            // catch reports any failure.
            try
            {
                // Counters from an earlier job are cleared first. _image and _filter are only
                // replaced after the checks pass.
                SetToDefault();

                // Stored before any check, so every later step and the catch below can report
                // through it.
                _printImageResponse = printImageResponse;
                RalvaVo.Debug("Print image service started.", methodName: "PrintImage");

                byte[] printTaskPayload = new byte[0];
                // An empty-payload ImageInformation request in Information mode, followed by a
                // one-second pause. No answer is awaited here.
                byte[] data = CreateRequest(SidModeCode.Information, SidTypeCode.ImageInformation, printTaskPayload);
                SendRequest(StateManager.bluetoothDeviceDto, data);
                await Task.Delay(1000);

                // A new event is created for each job. WaitOne blocks this thread until the
                // response handling sets the event, for at most s_ResponseTimeInterval; without an
                // answer the job ends with an error response.
                BluetoothManager.autoResetEvent = new AutoResetEvent(false);

                // The device information request goes out on its own thread while this thread
                // waits on the event below.
                Thread thread = new Thread(() =>
                {
                    SendDeviceInformationAcquisitionRequest(DeviceInformationPayLoad.ManufactureName);
                });
                thread.Start();
                if (!BluetoothManager.autoResetEvent.WaitOne(CommonConstants.s_ResponseTimeInterval))
                {
                    PrintResponseDto noAnswer = new PrintResponseDto() { ErrorFlag = true, Error = "No device information from the printer, unable to print." };
                    RalvaVo.Error(noAnswer.Error, methodName: "PrintImage");
                    _printImageResponse(noAnswer);
                    return;
                }

                PrintResponseDto printerstatus = GetPrinterStatus();
                // If FunctionVersionInfo is null, the ?. gives null, which is not equal to false.
                // The job then continues to CheckVersionInfo, which refuses it.
                if (printerstatus != null && StateManager.bluetoothDeviceDto.FunctionVersionInfo?.IsPrintFunctionAvailable == false)
                {
                    printerstatus = new PrintResponseDto() { ErrorFlag = true, Error = "Print function isn't available , unable to print." };
                    RalvaVo.Error(printerstatus.Error, methodName: "PrintImage");

                    _printImageResponse(printerstatus);

                    return;
                }

                // Every status other than Ready is passed back unchanged, with its own message.
                if (printerstatus.CurrentPrinterStatus != PrinterStatus.Ready)
                {
                    RalvaVo.Error("Printer is not ready", methodName: "PrintImage");
                    _printImageResponse(printerstatus);

                    return;
                }

                printerstatus = CheckVersionInfo();
                // A null result from CheckVersionInfo counts as no error and the job goes on.
                if (printerstatus != null && printerstatus.ErrorFlag)
                {
                    RalvaVo.Error($"{printerstatus.Error}", methodName: "PrintImage");

                    _printImageResponse(printerstatus);
                    return;
                }

                // ImageToByte runs only after every check, so a refused job leaves the stored
                // image as it was.
                _image = ImageToByte(printRequest.Image);
                _imageLength = _image.Length;
                _totalPrintCount = printRequest.PrintCount;
                _filter = printRequest.ImageFilter;

                // From here on the job advances only through answers handled in
                // ProcessResponseAsync and the states of ProcessPrintTask.
                _isPrinting = true;
                SetBLEConnectionSettings();
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "PrintImage");
                PrintResponseDto printResponseDto = new PrintResponseDto() { ErrorFlag = true, Error = "Error Occurred , Unable to Print." };
                _printImageResponse(printResponseDto);
            }
        }

        /// <summary>
        /// Process print response.
        /// </summary>
        /// <param name="response"></param>
        public static async Task ProcessResponseAsync(List<byte> response, PrintImageResponse printImageResponse)
        {
            // Parses one answer into a result code and payload, then acts on the SID type given by
            // GetResponseMode()[1]. Image header answers set the frame plan and start the data
            // transfer. Frame answers report progress and send the next frame, and the
            // transfer-end answer starts printing. Print answers lead to the eject, and BLEConnect
            // answers cancel the job. A non-NoError code sends the generic error, except for
            // header answers, which are ignored.
            PrintResponseDto printResponseDto = null;
            int index = 0;
            try
            {
                List<byte> dataPayload;
                DeviceResponseResultCode responseCode = ResponseParser.GetResponse(response.ToArray(), out dataPayload);

                // The SID type comes from GetResponseMode, not from the parsed bytes of this
                // response.
                SidTypeCode sidType = (SidTypeCode)GetResponseMode()[1];

                switch (sidType)
                {
                    case SidTypeCode.ImageInformation:
                        index = 0;
                        // The frame size is read from the start of the payload.
                        _frameSize = GetInt(dataPayload.ToArray(), index);

                        // A frame size of zero skips the job here, before it is divided by.
                        if (_frameSize != 0 && responseCode == DeviceResponseResultCode.NoError)
                        {
                            // Integer division plus one for any remainder. Example: 10000 bytes
                            // and 4096 per frame give 2, then 3.
                            _iterationCount = (int)_imageLength / _frameSize;

                            if ((int)_imageLength % _frameSize > 0)
                            {
                                _iterationCount += 1;
                            }

                            printResponseDto = new PrintResponseDto() { PrintProcessStatus = "Image transfer in Progress." };
                            printImageResponse(printResponseDto);

                            RalvaVo.Debug(printResponseDto.PrintProcessStatus, methodName: "ProcessResponseAsync");
                            // ProcessPrintTask is async void and is not awaited, so this handler
                            // returns while the first frame is sent.
                            ProcessPrintTask(PrintTasksState.PrintImageDownloadData, printImageResponse);
                        }
                        break;

                    case SidTypeCode.DeviceInfoService:
                        if (responseCode == DeviceResponseResultCode.NoError)
                        {
                            // Bytes counted as sent, times 100, divided by the image length.
                            // Example: 2 frames of 4096 in 10000 bytes gives 81.
                            _progress = _frameSize * _seqNo * 100 / _imageLength;

                            printResponseDto = new PrintResponseDto() { PrintProcessStatus = "Image transfer in Progress : " + _progress + " %" };                            
                            printImageResponse(printResponseDto);
                            // Each NoError answer sends the next frame, so frames go out one per
                            // answer.
                            ProcessPrintTask(PrintTasksState.PrintImageDownloadData, printImageResponse);
                        }
                        else
                        {
                            SendErrorResponse(printImageResponse);
                        }
                        break;

                    case SidTypeCode.SupportFunctionInfo:
                        if (responseCode == DeviceResponseResultCode.NoError)
                        {
                            printResponseDto = new PrintResponseDto() { PrintProcessStatus = "Image transfer finished." };
                            printImageResponse(printResponseDto);

                            RalvaVo.Debug(printResponseDto.PrintProcessStatus, methodName: "ProcessResponseAsync");

                            // Refreshes the status, waits one second, and prints only if the
                            // printer is then Ready.
                            SendSupportInfoRequest(SidTypeCode.SupportFunctionInfo);
                            await Task.Delay(1000);
                            PrintResponseDto printerstatus = GetPrinterStatus();

                            if (printerstatus.CurrentPrinterStatus != PrinterStatus.Ready)
                            {
                                RalvaVo.Error(printerstatus.Error, methodName: "ProcessResponseAsync");
                                printImageResponse(printerstatus);
                                return;
                            }

                            ProcessPrintTask(PrintTasksState.PrintImage, printImageResponse);
                        }
                        else
                        {
                            SendErrorResponse(printImageResponse);
                        }
                        break;

                    case SidTypeCode.PrintImage:
                        if (responseCode == DeviceResponseResultCode.NoError)
                        {
                            printResponseDto = new PrintResponseDto() { PrintProcessStatus = "Printing :" + _currentPrintCount + " out of :" + _totalPrintCount };
                            printResponseDto.CurrentPrintCount = _currentPrintCount;

                            RalvaVo.Debug(printResponseDto.PrintProcessStatus, methodName: "ProcessResponseAsync");

                            // The status is checked again before the eject step, and any status
                            // other than Ready ends the job with that status.
                            SendSupportInfoRequest(SidTypeCode.SupportFunctionInfo);
                            await Task.Delay(1000);
                            PrintResponseDto printerstatus = GetPrinterStatus();

                            if (printerstatus.CurrentPrinterStatus != PrinterStatus.Ready)
                            {
                                RalvaVo.Error(printerstatus.Error, methodName: "ProcessResponseAsync");
                                printImageResponse(printerstatus);
                                return;
                            }

                            // Blocks this thread for three seconds before the eject.
                            Thread.Sleep(3000);
                            ProcessPrintTask(PrintTasksState.RejectFilmCover, printImageResponse);
                        }
                        else
                        {
                            SendErrorResponse(printImageResponse);
                        }
                        break;

                    case SidTypeCode.BLEConnect:
                        // A BLEConnect answer ends the job as cancelled and resets all counters.
                        _isPrinting = false;
                        SetToDefault();

                        printResponseDto = new PrintResponseDto() { PrintProcessStatus = "Print Cancelled" };
                        printImageResponse(printResponseDto);

                        RalvaVo.Debug(printResponseDto.PrintProcessStatus, methodName: "ProcessResponseAsync");
                        break;

                    // Any other SID type is ignored.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message, methodName: "ProcessResponseAsync");
                // Errors are reported through the callback this handler was given.
                SendErrorResponse(printImageResponse);
            }
        }

        /// <summary>
        /// Process print tasks based on State.
        /// </summary>
        /// <param name="state"></param>
        public static async void ProcessPrintTask(PrintTasksState state, PrintImageResponse printImageResponse)
        {
            // Carries out one step of the job for the given state. Some steps call it again
            // directly (end of transfer, next copy), and others wait for an answer that
            // ProcessResponseAsync turns into the next call. The method is async void and its
            // recursive calls are not awaited. An exception is logged and sent as the generic
            // error.
            try
            {
                // The argument is overwritten, so every step reports through the callback stored
                // by PrintImage.
                printImageResponse = _printImageResponse;

                switch (state)
                {
                    case PrintTasksState.PrintImageDownloadStart:
                        // Asks for fresh status and waits one second before reading it.
                        SendSupportInfoRequest(SidTypeCode.SupportFunctionInfo);
                        await Task.Delay(1000);
                        PrintResponseDto printerStatus = GetPrinterStatus();

                        // One status read serves both the check and the response.
                        if (printerStatus.CurrentPrinterStatus != PrinterStatus.Ready)
                        {
                            RalvaVo.Error(printerStatus.Error, methodName: "ProcessPrintTask");
                            printImageResponse(printerStatus);
                            return;
                        }

                        printerStatus.PrintProcessStatus = "Initiated image transfer.";
                        printImageResponse(printerStatus);

                        RalvaVo.Debug(printerStatus.PrintProcessStatus, methodName: "ProcessPrintTask");

                        // Sends the image header. Its answer carries the frame size used by the
                        // data state.
                        byte[] data = CreateRequest(SidModeCode.PrintImage, SidTypeCode.ImageInformation, GetPrintTaskPayLoad(SidTypeCode.ImageInformation));
                        SendRequest(StateManager.bluetoothDeviceDto, data);
                        break;

                    case PrintTasksState.PrintImageDownloadData:
                        // Offset of the next frame, from frames already built. Example: after 2
                        // frames of 4096 it is 8192. Once it reaches the image length, the
                        // transfer ends.
                        _currentIndex = _seqNo * _frameSize;
                        if (_currentIndex < _imageLength)
                        {
                            var streamData = CreateFramedata();
                            var requestData = CreateRequest(SidModeCode.PrintImage, SidTypeCode.DeviceInfoService, streamData.ToArray());
                            // A null stream from CreateFramedata makes ToArray throw, and the
                            // catch below reports the error.
                            SendImageData(StateManager.bluetoothDeviceDto, requestData, printImageResponse);
                        }
                        else
                        {
                            state = PrintTasksState.PrintImageDownloadEnd;
                            // The end state is sent straight away rather than waiting for another
                            // answer.
                            ProcessPrintTask(state, printImageResponse);
                        }
                        break;

                    case PrintTasksState.PrintImageDownloadEnd:
                        byte[] taskpayload = new byte[0];
                        // Empty SupportFunctionInfo request in PrintImage mode. Its NoError answer
                        // leads to the print state.
                        SendRequest(StateManager.bluetoothDeviceDto, CreateRequest(SidModeCode.PrintImage, SidTypeCode.SupportFunctionInfo, taskpayload));
                        break;

                    case PrintTasksState.PrintImage:
                        // Thread.Sleep blocks the calling thread for one second. The request is
                        // then sent on the thread pool and not awaited, so the catch below does
                        // not see its exceptions.
                        Thread.Sleep(1000);
                        byte[] printTaskPayload = new byte[0];
                        Task.Run(() => SendRequest(StateManager.bluetoothDeviceDto, CreateRequest(SidModeCode.PrintImage, SidTypeCode.PrintImage, printTaskPayload)));
                        break;

                    case PrintTasksState.RejectFilmCover:
                        byte[] finaltaskpayload = new byte[0];
                        // Sends the eject request and reports the copy number. It then waits 15
                        // seconds, asks for status, and waits 2 more seconds before reading the
                        // error kind.
                        SendRequest(StateManager.bluetoothDeviceDto, CreateRequest(SidModeCode.PrintImage, SidTypeCode.RejectFilmCover, finaltaskpayload));

                        PrintResponseDto printerResponseDto = new PrintResponseDto() { PrintProcessStatus = "Printing :" + _currentPrintCount + " out of :" + _totalPrintCount };
                        printerResponseDto.CurrentPrintCount = _currentPrintCount;

                        printImageResponse(printerResponseDto);

                        Thread.Sleep(15000);

                        SendSupportInfoRequest(SidTypeCode.SupportFunctionInfo);
                        Thread.Sleep(2000);

                        //Proceed to next print if no error occurs
                        if (GetPrinterErrorKindStatus() == false)
                        {
                            RalvaVo.Debug("Printer error kind processed ", methodName: "ProcessPrintTask");
                            // The error was already reported, so the job is only reset and
                            // stopped.
                            SetToDefault();
                            _isPrinting = false;
                            return;
                        }

                        // Proceed to next print if current copy count is less than print copies count
                        if (_currentPrintCount < _totalPrintCount)
                        {
                            // Example: with 3 copies, ejects after copies 1 and 2 start the next
                            // print, and the eject after copy 3 goes to the completion branch.
                            _currentPrintCount += 1;
                            ProcessPrintTask(PrintTasksState.PrintImage, printImageResponse);
                        }
                        else
                        {
                            // After the last copy it waits three seconds more, then reports
                            // completion only if DataAccess.IsPrintNotification is true. Otherwise
                            // nothing is sent and the counters stay as they are.
                            Thread.Sleep(3000);
                            if (DataAccess.IsPrintNotification)
                            {
                                printerResponseDto = new PrintResponseDto() 
                                {
                                    PrintProcessStatus = "Printing :" + _currentPrintCount + " out of :" + _totalPrintCount,
                                    PrintCompleted = true
                                };

                                // Reset happens after the completion text is built, so the message
                                // still shows the final counts.
                                SetToDefault();

                                _printImageResponse(printerResponseDto);
                                _isPrinting = false;

                                RalvaVo.Info("Print completed.", methodName: "ProcessPrintTask");
                            }
                        }
                        break;

                    case PrintTasksState.PrintImageDownloadCancel:
                        byte[] cancelData = new byte[0];
                        // Cancel is an empty BLEConnect request in PrintImage mode.
                        // ProcessResponseAsync's BLEConnect case resets the job and reports the
                        // cancellation.
                        SendRequest(StateManager.bluetoothDeviceDto, CreateRequest(SidModeCode.PrintImage, SidTypeCode.BLEConnect, cancelData));
                        break;

                    default:
                        // Any other state is refused with an error through the stored callback.
                        PrintResponseDto errorResponse = new PrintResponseDto() { Error = "Invalid print request.", ErrorFlag = true };
                        RalvaVo.Error(errorResponse, methodName: "ProcessPrintTask");
                        _printImageResponse(errorResponse);
                        break;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error($"Exception in ProcessPrintTask: {ex.Message}", methodName: "ProcessPrintTask");
                // The caller is told of the failure, as in ProcessResponseAsync, so the job does
                // not stall.
                if (printImageResponse != null)
                {
                    SendErrorResponse(printImageResponse);
                }
            }
        }

        /// <summary>
        /// Set default values for printer process to initiate next process.
        /// </summary>
        public static void SetToDefault()
        {
            // Puts the transfer counters, frame plan and copy counts back to their start values
            // and clears DataAccess.IsPrintNotification. It does not touch _image, _filter,
            // _isPrinting or the stored callback. It runs at the start of PrintImage, on cancel,
            // on a printer error kind and on completion.
            _progress = 0;
            _currentIndex = 0;
            _currentPrintCount = 1;
            _frameSize = 0;
            _imageLength = 0;
            _iterationCount = 0;
            _seqNo = 0;
            _totalPrintCount = 1;
            DataAccess.IsPrintNotification = false;
        }
        #endregion
    }
    #endregion

}
