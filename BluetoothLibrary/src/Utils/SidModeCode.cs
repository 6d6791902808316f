/*
 * Mode codes with explicit values; declaration order differs from numeric order, so Common is 0x01
 * and PrintImage is 0x10.
 */
namespace BluetoothLibrary.Utils
{
    public enum SidModeCode
    {
        Information = 0x00,
        PrintImage = 0x10,
        Common = 0x01,
        PrinterOriginals = 0x30
    }
}
