/*
 * Five device information fields, from manufacturer name to firmware revision, numbered 0 to 4 in
 * declaration order.
 */
namespace BluetoothLibrary.Utils
{
    public enum DeviceInformationPayLoad
    {
        ManufactureName,
        ModelName,
        SerialNo,
        HWRevision,
        FWRevision
    }
}
