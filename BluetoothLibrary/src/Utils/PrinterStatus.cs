/*
 * Printer states from ready and busy to connection, update, battery, film, timeout and door
 * conditions, numbered in declaration order from 0.
 */
namespace BluetoothLibrary.Utils
{
    public enum PrinterStatus 
    {
        Busy,
        Error,
        Ready,
        NotConnected,
        ConnectionLost,
        FirmwareUpdate,
        InsufficientBattery,
        NotEnoughFilm,
        DriverUpdate,
        CommunicationTimeout,
        DoorOpen
    }
}
