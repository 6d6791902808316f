using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Radios;
using Logger;
using Radio = Windows.Devices.Radios.Radio;

namespace TelneVik.Core.System
{
    /// <summary>
    /// Checks whether the host Bluetooth radio is on and can monitor changes (adapter enabled/disabled).
    /// </summary>
    public sealed partial class PcBluetoothStateChecker : IDisposable
    {
        /// <summary>
        /// The message BluetoothRadioTurnedOff carries.
        /// </summary>
        public const string BluetoothOffMessage = "Please Check your PC's Bluetooth settings.";

        private Radio _bluetoothRadio;
        private bool _disposed;

        /// <summary>
        /// Raised when the Bluetooth radio turns off or becomes disabled (non-blocking warning).
        /// </summary>
        public event Action<string> BluetoothRadioTurnedOff;

        /// <summary>
        /// Returns true if the primary Bluetooth radio exists and is on.
        /// </summary>
        public static async Task<bool> IsBluetoothRadioOnAsync()
        {
            // Any failure to query radios is reported as "off" rather than thrown.
            try
            {
                var radios = await Radio.GetRadiosAsync();
                // Only the first Bluetooth radio is checked; with no Bluetooth radio the result is
                // false.
                var bt = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
                return bt != null && bt.State == RadioState.On;
            }
            catch (Exception ex)
            {
                RalvaVo.Error("[PcBluetoothStateChecker] IsBluetoothRadioOnAsync: " + ex.Message, nameof(IsBluetoothRadioOnAsync));
                return false;
            }
        }

        /// <summary>
        /// Subscribes to Bluetooth radio state changes. Call when leaving setup so the user gets a warning if they disable Bluetooth.
        /// </summary>
        public async Task StartMonitoringAsync()
        {
            // Unsubscribes first, so calling this twice does not attach the handler twice.
            StopMonitoring();
            try
            {
                var access = await Radio.RequestAccessAsync();
                // Denied access is only logged; the radio lookup and subscription are still
                // attempted.
                if (access != RadioAccessStatus.Allowed && access != RadioAccessStatus.Unspecified)
                {
                    RalvaVo.Warn($"[PcBluetoothStateChecker] Radio.RequestAccessAsync returned {access}; monitoring may be limited.", nameof(StartMonitoringAsync));
                }

                var radios = await Radio.GetRadiosAsync();
                _bluetoothRadio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
                // Without a Bluetooth radio nothing is subscribed, and the event is never raised.
                if (_bluetoothRadio == null)
                {
                    RalvaVo.Warn("[PcBluetoothStateChecker] No Bluetooth radio found; cannot monitor state.", nameof(StartMonitoringAsync));
                    return;
                }

                _bluetoothRadio.StateChanged += OnBluetoothRadioStateChanged;
            }
            catch (Exception ex)
            {
                RalvaVo.Error("[PcBluetoothStateChecker] StartMonitoringAsync: " + ex.Message, nameof(StartMonitoringAsync));
            }
        }

        private void OnBluetoothRadioStateChanged(Radio sender, object args)
        {
            try
            {
                // Fires for every state other than On, so one turn-off may raise several warnings
                // if the state changes more than once.
                if (sender == null || sender.Kind != RadioKind.Bluetooth)
                    return;
                if (sender.State != RadioState.On)
                {
                    RalvaVo.Warn($"[PcBluetoothStateChecker] Bluetooth radio state is now {sender.State}.", nameof(OnBluetoothRadioStateChanged));
                    BluetoothRadioTurnedOff?.Invoke(BluetoothOffMessage);
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error("[PcBluetoothStateChecker] OnBluetoothRadioStateChanged: " + ex.Message, nameof(OnBluetoothRadioStateChanged));
            }
        }

        public void Dispose()
        {
            // Dispose can be called more than once; only the first call unsubscribes.
            if (_disposed) return;
            _disposed = true;
            StopMonitoring();
        }
    }
}
