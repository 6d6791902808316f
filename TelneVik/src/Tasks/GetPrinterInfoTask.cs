using System;
using System.IO;
using TelneVik.Core.Data;
using Logger;
using TelneVik.Utils;
using Utils;

namespace TelneVik.Tasks
{
    /// <summary>
    /// Task for retrieving printer status information including battery, film count, and error states
    /// </summary>
    public class GetPrinterInfoTask : BaseTask
    {

        public override TaskType Type => TaskType.GetPrinterInfo;


        /// <summary>
        /// Printer Information retrieved by this task
        /// </summary>
        public PrinterInfo FetchedInfo { get; private set; }

        /// <summary>
        /// Creates a new GetPrinterInfoTask instance
        /// </summary>
        public GetPrinterInfoTask()
        {
            // Created up front so ToString and readers never see null before a response.
            FetchedInfo = new PrinterInfo();
        }

        public override string ToString()
        {
            return $"GetPrinterInfoTask[Film: {FetchedInfo.FilmRemaining}, Battery: {FetchedInfo.BatteryRemaining}%, Errors: {FetchedInfo.PrinterErrorKind}]";
        }


        /// <summary>
        /// Sends the initial support function info request
        /// </summary>
        protected override void OnStart()
        {
            // The same type code is used for both the first request and the history request. The
            // leading payload byte tells the two responses apart.
            byte[] payload = new byte[] { BleConstants.PARAM_SUPPORTFUNCTIONINFOPAYLOAD };
            var request = new BleRequest(
                new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_SUPPORTFUNCTIONINFO),
                payload
            );

            RalvaVo.Debug("GetPrinterInfoTask: Sending printer info request");
            SendRequest(request);
        }

