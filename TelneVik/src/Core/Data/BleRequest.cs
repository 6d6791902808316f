using System;
using System.IO;
using TelneVik.Utils;

namespace TelneVik.Core.Data
{
    /// <summary>
    /// Builds BLE request packets in the correct format
    /// 
    /// Packet Format:
    /// [Signature: 0x41 0x62] [Length: 2 bytes] [ModeCode: 1 byte] [TypeCode: 1 byte] [Payload: N bytes] [Checksum: 1 byte]
    /// 
    /// Checksum: 255 - (sum of all bytes before the checksum, mod 256)
    /// Length: Total packet length (7 bytes + payload length)
    /// </summary>
    public class BleRequest
    {
        public BleServiceIdentifier ServiceId { get; set; }
        public byte[] Payload { get; set; }

        public BleRequest(BleServiceIdentifier serviceId, byte[] payload = null)
        {
            ServiceId = serviceId;
            Payload = payload;
        }

        /// <summary>
        /// Build the complete packet in the correct binary format
        /// </summary>
        public byte[] Build()
        {
            try
            {
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms))
                {
                    // 1. Signature (0x41 0x62)
                    bw.Write(BleConstants.REQUEST_SIGNATURE);

                    // 2. Calculate total length
                    ushort totalLength = (ushort)(BleConstants.REQUEST_HEADER_LENGTH + (Payload != null ? Payload.Length : 0));
                    // Big-endian order. BinaryWriter.Write(ushort) would write little-endian, so
                    // the two bytes are written by hand.
                    byte[] lengthBytes = new byte[] { (byte)(totalLength >> 8), (byte)(totalLength & 0xFF) };
                    bw.Write(lengthBytes);

                    // 3. Mode Code and Type Code (ServiceIdentifier)
                    bw.Write(ServiceId.ModeCode);
                    bw.Write(ServiceId.TypeCode);

                    // 4. Payload (if any)
                    if (Payload != null)
                    {
                        bw.Write(Payload);
                    }

                    // 5. Calculate checksum
                    byte[] packetWithoutChecksum = ms.ToArray();
                    byte checksum = CalculateChecksum(packetWithoutChecksum);
                    bw.Write(checksum);

                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Wraps any write failure so callers only need to handle one exception type.
                throw new InvalidOperationException(
                    "Error building BLE request packet",
                    ex);
            }
        }

        /// <summary>
        /// Calculate the checksum over all packet bytes written before the checksum
        /// 
        /// Checksum = 255 - (sum of all content bytes, lower 8 bits)
        /// </summary>
        private byte CalculateChecksum(byte[] data)
        {
            int sum = 0;
            foreach (byte b in data)
            {
                sum += b;
            }
            // Example: bytes summing to 0x1234 keep 0x34 (52), so the checksum is 203, and 52 +
            // 203 = 255.
            sum = sum & 0xFF;
            return (byte)(255 - sum);
        }

        public override string ToString()
        {
            return $"BleRequest[{ServiceId}, PayloadLength: {Payload?.Length ?? 0}]";
        }
    }
}
