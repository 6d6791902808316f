using System;
using System.Linq;
using System.Text;
using TelneVik.Core.Data;
using Logger;
using TelneVik.Utils;

namespace TelneVik.Tasks
{
    /// <summary>
    /// Task for retrieving device information from Teltetro printer
    /// </summary>
    public class GetDeviceInfoTask : BaseTask
    {
        public override TaskType Type => TaskType.GetDeviceInfo;


        /// <summary>
        /// Task state machine for device info retrieval
        /// </summary>
        private DeviceInfoState _infoState;

        /// <summary>
        /// Device information retrieved by this task
        /// </summary>
        public DeviceInfo FetchedInfo { get; private set; }

        /// <summary>
        /// Creates a new GetDeviceInfoTask instance
        /// </summary>
        public GetDeviceInfoTask()
        {
            // Every field starts as an empty string, so an unanswered step leaves "" rather than
            // null.
            FetchedInfo = new DeviceInfo();
            // The sequence is manufacturer, model, serial, hardware revision, firmware revision;
            // each response advances one step.
            _infoState = DeviceInfoState.FetchingManufacturer;
        }

        public override string ToString()
        {
            return $"GetDeviceInfoTask[State: {_infoState}, Fetched: Mfg={FetchedInfo.ManufacturerName}, Model={FetchedInfo.ModelName}, Serial={FetchedInfo.SerialNumber}]";
        }


        /// <summary>
        /// Starts the device info retrieval process
        /// </summary>
        protected override void OnStart()
        {
            SendDeviceInfoRequest(DeviceInformationPayLoad.ManufactureName);
        }

        /// <summary>
        /// Handles the response for device info retrieval
        /// </summary>
        protected override bool OnResponse(BleResponse response)
        {
            // A failed or missing response ends the whole sequence, and BaseTask then records it
            // as a success; fields not yet fetched stay "".
            if (response == null || response.Status != BleResponseStatus.OK)
            {
                // Error - complete task with failure
                return true;
            }

            // Parse the payload
            var value = ParseDeviceInfoPayload(response.Payload);

            // Each case stores the value for the current state, advances the state and sends the
            // next request before returning false.
            switch (_infoState)
            {
                case DeviceInfoState.FetchingManufacturer:
                    FetchedInfo.ManufacturerName = value;
                    _infoState = DeviceInfoState.FetchingModel;
                    SendDeviceInfoRequest(DeviceInformationPayLoad.ModelName);
                    return false; // Continue to next state

                case DeviceInfoState.FetchingModel:
                    FetchedInfo.ModelName = value;
                    _infoState = DeviceInfoState.FetchingSerial;
                    SendDeviceInfoRequest(DeviceInformationPayLoad.SerialNo);
                    return false; // Continue to next state

                case DeviceInfoState.FetchingSerial:
                    FetchedInfo.SerialNumber = value;
                    _infoState = DeviceInfoState.FetchingHWRevision;
                    // Built as soon as the serial number arrives, since model and serial are both
                    // known at that point. For example, model "X" and serial "123" give "X-123".
                    FetchedInfo.DeviceId = $"{FetchedInfo.ModelName}-{FetchedInfo.SerialNumber}";
                    SendDeviceInfoRequest(DeviceInformationPayLoad.HWRevision);
                    return false; // Continue to next state

                case DeviceInfoState.FetchingHWRevision:
                    FetchedInfo.HWRevision = value;
                    _infoState = DeviceInfoState.FetchingFWRevision;
                    SendDeviceInfoRequest(DeviceInformationPayLoad.FWRevision);
                    return false; // Continue to next state

                // The last step returns true without sending, which ends the sequence.
                case DeviceInfoState.FetchingFWRevision:
                    FetchedInfo.FWRevision = value;
                    // All information gathered - complete task
                    return true;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Handles timeout for device info retrieval
        /// </summary>
        protected override void OnTimeout()
        {
            RalvaVo.Error($"GetDeviceInfoTask timeout at state: {_infoState}");
        }

        /// <summary>
        /// Sends a device information request
        /// </summary>
        /// <param name="infoType">Type of information to request</param>
        private void SendDeviceInfoRequest(DeviceInformationPayLoad infoType)
        {
            // The payload is a single byte naming which device-info field to return.
            var payload = new byte[] { (byte)infoType };
            var request = new BleRequest(
                new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_DEVICEINFO),
                payload
            );
            SendRequest(request);
        }

        /// <summary>
        /// Parses the device info payload from response
        /// </summary>
        /// <param name="payload">Response payload</param>
        /// <returns>Parsed string value</returns>
        private static string ParseDeviceInfoPayload(byte[] payload)
        {
            // An empty or null payload yields "" instead of throwing, so the sequence keeps going.
            if (payload == null || payload.Length == 0)
            {
                return "";
            }

            try
            {
                // Payload format: [param(1 byte)][length(1 byte)][data...]
                var index = 1; // Skip param byte
                // Throws if the payload has only one byte; the catch below turns that into "".
                var length = payload[index];
                index++;
                // Take stops at the end of the array, so a length byte larger than the data left
                // returns only the bytes that are present.
                var dataBytes = payload.Skip(index).Take(length).ToArray();
                return Encoding.UTF8.GetString(dataBytes);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Data class holding device information
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Manufacturer name
        /// </summary>
        public string ManufacturerName { get; set; } = "";

        /// <summary>
        /// Model name
        /// </summary>
        public string ModelName { get; set; } = "";

        /// <summary>
        /// Serial number
        /// </summary>
        public string SerialNumber { get; set; } = "";

        /// <summary>
        /// Hardware revision
        /// </summary>
        public string HWRevision { get; set; } = "";

        /// <summary>
        /// Firmware revision
        /// </summary>
        public string FWRevision { get; set; } = "";

        /// <summary>
        /// Device ID (ModelName-SerialNumber)
        /// </summary>
        public string DeviceId { get; set; } = "";

        public override string ToString()
        {
            return $"DeviceInfo[Mfg: {ManufacturerName}, Model: {ModelName}, Serial: {SerialNumber}, HW: {HWRevision}, FW: {FWRevision}]";
        }
    }
}
