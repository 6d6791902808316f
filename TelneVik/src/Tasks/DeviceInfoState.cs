/*
 * Two internal enums list the same five device fields in matching order, as fetch states and as
 * payloads.
 */
namespace TelneVik.Tasks;

internal enum DeviceInfoState
{
    FetchingManufacturer,
    FetchingModel,
    FetchingSerial,
    FetchingHWRevision,
    FetchingFWRevision
}

internal enum DeviceInformationPayLoad
{
    ManufactureName,
    ModelName,
    SerialNo,
    HWRevision,
    FWRevision
}
