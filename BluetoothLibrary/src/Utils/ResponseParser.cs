/*
 * Reads response frames. The status code is at index 6, the two bytes at index 4 are returned by
 * GetResponseMode, and the payload runs from index 7 up to, but not including, the last byte.
 * GetResponse stores the frame in the static _response, which GetStatus and GetResponseMode then
 * read, so GetResponse must be called first and all callers share that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace BluetoothLibrary.Utils
{
    public static class ResponseParser
    {
        static byte[] _response;

        public static DeviceResponseResultCode GetResponse(byte[] byteResponse, out List<byte> payloadData)
        {
            _response = byteResponse;
            payloadData = GetPayLoad(byteResponse).ToList();
            return GetStatus();
        }

        public static byte[] GetPayLoad(byte[] response)
        {
            const int iStart = 7;
            int iLength = response.Length - 2;

            // The payload length is response.Length - 8: a 10-byte frame yields bytes 7 and 8, and
            // an 8-byte frame yields an empty array. A frame shorter than 8 bytes gives a negative
            // array size, which throws.
            var tempBytes = new byte[(iLength - iStart) + 1];
            Array.Copy(response, iStart, tempBytes, 0, (iLength - iStart) + 1);

            return tempBytes;
        }

        public static byte[] GetResponseMode()
        {
            const int iStart = 4;
            var sidValueBytes = new byte[2];
            Array.Copy(_response, iStart, sidValueBytes, 0, 2);
            return sidValueBytes;
        }

        public static DeviceResponseResultCode GetStatus()
        {
            return (DeviceResponseResultCode)_response[6];
        }
    }
}
