/*
 * Big-endian helpers written as byte-array and MemoryStream extension methods. GetInt turns 00 00
 * 01 2C into 300, and a first byte of 0x80 or more gives a negative int. WriteInt writes the same
 * four-byte order back, most significant byte first.
 */
using System.IO;

namespace BluetoothLibrary.Utils
{
    internal static class StreamHelper
    {
        public static int GetShort(this byte[] buf, int offset)
        {
            int output = buf[offset] << 8 | buf[offset + 1];
            return output;
        }

        public static int GetInt(this byte[] buf, int offset)
        {
            int output = buf[offset] << 24 |
                    buf[offset + 1] << 16 |
                    buf[offset + 2] << 8 |
                    buf[offset + 3];
            return output;
        }

        public static void WriteInt(this MemoryStream ms, int i)
        {
            byte[] data = new byte[4];
            data[3] = (byte)i;
            i >>= 8;
            data[2] = (byte)i;
            i >>= 8;
            data[1] = (byte)i;
            i >>= 8;
            data[0] = (byte)i;
            ms.Write(data, 0, 4);
        }
    }
}
