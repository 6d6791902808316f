/*
 * Holds device identification strings: manufacturer, model, serial number, and firmware and
 * hardware revisions.
 */
namespace BluetoothLibrary.DTO
{
    public class VersionDto
    {
        public string ManufacturerName { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
        public string FWRevision { get; set; }
        public string HWRevision { get; set; }        
    }
}
