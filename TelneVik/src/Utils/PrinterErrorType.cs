namespace TelneVik.Utils
{
    /// <summary>
    /// Enum showing the printer error type
    /// </summary>
    public enum PrinterErrorType
    {
        /// <summary>
        /// Negative sentinels sit outside the device error codes, so a zero value already means
        /// battery run-out, not success.
        /// </summary>
        NoError = -1,

        BatteryNgError = 0,             // Battery run-out 
        NoBatteryError = 1,             // No battery
        BatteryTempError = 2,           // Battery temperature error
        BatteryChargeFaultError = 3,    // Battery charge fault
        FilmJammedError = 4,            // film or back cover is jammed
        PrinterMechaError = 5,          // Press lever move-back retry over
        DoorOpenError = 6,              // Printer ejection slot is open
        /// <summary>
        /// Codes jump from 6 to 29; values in between fall to ReservedError.
        /// </summary>
        SwAbnormalityError = 29,        // Software abnormality
        HwAbnormalityError = 30,        // Hardware abnormality
        MechaAbnormalityError = 31,     // Mechanical abnormality

        /// <summary>
        /// Used when a response code matches none of the listed values.
        /// </summary>
        ReservedError = -2              // Unresolved Response Code
    }
}
