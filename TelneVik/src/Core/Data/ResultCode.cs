namespace TelneVik.Core.Data;

/// <summary>
/// Result code for BLE responses
/// </summary>
public enum ResultCode
{
    /// <summary>
    /// Values mirror the result byte sent by the printer; codes 0x80 and above are failures, while
    /// PrinterBusy is a non-error state worth retrying.
    /// </summary>
    NormalResponse = 0x00,                  // Normal response
    PrinterBusy = 0x01,                     // Printer busy
    ParameterError = 0x81,                  // Parameter error
    SequenceError = 0x82,                   // Sequence error
    OtherUsersInUse = 0x83,                 // Error due to being in use by another user
    CommunicationTimeout = 0x85,            // Communication timeout
    InsufficientBattery = 0x90,             // Insufficient battery charge
    NoBattery = 0x91,                       // No battery charge
    Overheat = 0x92,                        // Overheated
    BatteryChargeFault = 0x93,              // Battery charge fault
    DoorOpen = 0xB0,                        // Eject opening open
    NoFilmPack = 0xB1,                      // Film pack empty or cover not closed
    NoFilmRemaining = 0xB2,                 // No film remaining
    NoImageData = 0xB3,                     // No image data
    FilmOrCoverJammed = 0xB4,               // Film or cover jammed
    OtherPrintError = 0xB5,                 // Other error occurred
    NowPrintError = 0xC2,                   // Now printing error occurred
    /// <summary>
    /// The three abnormality codes line up with the 29 to 31 entries of PrinterErrorType.
    /// </summary>
    SoftwareAbnormality = 0xF0,             // Software error (beep on printer's unit)
    HardwareAbnormality = 0xF1,             // Hardware error (beep on printer's unit)
    MechanicalAbnormality = 0xF2,           // Mechanical error (beep on printer's unit)
    /// <summary>
    /// Also the catch-all for any code above 0xF2.
    /// </summary>
    Unknown = 0xF3                          // None of the above ~ (beep on printer's unit)
}
