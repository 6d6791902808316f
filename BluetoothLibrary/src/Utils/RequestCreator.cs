/*
 * Builds a request frame from a two-byte header, a two-byte big-endian length, the mode and type
 * codes, the optional payload and a final checksum byte. The checksum covers every byte before it.
 */
using Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BluetoothLibrary.Utils
{
    public static class RequestCreator
    {
        public static byte[] ClientToServer = { 0x41, 0x62 };

        public static byte[] CreateRequest(SidModeCode sidModeCode, SidTypeCode sidTypeCode, byte[] payload)
        {
            try
            {
                var requestPacket = new List<byte> { ClientToServer[0], ClientToServer[1] };
                // The 7 counts header 2, length 2, mode 1, type 1 and checksum 1, so the length
                // covers the whole frame. A 3-byte payload gives 10, written as 0x00 0x0A, and a
                // 10-byte frame.
                var lengthOfRequestPacket = 7; // 7 is the general command format length
                if (payload != null)
                {
                    lengthOfRequestPacket += payload.Length;
                }

                var stream = new MemoryStream();

                WriteShort(stream, lengthOfRequestPacket);

                stream.Flush();
                var lengthBytes = stream.ToArray();
                foreach (var lengthByte in lengthBytes)
                {
                    requestPacket.Add(lengthByte); // 3rd & 4th byte is the Request Packet length
                }

                requestPacket.Add((byte)sidModeCode);
                requestPacket.Add((byte)sidTypeCode);

                if (payload != null)
                {
                    foreach (var payloadByte in payload)
                    {
                        requestPacket.Add(payloadByte);
                    }
                }

                byte[] newPacketToBeSent = requestPacket.ToArray();
                byte lastByte = ComputeAdditionChecksum(newPacketToBeSent);
                var completePacket = AddByteToArray(newPacketToBeSent, lastByte);
                return completePacket;
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into a null return, so callers must check for
                // null.
                RalvaVo.Error("Exception in CreateRequest: " + ex.Message, "CreateRequest");
                return null;
            }
        }

        private static byte[] AddByteToArray(byte[] packet, byte checkSum)
        {
            byte[] newArray = new byte[packet.Length + 1];
            packet.CopyTo(newArray, 0);
            newArray[packet.Length] = checkSum;
            return newArray;
        }

        /// <summary>
        /// Keeps the low 8 bits of the byte sum and subtracts them from 0xFF. A sum of 0x1234 gives
        /// 0xFF - 0x34 = 0xCB, so the frame's bytes plus the checksum always sum to 0xFF modulo
        /// 256.
        /// </summary>
        public static byte ComputeAdditionChecksum(byte[] data)
        {
            int sum = data.Sum(x => x);
            sum &= 0xFF;
            int checkSum = 0xFF - sum;
            checkSum &= 0xFF;
            return (byte)checkSum;
        }

        /// <summary>
        /// Writes the most significant byte first. Only the low 16 bits of length are written, so a
        /// value above 65535 loses its upper bits.
        /// </summary>
        public static void WriteShort(MemoryStream ms, int length)
        {
            byte[] data = new byte[2];
            data[1] = (byte)length;
            length >>= 8;
            data[0] = (byte)length;
            ms.Write(data, 0, 2);
        }
    }
}