        /// <summary>
        /// Handles response for printer info task
        /// </summary>
        protected override bool OnResponse(BleResponse response)
        {
            if (response == null || response.Status != BleResponseStatus.OK)
            {
                RalvaVo.Error("GetPrinterInfoTask: Invalid response");
                return true; // Complete task with failure
            }

            try
            {
                // Dispatch is on the response's type code: type 2 chains into further requests,
                // and type 0x10 is the last step.
                switch (response.ServiceId.TypeCode)
                {
                    case BleConstants.TYPE_SUPPORTFUNCTIONINFO: // Check for type 2 (Support Function Info)
                        HandleSupportFunctionInfo(response);
                        return false; // Continue to next request

                    // 0x10 matches the type code sent with the originals request, so this case
                    // handles that reply.
                    case BleConstants.TYPE_PRINTERINFORMATION: // Printer Information (Print History)
                        GetNumberOfPrintAttempts(response.Payload); // Process the received payload
                        return true; // Complete task

                    // An unexpected type code ends the task with whatever has been collected so
                    // far.
                    default:
                        return true; // All information gathered - complete task
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error($"GetPrinterInfoTask: Error parsing response - {ex.Message}");
                // A parse error ends the task, and BaseTask still marks it successful.
                return true; // Complete task with failure
            }
        }

        /// <summary>
        /// Handles timeout for printer info task
        /// </summary>
        protected override void OnTimeout()
        {
            RalvaVo.Error("GetPrinterInfoTask: Timeout waiting for response");
        }

        /// <summary>
        /// Handles Support Function Info response and continues to print history
        /// </summary>
        private void HandleSupportFunctionInfo(BleResponse response)
        {

            // The byte echoes the parameter that was requested: 0x02 means status, followed by a
            // history request; 0x03 means history, followed by an originals request.
            if (response.Payload[0] == BleConstants.PARAM_SUPPORTFUNCTIONINFOPAYLOAD) // SupportFunctionInfoPayload
            {
                // Indexing byte 0 throws on an empty payload; the exception is caught in
                // OnResponse.
                ParsePrinterInfo(response.Payload);
                SendPrinterOperationHistoryRequest();

            }
            else if (response.Payload[0] == BleConstants.PARAM_PRINTEROPERATIONHISTORYPAYLOAD) // PrinterOperationHistoryPayload
            {
                GetNumberOfSuccessfulPrints(response.Payload); // Process the printer operation history payload
                SendPrinterOriginalsRequest(); // Send request for printer originals
            }
        }

        /// <summary>
        /// Parses printer information from response payload
        /// </summary>
        private void ParsePrinterInfo(byte[] payload)
        {
            // The check allows 8 bytes, but payload[8] is read below, so a 9-byte payload is
            // needed to avoid an exception.
            if (payload == null || payload.Length < 8)
                throw new ArgumentException("Payload too short for printer info");

            // Parse first byte (bit 0-3: film remaining, bit 4-6: battery, bit 7: charge flag)
            byte filmAndBattery = payload[1];
            byte statusFlags = payload[2];
            // Film count fits in 4 bits, so it ranges 0..15.
            FetchedInfo.FilmRemaining = filmAndBattery & 0x0f; // bit 0-3
            // Battery is a 3-bit level from 0..7, not a percentage.
            FetchedInfo.BatteryRemaining = (filmAndBattery >> 4) & 0x07; // bit 4-6
            FetchedInfo.ChargeFlag = (filmAndBattery & 0x80) != 0; // bit 7
            FetchedInfo.BackCoverOpen = (statusFlags & 0x01) != 0; // bit 0
            FetchedInfo.PrinterOperationFlag = (statusFlags & 0x02) != 0; // bit 1
            FetchedInfo.PrinterErrorFlag = (statusFlags & 0x04) != 0; // bit 2
            FetchedInfo.PrinterOperationInfo = (statusFlags >> 4) & 0x0F; // bit 4-7
            FetchedInfo.PrinterExitResult = payload[3];
            FetchedInfo.PrintTime = payload[4];
            // Big-endian error word. For example, bytes 00 00 00 41 give 0x41, which maps to
            // InsufficientBattery because bit 0 takes precedence over bit 6.
            var errorKind = (payload[5] << 24) | (payload[6] << 16) | (payload[7] << 8) | payload[8];
            FetchedInfo.PrinterErrorKind = errorKind;
            FetchedInfo.PrinterErrorType = PrinterErrorTypeHelper.GetResultCodeFromErrorKind(errorKind);
            // Levels with no matching enum value become Empty.
            FetchedInfo.BatteryRemainingAmountType = GetBatteryRemainingAmountType(FetchedInfo.BatteryRemaining);
        }

        /// <summary>
        /// Sends printer operation history request to get print statistics
        /// </summary>
        private void SendPrinterOperationHistoryRequest()
        {
            byte[] payload = new byte[] { BleConstants.PARAM_PRINTEROPERATIONHISTORYPAYLOAD };
            var request = new BleRequest(
                new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_SUPPORTFUNCTIONINFO),
                payload
            );

            RalvaVo.Debug("GetPrinterInfoTask: Sending printer operation history request.");
            SendRequest(request);
        }

        /// <summary>
        /// Processes print history response
        /// </summary>
        private void GetNumberOfSuccessfulPrints(byte[] payload)
        {
            // The count is the 4 bytes after the leading parameter byte.
            byte[] countBytes = new byte[4];
            using (var memoryStream = new MemoryStream(payload))
            {
                memoryStream.Position = 1; // Skip first byte
                // A short payload leaves the unread bytes of countBytes as zero, with no
                // exception. For example, a 3-byte payload fills only 2 bytes.
                memoryStream.Read(countBytes, 0, countBytes.Length); // Read 4 bytes
            }
            FetchedInfo.TotalNumberOfSuccessfulPrint =
                GetInt(countBytes, 0); 
        }

        /// <summary>
        /// Sends printer originals request to get film type information
        /// </summary>
        private void SendPrinterOriginalsRequest()
        {
            // MODE_PRINTIMAGE (0x10) is passed as the type argument and equals
            // TYPE_PRINTERINFORMATION, which is the value OnResponse matches.
            var request = new BleRequest(
                new BleServiceIdentifier(BleConstants.MODE_PRINTERORIGINALS, BleConstants.MODE_PRINTIMAGE),
                new byte[] { BleConstants.PARAM_PRINTERORIGINALSPAYLOAD }
            );

            RalvaVo.Debug("GetPrinterInfoTask: Sending printer originals request.");
            SendRequest(request);
        }

