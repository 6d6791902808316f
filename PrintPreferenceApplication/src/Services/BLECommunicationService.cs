using System;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Model;
using Utils;

namespace PrintPreferenceApplication.Services
{
    /// <summary>
    /// The application's Bluetooth state and the events the view models raise for each other. The
    /// events are static because each view model resolves its own instance.
    /// </summary>
    public class BLECommunicationService : IBLECommunicationService
    {
        /// <summary>
        /// Show or hide the main window's spinner.
        /// </summary>
        public static event Action<bool> SpinnerVisibilityEvent;

        /// <summary>
        /// Enable or disable the main window while an operation runs.
        /// </summary>
        public static event Action<bool> WindowEnableDisableEvent;

        /// <summary>
        /// Remove the device that failed to connect from the list.
        /// </summary>
        public static event Action<bool> UpdateDeviceListEvent;

        /// <summary>
        /// A printer was connected or disconnected.
        /// </summary>
        public static event Action<bool> DeviceConnectedEvent;

        /// <summary>
        /// Device discovery started or stopped on its own.
        /// </summary>
        public static event Action<bool> DiscoverySpinnerEvent;

        /// <summary>
        /// Connect the current printer again.
        /// </summary>
        public static event Action<bool> ReconnectionRequest;

        /// <summary>
        /// A printer's link was lost.
        /// </summary>
        public static event Action<BleDeviceModel, AbnormalSystemError> SignalLostNotificationEvent;

        /// <summary>
        /// What the application is doing with Bluetooth.
        /// </summary>
        public static ApplicationState ApplicationBleState { get; private set; } = ApplicationState.None;

        public void SetApplicationBleState(ApplicationState applicationState)
        {
            Logger.RalvaVo.Debug($"Application Bluetooth state: {applicationState}");
            ApplicationBleState = applicationState;
        }

        public void InvokeSpinnerVisibilityEvent(bool isVisible)
        {
            SpinnerVisibilityEvent?.Invoke(isVisible);
        }

        public void InvokeWindowEnableDisableEvent(bool isEnabled)
        {
            WindowEnableDisableEvent?.Invoke(isEnabled);
        }

        public void InvokeUpdateDeviceListEvent(bool listShouldUpdate)
        {
            UpdateDeviceListEvent?.Invoke(listShouldUpdate);
        }

        public void InvokeDeviceConnectedEvent(bool isConnected)
        {
            DeviceConnectedEvent?.Invoke(isConnected);
        }

        public void InvokeDiscoverySpinnerEvent(bool isSearching)
        {
            DiscoverySpinnerEvent?.Invoke(isSearching);
        }

        public void InvokeReconnectionRequest(bool isReconnectionRequested)
        {
            ReconnectionRequest?.Invoke(isReconnectionRequested);
        }
    }
}
