/*
 * Outcomes a parsed response can report; OnDataReceived passes on only those marked OK.
 */
namespace TelneVik.Core.Data
{
    public enum BleResponseStatus
    {
        OK,
        INVALID_LENGTH,
        INVALID_CHECKSUM,
        INVALID_SIGNATURE,
        PARSE_ERROR
    }
}
