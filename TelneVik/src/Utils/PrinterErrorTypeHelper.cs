using TelneVik.Core.Data;

namespace TelneVik.Utils
{
    /// <summary>
    /// Helper class for parsing printer error types
    /// </summary>
    public static class PrinterErrorTypeHelper
    {
        /// <summary>
        /// Parses an error value to return the corresponding PrinterErrorType.
        /// Returns the highest priority error from multiple error flags.
        /// </summary>
        /// <param name="errorValue">Binary value representing printer error state</param>
        /// <returns>Parsed PrinterErrorType</returns>
        public static PrinterErrorType Parse(int errorValue)
        {
            // Zero means no flag is set, so it short-circuits before any bit test.
            if (errorValue == 0)
            {
                return PrinterErrorType.NoError;
            }

            // Bits: MSB ............ LSB (32 bits)
            // 0 (LSB) .. 6: Printer error flags 0 .. 6
            // 29 .. 31 (MSB): Printer error flags 7 .. 9
            // Other bits (7 .. 28): Reserved

            // Return the highest priority error
            if (IsBitSet(errorValue, 0)) return PrinterErrorType.BatteryNgError;
            // Checks run from bit 0 upward, so when several flags are set the lowest bit wins;
            // reordering these lines changes which error is reported.
            if (IsBitSet(errorValue, 1)) return PrinterErrorType.NoBatteryError;
            if (IsBitSet(errorValue, 2)) return PrinterErrorType.BatteryTempError;
            if (IsBitSet(errorValue, 3)) return PrinterErrorType.BatteryChargeFaultError;
            if (IsBitSet(errorValue, 4)) return PrinterErrorType.FilmJammedError;
            if (IsBitSet(errorValue, 5)) return PrinterErrorType.PrinterMechaError;
            if (IsBitSet(errorValue, 6)) return PrinterErrorType.DoorOpenError;
            if (IsBitSet(errorValue, 29)) return PrinterErrorType.SwAbnormalityError;
            if (IsBitSet(errorValue, 30)) return PrinterErrorType.HwAbnormalityError;
            if (IsBitSet(errorValue, 31)) return PrinterErrorType.MechaAbnormalityError;

            // Reached only when every set bit lies in 7..28.
            return PrinterErrorType.ReservedError;
        }

        /// <summary>
        /// Maps an error-kind word to a ResultCode. Returns Unknown for zero or when the lowest set
        /// bit is reserved.
        /// </summary>
        public static ResultCode GetResultCodeFromErrorKind(int errorKind)
        {
            var resultCode = ResultCode.Unknown;

            // Bits are scanned from high to low, so the lowest set bit takes precedence
            for (int bit = 31; bit >= 0; bit--)
            {
                // The mask keeps only this bit, so the sign bit at 31 tests the same as any other
                // bit.
                if (((errorKind >> bit) & 0x1) != 1)
                {
                    continue;
                }

                // Each set bit overwrites resultCode, so the last one written (the lowest set bit)
                // is the result. For example, 0x80000011 gives InsufficientBattery.
                switch (bit)
                {
                    case 0: resultCode = ResultCode.InsufficientBattery; break;
                    case 1: resultCode = ResultCode.NoBattery; break;
                    case 2: resultCode = ResultCode.Overheat; break;
                    case 3: resultCode = ResultCode.BatteryChargeFault; break;
                    case 4: resultCode = ResultCode.FilmOrCoverJammed; break;
                    case 5: resultCode = ResultCode.OtherPrintError; break;
                    case 6: resultCode = ResultCode.DoorOpen; break;
                    case 29: resultCode = ResultCode.SoftwareAbnormality; break;
                    case 30: resultCode = ResultCode.HardwareAbnormality; break;
                    case 31: resultCode = ResultCode.MechanicalAbnormality; break;
                    // A reserved bit still overwrites any higher bit seen earlier, so 0x00000180
                    // yields Unknown rather than DoorOpen.
                    default: resultCode = ResultCode.Unknown; break; // reserved
                }
            }

            return resultCode;
        }


        private static bool IsBitSet(int value, int bitPosition)
        {
            return ((value >> bitPosition) & 1) == 1;
        }
    }
}