        /// <summary>
        /// Processes printer originals response
        /// </summary>
        private void GetNumberOfPrintAttempts(byte[] payload)
        {
            if (payload == null || payload.Length < 8)
                throw new ArgumentException("Payload too short for printer info.");

            byte[] countBytes = new byte[4];
            using (var memoryStream = new MemoryStream(payload))
            {
                memoryStream.Position = 1; // Skip first byte
                memoryStream.Read(countBytes, 0, countBytes.Length); // Read 4 bytes
            }
            // Big-endian count. For example, 00 00 01 2C gives 300.
            FetchedInfo.TotalNumberOfPrintAttempts =
                GetInt(countBytes, 0); 
        }

        /// <summary>
        /// Gets battery remaining amount type from integer value
        /// </summary>
        private static BatteryLevel GetBatteryRemainingAmountType(int batteryRemaining)
        {
            // Values 0..7 not defined in BatteryLevel fall back to Empty rather than an undefined
            // enum value.
            if (!Enum.IsDefined(typeof(BatteryLevel), batteryRemaining))
            {
                return BatteryLevel.Empty;
            }

            return (BatteryLevel)batteryRemaining;
        }

        /// <summary>
        /// Calculates an integer from 4 bytes (big-endian)
        /// </summary>
        private static int GetInt(byte[] buf, int offset)
        {
            // This shifts the first byte into the top 8 bits, so a value of 0x80 or above gives a
            // negative int.
            return ((((buf[offset] << 8) | buf[offset + 1]) << 8) | buf[offset + 2]) << 8 | buf[offset + 3];
        }

    }

    /// <summary>
    /// Data class holding printer information
    /// </summary>
    public class PrinterInfo
    {
        /// <summary>
        /// Film remaining count
        /// </summary>
        public int FilmRemaining { get; set; }

        /// <summary>
        /// Battery remaining level
        /// </summary>
        public int BatteryRemaining { get; set; }

        /// <summary>
        /// Battery charging flag
        /// </summary>
        public bool ChargeFlag { get; set; }

        /// <summary>
        /// Back cover open status
        /// </summary>
        public bool BackCoverOpen { get; set; }

        /// <summary>
        /// Printer operation flag
        /// </summary>
        public bool PrinterOperationFlag { get; set; }

        /// <summary>
        /// Printer error flag
        /// </summary>
        public bool PrinterErrorFlag { get; set; }

        /// <summary>
        /// Printer operation info
        /// </summary>
        public int PrinterOperationInfo { get; set; }

        /// <summary>
        /// Printer exit result
        /// </summary>
        public byte PrinterExitResult { get; set; }

        /// <summary>
        /// Print time
        /// </summary>
        public int PrintTime { get; set; }

        /// <summary>
        /// Printer error kind
        /// </summary>
        public int PrinterErrorKind { get; set; } = -1;

        /// <summary>
        /// Printer error type (mapped from error kind)
        /// </summary>
        public ResultCode PrinterErrorType { get; set; } = ResultCode.Unknown;

        /// <summary>
        /// Battery remaining amount type
        /// </summary>
        public BatteryLevel BatteryRemainingAmountType { get; set; }

        /// <summary>
        /// Total number of print attempts (lifetime)
        /// </summary>
        public int TotalNumberOfPrintAttempts { get; set; }

        /// <summary>
        /// Total number of successful prints (lifetime)
        /// </summary>
        public int TotalNumberOfSuccessfulPrint { get; set; }

        public override string ToString()
        {
            // The "%" suffix is applied to a 0..7 level, not a percentage.
            return $"PrinterInfo[Film: {FilmRemaining}, Battery: {BatteryRemaining}%, Charging: {ChargeFlag}, BackCover: {(BackCoverOpen ? "Open" : "Closed")}, Error: {PrinterErrorKind}]";
        }
    }
}
