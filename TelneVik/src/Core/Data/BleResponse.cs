using System;
using System.IO;
using TelneVik.Utils;

namespace TelneVik.Core.Data
{
    /// <summary>
    /// Parses and validates BLE response packets
    /// 
    /// Response Packet Format:
    /// [Signature: 0x61 0x42] [Length: 2 bytes] [ModeCode: 1 byte] [TypeCode: 1 byte] [ResultCode: 1 byte] [Payload: N bytes] [Checksum: 1 byte]
    /// </summary>
    public class BleResponse
    {
        public BleServiceIdentifier ServiceId { get; private set; }
        public byte ResultCode { get; private set; }
        public ResultCode ResultCodeEnum { get; private set; }
        public byte[] Payload { get; private set; }
        public BleResponseStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }

        public BleResponse(byte[] data)
        {
            // Starts as OK; the parse steps below downgrade it on the first failure.
            Status = BleResponseStatus.OK;
            ErrorMessage = null;

            try
            {
                ParseResponse(data);
            }
            catch (Exception ex)
            {
                // No exception escapes the constructor; every failure shows up in Status and
                // ErrorMessage.
                Status = BleResponseStatus.PARSE_ERROR;
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Parse the response packet in binary format
        /// </summary>
        private void ParseResponse(byte[] data)
        {
            // Minimum packet size check (7 bytes minimum)
            if (data == null || data.Length < BleConstants.HEADER_LENGTH)
            {
                // ServiceId and Payload stay null on this early return and on the other failure
                // returns, so check Status first.
                Status = BleResponseStatus.INVALID_LENGTH;
                ErrorMessage = $"Response length {data?.Length ?? 0} is less than minimum {BleConstants.HEADER_LENGTH}";
                return;
            }

            // Validate checksum
            if (!ValidateChecksum(data))
            {
                Status = BleResponseStatus.INVALID_CHECKSUM;
                ErrorMessage = "Checksum validation failed";
                return;
            }

            using (var ms = new MemoryStream(data))
            using (var br = new BinaryReader(ms))
            {
                // Read signature (2 bytes)
                br.ReadBytes(2);

                // Read length in bytes [2], [3]
                var lengthBytes = br.ReadBytes(2);
                // The length field is big-endian, matching the request format.
                ushort packetLength = (ushort)((lengthBytes[0] << 8) | lengthBytes[1]);

                if (packetLength < BleConstants.MIN_RESPONSE_LENGTH)
                {
                    Status = BleResponseStatus.INVALID_LENGTH;
                    ErrorMessage = $"Response length {packetLength} is less than minimum {BleConstants.MIN_RESPONSE_LENGTH}";
                    return;
                }

                // Read Mode Code (byte 4) and Type Code (byte 5)
                byte modeCode = br.ReadByte();
                byte typeCode = br.ReadByte();
                ServiceId = new BleServiceIdentifier(modeCode, typeCode);

                // Read Result Code (byte 6)
                ResultCode = br.ReadByte();
                // Cast without a range check; an unknown code gives an unnamed enum value.
                ResultCodeEnum = (ResultCode)ResultCode;

                // Read Payload (variable length)
                int payloadLength = packetLength - 3; // -2 for service id, -1 for result code
                if (payloadLength > 0)
                {
                    // ReadBytes returns fewer bytes if the data is shorter than the length field
                    // says; it does not throw.
                    Payload = br.ReadBytes(payloadLength);
                }
                else
                {
                    Payload = null;
                }
            }
        }

        /// <summary>
        /// Validate checksum by summing all bytes of the packet
        /// </summary>
        private bool ValidateChecksum(byte[] data)
        {
            int sum = 0;

            // Sum all bytes in the packet
            for (int i = 0; i < data.Length; i++)
            {
                sum += data[i];
            }

            // The sum includes the checksum byte itself, so a valid packet always totals 0xFF
            // modulo 256. This is the inverse of BleRequest.CalculateChecksum.
            return (sum & 0xFF) == 0xFF;
        }
    }
}
