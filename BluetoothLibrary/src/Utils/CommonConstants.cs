/*
 * Fixed values shared by the library: service and characteristic UUID strings, a device name
 * prefix, timeouts, link connection parameters, and picture type and option codes. They are static
 * readonly rather than const, so other assemblies read the values at run time instead of copying
 * them in at compile time.
 */
namespace BluetoothLibrary.Utils
{
    public static class CommonConstants
    {
        public static readonly string s_ServiceUuid = "70954782-2d83-473d-9e5f-81e1d02d5273";
        public static readonly string s_RequestCharacteristicUuid = "70954783-2d83-473d-9e5f-81e1d02d5273";
        public static readonly string s_ResponseCharacteristicUuid = "70954784-2d83-473d-9e5f-81e1d02d5273";

        public static readonly int s_BLEConnectionTimeout = 6000; // inclusive of additional 1s for retries
        public static readonly string s_DeviceNamePrefix = "TELTETRO";

        public static readonly byte s_PrintRequestRunning = 127;

        public static readonly short s_ConnectionIntervalMinLinkWide = 12;
        public static readonly short s_ConnectionIntervalMaxLinkWide = 12;
        public static readonly short s_SlaveLatencyLinkWide = 0;
        public static readonly short s_ConnectionSupervisionTimeoutLinkWide = 400;

        //RequestPicOption
        public static readonly byte s_PicOptionNone = 0x00;
        public static readonly byte s_PicOptionRich = 0x08;

        //RequestPicType
        public static readonly byte s_PicTypeJpeg = 0x02;

        /// <summary>
        /// Both equal 120000; s_BLEConnectionTimeout above is a separate, much shorter value.
        /// </summary>
        public static readonly int s_ConnectionTimeout = 120 * 1000;
        public static readonly int s_ResponseTimeInterval = 120 * 1000;
        public static readonly int ApplicationStateCheckInterval = 15000;
    }
}
