// Stand-in for the Windows Runtime radio types (Windows.Devices.Radios): one Bluetooth radio
// whose state the simulated host holds.
using System.Collections.Generic;
using BluetoothStandIn;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Other,
        WiFi,
        MobileBroadband,
        Bluetooth,
        FM
    }

    public enum RadioState
    {
        Unknown,
        On,
        Off,
        Disabled
    }

    public enum RadioAccessStatus
    {
        Unspecified,
        Allowed,
        DeniedByUser,
        DeniedBySystem
    }

    /// <summary>
    /// The PC's Bluetooth radio.
    /// </summary>
    public sealed class Radio
    {
        internal static readonly Radio Bluetooth = new Radio();

        private Radio()
        {
        }

        public RadioKind Kind => RadioKind.Bluetooth;

        public RadioState State => SimulatedHost.RadioState;

        public event TypedEventHandler<Radio, object> StateChanged;

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return AsyncOperation<IReadOnlyList<Radio>>.FromResult(new List<Radio> { Bluetooth });
        }

        /// <summary>
        /// Access is always Allowed in this stub, unlike Windows, where the user or the system can
        /// deny it.
        /// </summary>
        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync()
        {
            return AsyncOperation<RadioAccessStatus>.FromResult(RadioAccessStatus.Allowed);
        }

        internal void RaiseStateChanged()
        {
            StateChanged?.Invoke(this, null);
        }
    }
}
