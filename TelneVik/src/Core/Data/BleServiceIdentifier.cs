/*
 * Names a service by its mode and type bytes, as BleRequest writes them and BleResponse reads
 * them. Two instances are equal when both bytes match.
 */
namespace TelneVik.Core.Data
{
    /// <summary>
    /// Represents a BLE service identifier using Mode and Type codes
    /// </summary>
    public class BleServiceIdentifier
    {
        public byte ModeCode { get; set; }
        public byte TypeCode { get; set; }

        public BleServiceIdentifier(byte modeCode, byte typeCode)
        {
            ModeCode = modeCode;
            TypeCode = typeCode;
        }

        public override string ToString()
        {
            return $"SID(Mode: 0x{ModeCode:X2}, Type: 0x{TypeCode:X2})";
        }

        public override bool Equals(object obj)
        {
            if (obj is BleServiceIdentifier other)
            {
                return ModeCode == other.ModeCode && TypeCode == other.TypeCode;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Mode goes in the high byte and type in the low byte, so each pair gets a distinct
            // hash; for example, mode 0x01 with type 0x02 gives 0x0102, which is 258.
            return (ModeCode << 8) | TypeCode;
        }
    }
}
