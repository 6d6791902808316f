namespace TelneVik.Utils
{
    /// <summary>
    /// BLE constants and protocol definitions
    /// </summary>
    public static class BleConstants
    {
        // ========== Timeout and Size Constants ==========
        
        /// <summary>
        /// Response timeout duration in milliseconds
        /// </summary>
        public const int DEFAULT_TIMEOUT_MS = 15000;
        
        /// <summary>
        /// MTU value when MTU exchange is supported
        /// </summary>
        public const int DEFAULT_MTU_SIZE = 512;
        
        /// <summary>
        /// Length of protocol headers
        /// </summary>
        public const int HEADER_LENGTH = 7;
        
        /// <summary>
        /// Request header length
        /// </summary>
        public const int REQUEST_HEADER_LENGTH = 7;
        
        /// <summary>
        /// Response header length
        /// </summary>
        public const int RESPONSE_HEADER_LENGTH = 5;
        
        /// <summary>
        /// Minimum response length
        /// </summary>
        public const int MIN_RESPONSE_LENGTH = 5;

        // ========== Signatures ==========
        
        /// <summary>
        /// Request packet signature
        /// </summary>
        public static readonly byte[] REQUEST_SIGNATURE = { 0x41, 0x62 };
        
        /// <summary>
        /// Response packet signature
        /// </summary>
        public static readonly byte[] RESPONSE_SIGNATURE = { 0x61, 0x42 };

        // ========== Mode Definitions ==========
        
        /// <summary>
        /// Common mode
        /// </summary>
        public const byte MODE_COMMON = 0x01;
        
        /// <summary>
        /// Information mode
        /// </summary>
        public const byte MODE_INFORMATION = 0x00;
        
        /// <summary>
        /// Printer mode
        /// </summary>
        public const byte MODE_PRINTER = 0x01;
        
        /// <summary>
        /// Printer Originals mode
        /// </summary>
        public const byte MODE_PRINTERORIGINALS = 0x30; // (byte)48
        
        /// <summary>
        /// Print Image mode
        /// </summary>
        public const byte MODE_PRINTIMAGE = 0x10; // (byte)16

        // ========== Type Definitions ==========
        
        /// <summary>
        /// BLE Connect type
        /// </summary>
        public const byte TYPE_BLECONNECT = 0x03;
        
        /// <summary>
        /// Device info type
        /// </summary>
        public const byte TYPE_DEVICEINFO = 0x01;
        
        /// <summary>
        /// Function Version info type
        /// </summary>
        public const byte TYPE_FUNCTIONVERSIONINFO = 0x00;
        
        /// <summary>
        /// Printer information type
        /// </summary>
        public const byte TYPE_PRINTERINFORMATION = 0x10; // (byte)16
        
        /// <summary>
        /// Print image type
        /// </summary>
        public const byte TYPE_PRINTIMAGE = 0x80; // (byte)128
        
        /// <summary>
        /// Print image data download start type
        /// </summary>
        public const byte TYPE_PRINTIMAGEDATADOWNLOADSTART = 0x00;
        
        /// <summary>
        /// Print image data download type
        /// </summary>
        public const byte TYPE_PRINTIMAGEDATADOWNLOAD = 0x01;
        
        /// <summary>
        /// Print image data download end type
        /// </summary>
        public const byte TYPE_PRINTIMAGEDATADOWNLOADEND = 0x02;
        
        /// <summary>
        /// Support function info type
        /// </summary>
        public const byte TYPE_SUPPORTFUNCTIONINFO = 0x02;

        // ========== Parameter Values ==========
        
        /// <summary>
        /// PictureType parameter
        /// </summary>
        public const byte PARAM_PICTYPE = 0x02;
        
        /// <summary>
        /// Printer Operation History Payload flag
        /// </summary>
        public const byte PARAM_PRINTEROPERATIONHISTORYPAYLOAD = 0x03;
        
        /// <summary>
        /// Printer Originals Payload flag
        /// </summary>
        public const byte PARAM_PRINTERORIGINALSPAYLOAD = 0x01;
        
        /// <summary>
        /// Support Function Info Payload flag
        /// </summary>
        public const byte PARAM_SUPPORTFUNCTIONINFOPAYLOAD = 0x02;

        // ========== Connection Parameter Values ==========
        
        /// <summary>
        /// Minimum connection interval (1.25ms units) = 12*1.25ms = 15ms
        /// </summary>
        public static readonly byte[] PARAM_CONNECTIONINTERVAL_MIN = { 0x00, 0x0C };
        
        /// <summary>
        /// Maximum connection interval (1.25ms units) = 12*1.25ms = 15ms
        /// </summary>
        public static readonly byte[] PARAM_CONNECTIONINTERVAL_MAX = { 0x00, 0x0C };
        
        /// <summary>
        /// Supervision timeout (10ms units) = 400*10ms = 4s
        /// </summary>
        public static readonly byte[] PARAM_CONNECTIONSUPERVISIONTIMEOUT = { 0x01, 0x90 };
        
        /// <summary>
        /// Slave-side latency
        /// </summary>
        public static readonly byte[] PARAM_SLAVELATENCY = { 0x00, 0x00 };

        // ========== Image Option Parameter Values ==========
        
        /// <summary>
        /// Natural
        /// </summary>
        public const byte PICOPT_NATURAL = 0x00;
        
        /// <summary>
        /// Rich
        /// </summary>
        public const byte PICOPT_RICH = 0x08;

        // ========== BLE Service UUIDs ==========
        
        /// <summary>
        /// Main BLE service UUID
        /// </summary>
        public static readonly string SERVICE_UUID = "70954782-2d83-473d-9e5f-81e1d02d5273";
        
        /// <summary>
        /// TX Characteristic UUID (Write)
        /// </summary>
        public static readonly string TX_CHARACTERISTIC_UUID = "70954783-2d83-473d-9e5f-81e1d02d5273";
        
        /// <summary>
        /// RX Characteristic UUID (Notify)
        /// </summary>
        public static readonly string RX_CHARACTERISTIC_UUID = "70954784-2d83-473d-9e5f-81e1d02d5273";
    }
}
