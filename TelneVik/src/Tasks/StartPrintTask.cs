/*
 * Runs one print job on a BLE printer as a request/response state machine. OnStart converts the
 * image to bytes and asks for printer info, and each later OnResponse call dispatches on
 * _currentState to a handler that checks the reply, sends the next request and sets the next
 * state. The sequence is: pre-print check, connection settings, download start, one data request
 * per image frame, download end, a post-download check, a print command, then status polls every
 * 800 ms until the printer is idle, with the print command repeated for each extra copy. Progress
 * and printer status are raised through events, and one PrintResult instance is updated and reused
 * for the whole job.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelneVik.Core.Data;
using TelneVik.Utils;
using Utils;

namespace TelneVik.Tasks
{
    public class StartPrintTask : BaseTask
    {
        public override TaskType Type => TaskType.StartPrint;

        public PrintResult PrintResult { get; private set; }

        /// <summary>
        /// Every invocation passes the same PrintResult instance, so a handler that keeps the
        /// reference will see later changes to it.
        /// </summary>
        public event Action<PrintResult> ProgressChanged;
        /// <summary>
        /// Raised after the pre-print check whether it passes or fails, when the post-download
        /// check fails, and on each status poll while printing.
        /// </summary>
        public event Action<PrinterInfo> PrinterInfoWhilePrintInProgress;

        /// <summary>
        /// Raised only from OnTimeout. The task itself does not report an error message for a
        /// timeout.
        /// </summary>
        public event Action PrintTimeout;
        private int _targetPrintCount = 1;
        /// <summary>
        /// One-based number of the copy being printed. It is compared against _targetPrintCount
        /// after each status poll that finds the printer idle.
        /// </summary>
        private int _currentPrintCount = 1;

        /// <summary>
        /// This starting value never takes effect, because OnStart moves to PrePrintCheck before
        /// the first request is sent.
        /// </summary>
        private PrintState _currentState = PrintState.SendDownloadStart;
        private readonly PrintRequest _printRequest;
        /// <summary>
        /// Set from the download-start reply. Every frame after its 4-byte index is this many
        /// bytes, including the padded last one.
        /// </summary>
        private int _frameSize;
        private byte[] _imageData;
        /// <summary>
        /// Zero-based index of the next frame to send. It only advances when a frame is
        /// acknowledged.
        /// </summary>
        private int _currentFrameIndex;
        private int _totalFrames;
        private const byte _reservedByte = 0;
        /// <summary>
        /// Holds four 2-byte connection parameters at offsets 0, 2, 4 and 6.
        /// </summary>
        private readonly int _bleConnectRequestPayloadSize = 8;
        const int PrintStatusPollDelayMs = 800;
        /// <summary>
        /// Battery levels are 3-bit values from 0 to 7, so only a level of 0 is refused.
        /// </summary>
        const int MinBatteryLevelForPrint = 1;

        public StartPrintTask(PrintRequest printRequest)
        {
            _printRequest = printRequest ?? throw new ArgumentNullException(nameof(printRequest));
            PrintResult = new PrintResult();
        }

        protected override void OnStart()
        {
            try
            {
                // A PrintCount of 0, 1 or a negative number still prints once, because extra
                // copies are only sent while the current count is below the target. For example,
                // PrintCount 3 sends print commands for copies 1, 2 and 3.
                _targetPrintCount = _printRequest.PrintCount;
                _currentPrintCount = 1;
                _imageData = ImageToByte(_printRequest.Image);

                Logger.RalvaVo.Debug($"StartPrintTask: Image converted to bytes, size: {_imageData.Length}", "OnStart");

                SendPrePrintCheckRequest();
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Error converting image: {ex.Message}", "OnStart");
                // If the conversion throws, for example on a null image, the task ends through
                // Finish(false, null) before any request goes out.
                Finish(false, null);
            }
        }

        /// <summary>
        /// Returns true on every failure path and at final completion. Returns false whenever
        /// another request has just been sent or a poll has been scheduled.
        /// </summary>
        protected override bool OnResponse(BleResponse response)
        {
            // A null or non-OK response ends the task without setting PrintResult.ErrorMessage.
            if (response == null || response.Status != BleResponseStatus.OK)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Invalid response in state {_currentState}", "OnResponse");
                return true;
            }

            try
            {
                switch (_currentState)
                {
                    case PrintState.PrePrintCheck:
                        return HandlePrePrintCheckResponse(response);
                    case PrintState.BleConnectionSettingsCommand:
                        return HandleBleConnectionSettingsCommandResponse(response);
                    case PrintState.SendDownloadStart:
                        return HandleDownloadStartResponse(response);
                    case PrintState.SendImageData:
                        // The image-data, download-end and print-command handlers take no response
                        // argument, so the reply payload is not checked in those states.
                        return HandleImageDataResponse();
                    case PrintState.SendDownloadEnd:
                        return HandleDownloadEndResponse();
                    case PrintState.SendPostDownloadEndCheck:
                        return HandlePostDownloadEndCheck(response);
                    case PrintState.SendPrintCommand:
                        return HandlePrintCommandResponse();
                    case PrintState.WaitForPrintCompletion:
                        return HandlePrinterInfoResponse(response);
                    // Covers Finished and any state with no handler, which ends the task.
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Error in OnResponse: {ex.Message}", "OnResponse");
                return true;
            }
        }

        /// <summary>
        /// Only logs and raises PrintTimeout. No request is resent and no state is changed here.
        /// </summary>
        protected override void OnTimeout()
        {
            Logger.RalvaVo.Error($"StartPrintTask: Timeout in state {_currentState}", "OnTimeout");
            PrintTimeout?.Invoke();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. For example, an open cover with
        /// no film reports "Back cover is open". On failure this method also writes
        /// PrinterErrorType into the info object it was given.
        /// </summary>
        private bool CheckPrinterCondition(PrinterInfo info)
        {
            if (info.BackCoverOpen)
            {
                PrintResult.ErrorMessage = "Back cover is open";
                info.PrinterErrorType = ResultCode.DoorOpen;
                return false;
            }

            if (info.PrinterOperationFlag)
            {
                PrintResult.ErrorMessage = "Printer is busy";
                info.PrinterErrorType = ResultCode.PrinterBusy;
                return false;
            }

            // FilmRemaining is a 4-bit count from 0 to 15, so in practice this fails only at 0.
            if (info.FilmRemaining <= 0)
            {
                PrintResult.ErrorMessage = "No film remaining";
                info.PrinterErrorType = ResultCode.NoFilmRemaining;
                return false;
            }

            if (info.BatteryRemaining < MinBatteryLevelForPrint)
            {
                PrintResult.ErrorMessage = "Insufficient battery";
                info.PrinterErrorType = ResultCode.InsufficientBattery;
                return false;
            }

            // Overwrites the PrinterErrorType that ParsePrinterInfo derived from the error kind,
            // setting it to Unknown.
            if (info.PrinterErrorFlag || info.PrinterErrorKind != 0)
            {
                PrintResult.ErrorMessage = $"Printer error kind: {info.PrinterErrorKind}";
                info.PrinterErrorType = ResultCode.Unknown;
                return false;
            }

            return true;
        }

        private void SchedulePrinterInfoPoll()
        {
            // The delay runs on the thread pool, so the handler returns false at once and the next
            // info request is sent from a background thread 800 ms later.
            Task.Run(async () =>
            {
                await Task.Delay(PrintStatusPollDelayMs);

                // Stops a poll that was scheduled before the task ended, or before a printer error
                // set the state to Finished.
                if (IsFinished || _currentState == PrintState.Finished)
                {
                    Logger.RalvaVo.Debug("StartPrintTask: Aborting stale polling attempt - task already finished", "SchedulePrinterInfoPoll");
                    return;
                }

                SendPrinterInfoRequest();
            });
        }

        private void SendPrinterInfoRequest()
        {
            // Outside these three states this call does nothing. That is why
            // HandleDownloadEndResponse must set SendPostDownloadEndCheck before calling it.
            if (_currentState != PrintState.WaitForPrintCompletion &&
                _currentState != PrintState.SendPrintCommand &&
                _currentState != PrintState.SendPostDownloadEndCheck)
            {
                return;
            }
            // Keeping SendPostDownloadEndCheck routes the reply to HandlePostDownloadEndCheck.
            // From SendPrintCommand or WaitForPrintCompletion the reply goes to
            // HandlePrinterInfoResponse instead.
            _currentState = _currentState == PrintState.SendPostDownloadEndCheck ? PrintState.SendPostDownloadEndCheck : PrintState.WaitForPrintCompletion;
            var payload = new byte[] { BleConstants.PARAM_SUPPORTFUNCTIONINFOPAYLOAD };
            var request = new BleRequest(new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_SUPPORTFUNCTIONINFO), payload);
            Logger.RalvaVo.Debug("StartPrintTask: Sending printer info request for print status", "SendPrinterInfoRequest");
            SendRequest(request);
        }

        private static bool TryParsePrinterStatus(byte[] payload, out bool printerOperationFlag, out int printerErrorKind)
        {
            printerOperationFlag = false;
            printerErrorKind = 0;
            // Nine bytes are needed because the error kind occupies bytes 5 to 8.
            if (payload == null || payload.Length < 9)
            {
                return false;
            }

            byte statusFlags = payload[2];
            printerOperationFlag = (statusFlags & 0x02) != 0;
            // Big-endian: bytes 00 00 01 02 give an error kind of 258.
            printerErrorKind = (payload[5] << 24) | (payload[6] << 16) | (payload[7] << 8) | payload[8];
            return true;
        }

        private bool HandlePrinterInfoResponse(BleResponse response)
        {
            if (response.ServiceId == null || response.ServiceId.ModeCode != BleConstants.MODE_INFORMATION ||
                response.ServiceId.TypeCode != BleConstants.TYPE_SUPPORTFUNCTIONINFO)
            {
                Logger.RalvaVo.Error("StartPrintTask: Unexpected response while waiting for print completion", "HandlePrinterInfoResponse");
                return true;
            }

            // A payload shorter than 9 bytes ends the task with an error message, before the event
            // is raised.
            if (!TryParsePrinterStatus(response.Payload, out var printerOperationFlag, out var printerErrorKind))
            {
                PrintResult.ErrorMessage = "Invalid printer info payload during print status check";
                return true;
            }
            // ParsePrinterInfo cannot fail on length here, since TryParsePrinterStatus already
            // required at least 9 bytes.
            PrinterInfoWhilePrintInProgress?.Invoke(ParsePrinterInfo(response.Payload));
            if (printerErrorKind != 0)
            {
                PrintResult.ErrorMessage = $"Printer error kind: {printerErrorKind}";
                _currentState = PrintState.Finished;
                return true;
            }

            // The printer is still busy, so the state stays WaitForPrintCompletion and another
            // poll is scheduled.
            if (printerOperationFlag)
            {
                SchedulePrinterInfoPoll();
                return false;
            }

            // Extra copies reuse the image already downloaded, so only the print command is sent
            // again.
            if (_currentPrintCount < _targetPrintCount)
            {
                _currentPrintCount++;
                SendPrintCommandRequest();
                return false;
            }

            // This is the only place Success is set to true.
            PrintResult.Success = true;
            PrintResult.PrintState = PrintState.Finished;
            ProgressChanged?.Invoke(PrintResult);
            return true;
        }

        private void SendBleConnectionSettingsCommand()
        {
            _currentState = PrintState.BleConnectionSettingsCommand;
            var payload = new byte[_bleConnectRequestPayloadSize];

            // Each Array.Copy takes the first two bytes of its parameter constant.
            Array.Copy(BleConstants.PARAM_CONNECTIONINTERVAL_MIN, 0, payload, 0, 2);
            Array.Copy(BleConstants.PARAM_CONNECTIONINTERVAL_MAX, 0, payload, 2, 2);
            Array.Copy(BleConstants.PARAM_SLAVELATENCY, 0, payload, 4, 2);
            Array.Copy(BleConstants.PARAM_CONNECTIONSUPERVISIONTIMEOUT, 0, payload, 6, 2);

            var request = new BleRequest(new BleServiceIdentifier(BleConstants.MODE_COMMON, BleConstants.TYPE_BLECONNECT), payload);
            Logger.RalvaVo.Debug("StartPrintTask: Sending BLE connection settings command", "SendBleConnectionSettingsCommand");
            SendRequest(request);
        }

        private bool HandleBleConnectionSettingsCommandResponse(BleResponse response)
        {
            // The result code is only written to the console. The download starts whatever the
            // printer answered.
            Console.WriteLine("StartPrintTask: BLE connection settings command acknowledged ---> " + response.ResultCodeEnum.ToString());
            SendDownloadStartRequest();
            return false;
        }

        private void SendPrePrintCheckRequest()
        {
            // Setting the state here makes OnResponse route the reply to
            // HandlePrePrintCheckResponse.
            _currentState = PrintState.PrePrintCheck;
            var payload = new byte[] { BleConstants.PARAM_SUPPORTFUNCTIONINFOPAYLOAD };
            var request = new BleRequest(new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_SUPPORTFUNCTIONINFO), payload);
            Logger.RalvaVo.Debug("StartPrintTask: Sending pre-print printer info request", "SendPrePrintCheckRequest");
            SendRequest(request);
        }

        private bool HandlePrePrintCheckResponse(BleResponse response)
        {
            if (response.ServiceId == null || response.ServiceId.ModeCode != BleConstants.MODE_INFORMATION ||
                response.ServiceId.TypeCode != BleConstants.TYPE_SUPPORTFUNCTIONINFO)
            {
                PrintResult.ErrorMessage = "Unexpected pre-print response";
                return true;
            }

            // A payload shorter than 8 bytes makes ParsePrinterInfo throw. OnResponse catches it
            // and ends with true, leaving ErrorMessage unset.
            var printer = ParsePrinterInfo(response.Payload);
            if (!CheckPrinterCondition(printer))
            {
                // Listeners see PrinterErrorFlag set for any failed condition, even a cover or
                // battery problem where the printer itself reported no error.
                printer.PrinterErrorFlag = true;
                PrinterInfoWhilePrintInProgress?.Invoke(printer);

                return true;
            }
            PrinterInfoWhilePrintInProgress?.Invoke(printer);
            // Prepare in-memory image payload once pre-check passes.
            _imageData = ImageToByte(_printRequest.Image);
            Logger.RalvaVo.Debug($"StartPrintTask: Pre-check OK, image size: {_imageData.Length}", "HandlePrePrintCheckResponse");

            // The connection settings are sent only after the pre-check passes, and their reply is
            // what starts the download.
            SendBleConnectionSettingsCommand();
            return false;
        }

        private void SendDownloadStartRequest()
        {
            _currentState = PrintState.SendDownloadStart;

            // Prepare download start payload (8 bytes)
            var payload = new byte[8];
            // Layout: picture type, option, two reserved bytes, then the image length in bytes.
            payload[0] = BleConstants.PARAM_PICTYPE;
            // An ImageFilter of 0 (Rich) sends the rich option and any other value the natural one.
            payload[1] = _printRequest.ImageFilter == 0 ? BleConstants.PICOPT_RICH : BleConstants.PICOPT_NATURAL;
            payload[2] = _reservedByte; // RFU
            payload[3] = _reservedByte; // RFU

            // Image size (4 bytes, big-endian)
            Array.Copy(BitConverter.GetBytes(_imageData.Length), 0, payload, 4, 4);
            // BitConverter follows machine byte order, so it is reversed on little-endian hosts.
            // For example, 100000 bytes is sent as 00 01 86 A0.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(payload, 4, 4);
            }

            // Create request
            var request = new BleRequest(new BleServiceIdentifier(BleConstants.MODE_PRINTIMAGE, BleConstants.TYPE_PRINTIMAGEDATADOWNLOADSTART), payload);
            SendRequest(request);
        }

        private bool HandleDownloadStartResponse(BleResponse response)
        {
            try
            {
                // The first 4 bytes hold the frame size chosen by the printer.
                if (response.Payload == null || response.Payload.Length < 4)
                {
                    Logger.RalvaVo.Error("StartPrintTask: Invalid download start response payload", "HandleDownloadStartResponse");
                    return true;
                }

                _frameSize = BitConverter.ToInt32(response.Payload, 0);
                if (BitConverter.IsLittleEndian)
                {
                    // The frame size arrives big-endian. For example, 00 00 03 84 gives 900.
                    _frameSize = IPAddress.NetworkToHostOrder(_frameSize);
                }

                // Ceiling division, so a partial last frame still counts. For example, 100000
                // bytes at 900 per frame gives (100000 + 899) / 900 = 112 frames. A frame size of
                // 0 throws here, and the catch below ends the task with true.
                _totalFrames = (_imageData.Length + _frameSize - 1) / _frameSize;

                Logger.RalvaVo.Debug($"StartPrintTask: Download started, FrameSize: {_frameSize}, TotalFrames: {_totalFrames}", "HandleDownloadStartResponse");

                PrintResult.PrintState = PrintState.SendImageData;
                PrintResult.ProgressPercent = 0;
                ProgressChanged?.Invoke(PrintResult);

                // Start sending image frames
                _currentFrameIndex = 0;
                // Only the first frame is sent here. Each acknowledgement then triggers the next.
                SendNextImageFrame();

                return false;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Error handling download start response: {ex.Message}", "HandleDownloadStartResponse");
                return true;
            }
        }

        private void SendNextImageFrame()
        {
            // Runs after the last acknowledged frame. With empty image data there are zero frames,
            // so the download-end request follows straight away.
            if (_currentFrameIndex >= _totalFrames)
            {
                _currentState = PrintState.SendDownloadEnd;
                SendDownloadEndRequest();
                return;
            }

            _currentState = PrintState.SendImageData;

            // For example, frame index 111 with a 900-byte frame size starts at offset 99900.
            int offset = _currentFrameIndex * _frameSize;
            int remaining = Math.Min(_frameSize, _imageData.Length - offset);

            // Prepare frame payload with index (4 bytes, big-endian)
            var payload = new byte[4 + remaining];

            // The frame index is sent as 4 big-endian bytes ahead of the image bytes.
            Array.Copy(BitConverter.GetBytes(_currentFrameIndex), 0, payload, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(payload, 0, 4);
            }

            Array.Copy(_imageData, offset, payload, 4, remaining);

            // For the last frame, pad to match frame index byte (4) + fixed frame size
            if (remaining < _frameSize)
            {
                // The extra bytes stay zero. Continuing the example, 100 data bytes give a
                // 104-byte payload padded to 904.
                var paddedPayload = new byte[4 + _frameSize];
                Array.Copy(payload, paddedPayload, payload.Length);
                payload = paddedPayload;
                Logger.RalvaVo.Debug($"StartPrintTask: Last frame padded from {4 + remaining} to {payload.Length} bytes", "SendNextImageFrame");
            }

            // Create request
            int percent = (_currentFrameIndex * 100) / _totalFrames;
            // The percentage logged here counts frames already acknowledged. For example, frame
            // index 111 of 112 gives 99%.
            Logger.RalvaVo.Debug($"StartPrintTask: Sending frame {_currentFrameIndex + 1}/{_totalFrames}, " +
                $"payload: {payload.Length} bytes ({percent}%)", "SendNextImageFrame");

            var request = new BleRequest(new BleServiceIdentifier(BleConstants.MODE_PRINTIMAGE, BleConstants.TYPE_PRINTIMAGEDATADOWNLOAD), payload);
            SendRequest(request);
        }

        private bool HandleImageDataResponse()
        {
            try
            {
                // The index moves forward only after the printer acknowledges a frame, so the
                // percent and the next offset both reflect confirmed frames. The last
                // acknowledgement of 112 frames gives 112 * 100 / 112 = 100%.
                _currentFrameIndex++;
                int percent = (_currentFrameIndex * 100) / _totalFrames;

                PrintResult.ProgressPercent = percent;
                PrintResult.PrintState = PrintState.SendImageData;
                ProgressChanged?.Invoke(PrintResult);

                Logger.RalvaVo.Debug($"StartPrintTask: Frame {_currentFrameIndex} acknowledged", "HandleImageDataResponse");

                // Send next frame
                SendNextImageFrame();
                return false;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Error handling image data response: {ex.Message}", "HandleImageDataResponse");
                return true;
            }
        }

        private void SendDownloadEndRequest()
        {
            // This repeats the state set by SendNextImageFrame, so the method can also be called
            // on its own.
            _currentState = PrintState.SendDownloadEnd;

            PrintResult.PrintState = _currentState;
            ProgressChanged?.Invoke(PrintResult);

            // The download-end request carries an empty payload.
            var request = new BleRequest(new BleServiceIdentifier(BleConstants.MODE_PRINTIMAGE, BleConstants.TYPE_PRINTIMAGEDATADOWNLOADEND), new byte[0]);
            Logger.RalvaVo.Debug("StartPrintTask: Sending download end request", "SendDownloadEndRequest");
            SendRequest(request);
        }

        private bool HandleDownloadEndResponse()
        {
            try
            {
                Logger.RalvaVo.Debug("StartPrintTask: Download completed", "HandleDownloadEndResponse");
                // Must be set before SendPrinterInfoRequest, which does nothing while the state is
                // SendDownloadEnd.
                _currentState = PrintState.SendPostDownloadEndCheck;
                // Blocks the thread handling this response for 500 ms before the status request is
                // sent.
                Task.Delay(500).Wait();
                PrintResult.PrintState = _currentState;
                SendPrinterInfoRequest();

                return false;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Error handling download end response: {ex.Message}", "HandleDownloadEndResponse");
                return true;
            }
        }

        private bool HandlePostDownloadEndCheck(BleResponse response)
        {
            try
            {
                // The reply must be printer info. Any other service ends the task.
                if (response.ServiceId == null || response.ServiceId.ModeCode != BleConstants.MODE_INFORMATION || response.ServiceId.TypeCode != BleConstants.TYPE_SUPPORTFUNCTIONINFO)
                {
                    PrintResult.ErrorMessage = "Unexpected pre-print response";
                    return true;
                }

                var printer = ParsePrinterInfo(response.Payload);
                // A printer that still reports itself as busy fails here, just as in the pre-print
                // check.
                if (!CheckPrinterCondition(printer))
                {
                    printer.PrinterErrorFlag = true;
                    PrinterInfoWhilePrintInProgress?.Invoke(printer);

                    return true;
                }

                // Moves to SendPrintCommand for the first copy.
                _currentState = PrintState.SendPrintCommand;
                PrintResult.PrintState = _currentState;
                SendPrintCommandRequest();


                return false;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Error handling post download end response: {ex.Message}", "HandlePostDownloadEndCheck");
                return true;
            }
        }

        private bool HandlePrintCommandResponse()
        {
            try
            {
                // The state stays SendPrintCommand until the scheduled poll runs.
                // SendPrinterInfoRequest then switches it to WaitForPrintCompletion.
                Logger.RalvaVo.Debug("StartPrintTask: Print command accepted", "HandlePrintCommandResponse");

                // Start continuous polling for printer status until print is completed.
                SchedulePrinterInfoPoll();

                return false;
            }
            catch (Exception ex)
            {
                Logger.RalvaVo.Error($"StartPrintTask: Error handling print command response: {ex.Message}", "HandlePrintCommandResponse");
                return true;
            }
        }

        private void SendPrintCommandRequest()
        {
            // Setting the state here makes OnResponse route the acknowledgement to
            // HandlePrintCommandResponse.
            _currentState = PrintState.SendPrintCommand;

            // Update print result
            PrintResult.CurrentPrintCount = _currentPrintCount;
            // Listeners get the copy number through ProgressChanged before the command is sent.
            PrintResult.TargetPrintCount = _targetPrintCount;
            PrintResult.PrintState = PrintState.SendPrintCommand;
            ProgressChanged?.Invoke(PrintResult);

            // Create request
            var request = new BleRequest(new BleServiceIdentifier(BleConstants.MODE_PRINTIMAGE, BleConstants.TYPE_PRINTIMAGE), new byte[0]);
            Logger.RalvaVo.Debug("StartPrintTask: Sending print command", "SendPrintCommandRequest");
            SendRequest(request);
        }

        // Helper methods
        private static byte[] ImageToByte(Image imageToPrint)
        {
            // This throw is what makes OnStart fail on a missing image.
            if (imageToPrint == null) throw new ArgumentNullException(nameof(imageToPrint));
            var converter = new ImageConverter();
            // Uses System.Drawing's ImageConverter to encode the Image object as a byte array.
            // That byte array is what gets sent to the printer frame by frame.
            return (byte[])converter.ConvertTo(imageToPrint, typeof(byte[]));
        }

        private static PrinterInfo ParsePrinterInfo(byte[] payload)
        {
            try
            {
                PrinterInfo info = new PrinterInfo();
                // The fields read below need bytes 1 to 4, plus the 8-byte minimum checked here.
                if (payload == null || payload.Length < 8)
                {
                    throw new ArgumentException("Payload too short for printer info");
                }

                byte filmAndBattery = payload[1];
                byte statusFlags = payload[2];

                // Byte 1 packs film, battery and charge state. For example, 0xB5 gives film 5,
                // battery (0xB5 >> 4) & 0x07 = 3, and the charge flag set.
                info.FilmRemaining = filmAndBattery & 0x0F;
                info.BatteryRemaining = (filmAndBattery >> 4) & 0x07;
                info.ChargeFlag = (filmAndBattery & 0x80) != 0;
                // Byte 2 bits: bit 0 is cover open, bit 1 is busy, bit 2 is error, and the high
                // nibble is operation info.
                info.BackCoverOpen = (statusFlags & 0x01) != 0;
                info.PrinterOperationFlag = (statusFlags & 0x02) != 0;
                info.PrinterErrorFlag = (statusFlags & 0x04) != 0;
                info.PrinterOperationInfo = (statusFlags >> 4) & 0x0F;
                info.PrinterExitResult = payload[3];
                info.PrintTime = payload[4];
                // With an 8-byte payload the error kind defaults to 0, which passes the error
                // check in CheckPrinterCondition.
                int printerErrorKindValue = payload.Length >= 9
                    ? (payload[5] << 24) | (payload[6] << 16) | (payload[7] << 8) | payload[8]
                    : 0;
                info.PrinterErrorKind = printerErrorKindValue;
                // This derived type can be overwritten later by CheckPrinterCondition when a
                // condition fails.
                info.PrinterErrorType = PrinterErrorTypeHelper.GetResultCodeFromErrorKind(printerErrorKindValue);

                info.BatteryRemainingAmountType = GetBatteryRemainingAmountType(info.BatteryRemaining);
                return info;
            }
            catch (Exception)
            {
                // Any failure, including the length check above, is rethrown as a plain
                // ArgumentException and the original message is dropped.
                throw new ArgumentException("Printer info parse error");
            }
        }
        static BatteryLevel GetBatteryRemainingAmountType(int batteryRemaining)
        {
            // A battery value with no matching BatteryLevel member is reported as Empty.
            if (!Enum.IsDefined(typeof(BatteryLevel), batteryRemaining))
            {
                return BatteryLevel.Empty;
            }

            return (BatteryLevel)batteryRemaining;
        }
    }

    /// <summary>
    /// Input to StartPrintTask. The image is required, and the other values change the download
    /// option and the number of copies.
    /// </summary>
    public class PrintRequest
    {
        public Image Image { get; set; }
        /// <summary>
        /// Only 0 selects the rich option. Any other value selects natural.
        /// </summary>
        public int ImageFilter { get; set; }
        /// <summary>
        /// Values below 1 still produce a single print.
        /// </summary>
        public int PrintCount { get; set; } = 1;
    }

    /// <summary>
    /// One shared instance per task, mutated in place as the job moves through its states and
    /// passed to every ProgressChanged call.
    /// </summary>
    public class PrintResult
    {
        public PrintState PrintState { get; set; }
        public int ProgressPercent { get; set; }
        public bool Success { get; set; }
        public int TargetPrintCount { get; set; } = 1;
        public int CurrentPrintCount { get; set; } = 1;
        /// <summary>
        /// Stays empty unless a check fails. Several failure paths end the task without setting it.
        /// </summary>
        public string ErrorMessage { get; set; } = "";
    }
}
