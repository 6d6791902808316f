using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrintPreferenceApplication.Model
{
    /// <summary>
    /// A printer in the device list.
    /// </summary>
    public class BleDeviceModel : ReactiveObject
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Set when the device went out of range.
        /// </summary>
        public bool IsDeleted { get; set; }

        [Reactive]
        public bool IsPrinterDriverConnected { get; set; }
    }
}
