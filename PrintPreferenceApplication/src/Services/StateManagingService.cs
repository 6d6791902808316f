using Utils;

namespace PrintPreferenceApplication.Services
{
    /// <summary>
    /// The program's process, image and PC Bluetooth states, shared by the view models and services.
    /// </summary>
    public static class StateManagingService
    {
        public static ProcessState currentState = ProcessState.Started;

        public static ImageState currentImageState = ImageState.ImageLoading;

        public static PCBluetoothSettingState currentBluetoothState = PCBluetoothSettingState.BluetoothSettingsEnabled;
    }
}
