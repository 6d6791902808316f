/*
 * Rebuilds replies from chunks that may split or join packets, and splits outgoing data into
 * MTU-sized pieces. ProcessReceivedData appends each chunk to a buffer kept across calls and skips
 * ahead to the response signature. It then reads a big-endian length that covers the whole packet
 * and cuts out every packet that is fully present. FragmentForMtu keeps no state.
 */
using TelneVik.Core.Data;
using TelneVik.Utils;
using Logger;
using System;
using System.Collections.Generic;

namespace TelneVik.Core.Communication
{
    public class BleDataHandler
    {
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>
        /// Zpracuje příchozí data, vrátí pole kompletních odpovědí. Fragmentace podle MTU, čeká na signaturu a zparsuje délku.
        /// </summary>
        public List<byte[]> ProcessReceivedData(byte[] chunk)
        {
            List<byte[]> completeResponses = new List<byte[]>();
            if (chunk == null || chunk.Length == 0)
            {
                RalvaVo.Error("[DataHandler] Received null or empty chunk", nameof(ProcessReceivedData));
                return completeResponses;
            }
            _buffer.AddRange(chunk);

            while (_buffer.Count >= 4) // Minimum: signature(2) + length(2)
            {
                int sigIndex = FindSignature(_buffer);
                if (sigIndex < 0)
                {
                    // When no signature is found, the last byte is kept because it may be a first
                    // signature byte whose partner arrives in the next chunk.
                    if (_buffer.Count > 1)
                        _buffer.RemoveRange(0, _buffer.Count - 1);
                    break;
                }
                if (sigIndex > 0)
                {
                    _buffer.RemoveRange(0, sigIndex);
                }
                if (_buffer.Count < 4)
                {
                    break;
                }
                // Big-endian and counting the whole packet, signature included. For length bytes
                // 0x00 0x0A, ten bytes are taken from the start of the buffer.
                ushort length = (ushort)((_buffer[2] << 8) | _buffer[3]);
                if (length < BleConstants.MIN_RESPONSE_LENGTH)
                {
                    RalvaVo.Warn($"[DataHandler] Invalid length: {length}, minimum is {BleConstants.MIN_RESPONSE_LENGTH}", nameof(ProcessReceivedData));
                    // Dropping one byte makes the next search start past this false signature
                    // instead of matching it again.
                    _buffer.RemoveAt(0);
                    continue;
                }
                if (_buffer.Count < length)
                {
                    RalvaVo.Error($"[DataHandler] Incomplete packet: have {_buffer.Count} bytes, need {length}", nameof(ProcessReceivedData));
                    // The partial packet stays in the buffer and is completed by later chunks.
                    break;
                }

                byte[] response = _buffer.GetRange(0, length).ToArray();
                completeResponses.Add(response);
                _buffer.RemoveRange(0, length);
            }

            return completeResponses;
        }

        /// <summary>
        /// Fragmentuje data do chunků podle MTU.
        /// </summary>
        public static List<byte[]> FragmentForMtu(byte[] data, int mtuSize = BleConstants.DEFAULT_MTU_SIZE)
        {
            List<byte[]> fragments = new List<byte[]>();
            if (data == null || data.Length == 0)
                return fragments;
            int offset = 0;
            while (offset < data.Length)
            {
                // For 50 bytes and an MTU of 20, this yields pieces of 20, 20 and 10 bytes.
                int chunkSize = Math.Min(mtuSize, data.Length - offset);
                byte[] chunk = new byte[chunkSize];
                Array.Copy(data, offset, chunk, 0, chunkSize);
                fragments.Add(chunk);
                offset += chunkSize;
            }
            return fragments;
        }

        private static int FindSignature(List<byte> data)
        {
            // Stops one short of the end so that data[i + 1] stays in range. A list under two
            // bytes returns -1.
            for (int i = 0; i < data.Count - 1; i++)
            {
                if (data[i] == BleConstants.RESPONSE_SIGNATURE[0] && data[i + 1] == BleConstants.RESPONSE_SIGNATURE[1])
                    return i;
            }
            return -1;
        }
    }
}
