using System;
using TelneVik.Core.Data;
using Logger;
using TelneVik.Utils;

namespace TelneVik.Tasks
{
    /// <summary>
    /// Task for retrieving Function Version Information from Teltetro printer
    /// </summary>
    public class GetFunctionVersionInfoTask : BaseTask
    {
        public override TaskType Type => TaskType.GetFunctionVersionInfo;


        /// <summary>
        /// Retrieved Function Version Info
        /// </summary>
        public FunctionVersionInfo FetchedFunctionVersionInfo { get; private set; }

        /// <summary>
        /// Parses the function version info from response payload
        /// </summary>
        /// <param name="payload">Response payload containing function version info</param>
        /// <returns>Parsed FunctionVersionInfo along with IsPrintFunctionAvailable flag</returns>
        public static FunctionVersionInfo ParseFunctionVersion(byte[] payload)
        {
            // Validation happens inside the try so that the argument error is also logged before
            // being rethrown.
            try
            {
                // At least 8 bytes are required, although only bytes 0 to 4 are read.
                if (payload == null || payload.Length < 8)
                {
                    throw new ArgumentException("Invalid payload for function version info");
                }

                // Only bit 0 of byte 0 is used as the print-available flag; the other bits are
                // ignored.
                return new FunctionVersionInfo
                {
                    IsPrintFunctionAvailable = (payload[0] & 1) == 1,
                    DeviceInfoVersion = payload[1],
                    SupportImageInfoVersion = payload[2],
                    BatteryInfoVersion = payload[3],
                    PrinterFunctionInfoVersion = payload[4],
                };
            }
            catch (Exception e)
            {
                RalvaVo.Error(e.Message);
                // Rethrows after logging; OnResponse then ends the task as failed.
                throw;
            }

        }

        /// <summary>
        /// A missing response, or one whose payload the parser cannot read, ends the task as failed.
        /// </summary>
        protected override bool OnResponse(BleResponse response)
        {
            try
            {
                FetchedFunctionVersionInfo = ParseFunctionVersion(response.Payload);
            }
            catch (Exception ex)
            {
                RalvaVo.Error($"GetFunctionVersionInfoTask: Error parsing response - {ex.Message}");
                Finish(false, response);
                return false;
            }
            // A single response completes the task.
            return true;
        }

        /// <summary>
        /// Sends the function version info request
        /// </summary>
        protected override void OnStart()
        {

            // Sends an empty payload; only the mode and type select this request.
            var request = new BleRequest(
                new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_FUNCTIONVERSIONINFO),
                new byte[0] // No payload required for this request
            );

            RalvaVo.Debug("GetFunctionVersionInfoTask: Sending function version info request");
            SendRequest(request);
        }
    }

    /// <summary>
    /// Data class holding function version information
    /// </summary>
    public class FunctionVersionInfo
    {
        /// <summary>
        /// Device info function version
        /// </summary>
        public int DeviceInfoVersion { get; set; }

        /// <summary>
        /// Support image info function version
        /// </summary>
        public int SupportImageInfoVersion { get; set; }

        /// <summary>
        /// Battery info function version
        /// </summary>
        public int BatteryInfoVersion { get; set; }

        /// <summary>
        /// Printer function info version
        /// </summary>
        public int PrinterFunctionInfoVersion { get; set; }

        /// <summary>
        /// Print function availability flag
        /// </summary>
        public bool IsPrintFunctionAvailable { get; set; }


    }
}
