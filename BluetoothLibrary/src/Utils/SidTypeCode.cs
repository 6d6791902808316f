namespace BluetoothLibrary.Utils
{
    /// <summary>
    /// There are duplicate types in these categories.
    /// Check each method doc to verify validity.
    /// </summary>
    public enum SidTypeCode
    {
        /// <summary>
        /// Values repeat across modes, so a type code is only meaningful together with its
        /// SidModeCode.
        /// </summary>
        ImageInformation=0x00,
        DeviceInfoService=0x01,
        SupportFunctionInfo=0x02,
        /// <summary>
        /// Shares 0x00 with ImageInformation and PrintImageDownloadStart; Enum.ToString may return
        /// any of these names.
        /// </summary>
        FunctionVersionInfo=0x00,
        PrintImageDownloadStart=0x00,
        PrintImageDownloadData=0x01,
        PrintImageDownloadEnd=0x02,
        PrintImage=0x80,
        RejectFilmCover=0x81,
        /// <summary>
        /// 0x03 is shared by three members, so switch statements cannot list them as separate
        /// cases.
        /// </summary>
        BLEConnect=0x03,
        PrintImageDownloadCancel=0x03,
        PrinterOperationHistory=0x03,
        SuccessfulPrintCountInfoType=0x10,
        NumberOfPrintAttemptsType=0x01
    }
}
