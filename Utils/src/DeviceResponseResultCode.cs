namespace Utils
{
    /// <summary>
    /// DeviceResponseResultCode constant.
    /// </summary>
    public enum DeviceResponseResultCode
    {
        /// <summary>
        /// Normal response.
        /// </summary>
        NormalResponse = 0x00,

        /// <summary>
        /// Printer busy.
        /// </summary>
        PrinterBusy = 0x01,

        /// <summary>
        /// Parameter error.
        /// </summary>
        ParameterError = 0x81,

        /// <summary>
        /// Sequence error
        /// </summary>
        SequenceError = 0x82,

        /// <summary>
        /// Other users in use
        /// </summary>
        OtherUsersInUse = 0x83,

        /// <summary>
        /// Communication time out.
        /// </summary>
        CommunicationTimeout = 0x85,

        /// <summary>
        /// The remaining battery level does not enough to print.
        /// </summary>
        InsufficientBattery = 0x90,

        /// <summary>
        /// Battery not inserted.
        /// </summary>
        NoBattery = 0x91,

        /// <summary>
        /// Overheat detection error.
        /// </summary>
        Overheat = 0x92,

        /// <summary>
        /// Battery charge fault detection error.
        /// </summary>
        BatteryChargeFault = 0x93,

        /// <summary>
        /// Door open error.
        /// </summary>
        DoorOpen = 0xB0,

        /// <summary>
        /// No film pack error.
        /// </summary>
        NoFilmPack = 0xB1,

        /// <summary>
        /// No remaining film error.
        /// </summary>
        NoFilmRemaining = 0xB2,

        /// <summary>
        /// No image data error.
        /// </summary>
        NoImageData = 0xB3,

        /// <summary>
        /// Film or Cover jammed error.
        /// </summary>
        FilmOrCoverJammed = 0xB4,

        /// <summary>
        /// Other print errors
        /// </summary>
        OtherPrintError = 0xB5,

        /// <summary>
        /// Now printing error.
        /// </summary>
        NowPrintError = 0xC2,

        /// <summary>
        /// Software error.
        /// </summary>
        SoftwareAbnormality = 0xF0,

        /// <summary>
        /// Hardware error.
        /// </summary>
        HardwareAbnormality = 0xF1,

        /// <summary>
        /// Mechanical error.
        /// </summary>
        MechanicalAbnormality = 0xF2,

        /// <summary>
        /// Unknown error.
        /// </summary>
        Unknown = 0xF3
    }
}
