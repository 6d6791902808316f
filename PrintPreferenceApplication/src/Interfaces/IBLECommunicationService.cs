using Utils;

namespace PrintPreferenceApplication.Interfaces
{
    /// <summary>
    /// The application's Bluetooth state and the events the view models raise for each other.
    /// </summary>
    public interface IBLECommunicationService
    {
        void SetApplicationBleState(ApplicationState applicationState);

        void InvokeSpinnerVisibilityEvent(bool isVisible);

        void InvokeWindowEnableDisableEvent(bool isEnabled);

        void InvokeUpdateDeviceListEvent(bool listShouldUpdate);

        void InvokeDeviceConnectedEvent(bool isConnected);

        void InvokeDiscoverySpinnerEvent(bool isSearching);

        void InvokeReconnectionRequest(bool isReconnectionRequested);
    }
}
