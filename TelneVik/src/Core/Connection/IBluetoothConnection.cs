using TelneVik.Core.Data;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace TelneVik.Core.Connection
{
    /// <summary>
    /// Reprezentuje stav připojení k Bluetooth zařízení.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }

    /// <summary>
    /// Rozšířené rozhraní pro Bluetooth připojení s podporou event architecture.
    /// </summary>
    public interface IBluetoothConnection
    {
        ConnectionState CurrentState { get; }
        event Action<ConnectionState> StateChanged;
        event Action<byte[]> DataReceived;
        event Action<string> ErrorOccurred;
        event Action<BleDeviceDto> UnexpectedDisconnect;
        /// <summary>
        /// timeoutMs defaults to 10000 milliseconds, which is 10 seconds.
        /// </summary>
        Task<bool> ConnectAsync(BluetoothLEDevice device, int timeoutMs = 10000);
        Task DisconnectAsync();
        /// <summary>
        /// Returns false when the send fails, and callers treat this as an error.
        /// </summary>
        Task<bool> SendDataAsync(byte[] data);
        BluetoothLEDevice GetConnectedDevice();
    }
}
