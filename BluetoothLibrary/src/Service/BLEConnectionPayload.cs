/*
 * Carries four 16-bit BLE connection parameters and packs them into an 8-byte buffer.
 * AddToByteArray writes each value in field order, two bytes apiece, through ConvertToByteArray.
 */
namespace BluetoothLibrary.Service
{
    public struct BLEConnectionPayload
    {
        public short ConnectionIntervalMin { get; set; }
        public short ConnectionIntervalMax { get; set; }
        public short SlaveLatency { get; set; }
        public short ConnectionSupervisionTimeout { get; set; }

        public BLEConnectionPayload(short intervalMin, short intervalMax, short slaveLatency, short connectionSupervisionTimeout)
        {
            ConnectionIntervalMin = intervalMin;
            ConnectionIntervalMax = intervalMax;
            SlaveLatency = slaveLatency;
            ConnectionSupervisionTimeout = connectionSupervisionTimeout;
        }

        public byte[] AddToByteArray()
        {
            // Bytes 0-1 hold the minimum interval, 2-3 the maximum, 4-5 the latency and 6-7 the
            // supervision timeout.
            byte[] result = new byte[8]
            {
                ConvertToByteArray(ConnectionIntervalMin)[0],
                ConvertToByteArray(ConnectionIntervalMin)[1],
                ConvertToByteArray(ConnectionIntervalMax)[0],
                ConvertToByteArray(ConnectionIntervalMax)[1],
                ConvertToByteArray(SlaveLatency)[0],
                ConvertToByteArray(SlaveLatency)[1],
                ConvertToByteArray(ConnectionSupervisionTimeout)[0],
                ConvertToByteArray(ConnectionSupervisionTimeout)[1]
            };
            return result;
        }
        /// <summary>
        /// Returns the high byte first: the low byte goes to index 1 before the shift, then the
        /// upper eight bits go to index 0, so 0x0190 gives {0x01, 0x90}.
        /// </summary>
        private byte[] ConvertToByteArray(short param)
        {
            byte[] tempBytes = new byte[2] { 0x00, (byte)param };
            param >>= 8;
            tempBytes[0] = (byte)param;
            return tempBytes;
        }
    }
}
