/*
 * Runs a request-and-notification exchange with a Bluetooth LE printer over one GATT service.
 * GetServiceAndSubscribeToNotificationHandlerAsync, called by EnableNotification, finds the
 * service, caches its request and response characteristics in static fields and attaches
 * NotificationEventHandler; EnableNotification then turns notifications on by writing the CCCD.
 * Requests are built with RequestCreator and written through SendRequest, and every reply arrives
 * in NotificationEventHandler, which parses it and, for information replies, sends the next
 * request. One call to SendDeviceInformationAcquisitionRequest with ManufactureName therefore
 * walks a fixed chain of device, printer, history, image and print-count queries.
 * SendImageAsPackets sends image data in slices sized from the session's MaxPduSize, and all state
 * is static, so the class holds the characteristics of one device at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using BluetoothLibrary.BusinessLogic;
using BluetoothLibrary.DTO;
using BluetoothLibrary.Service;
using BluetoothLibrary.Utils;
using Logger;

namespace BluetoothLibrary.BusinessLogic
{
    /// <summary>
    /// All members are static and the class has no instance state; the GATT fields below are
    /// overwritten by each call to GetServiceAndSubscribeToNotificationHandlerAsync.
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// Result of the last service enumeration, used to look up the service by s_ServiceUuid.
        /// </summary>
        private static Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceServicesResult gattDeviceServicesResult;
        private static Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceService gattService;
        private static Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicsResult gattCharacteristicsResult;
        /// <summary>
        /// Characteristic whose ValueChanged event feeds NotificationEventHandler;
        /// EnableNotification dereferences it for the CCCD write, so the subscription step must
        /// have found it first.
        /// </summary>
        private static Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic responseGattCharacteristic;
        /// <summary>
        /// Characteristic every outgoing packet is written to; it stays null if the service lacks
        /// the request UUID, and SendRequest then reports an error instead of writing.
        /// </summary>
        private static Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic requestGattCharacteristic;
        /// <summary>
        /// Callback taken from PrintService when a PrintImage notification arrives, and reused when
        /// a Common NotificationInfomation notification later starts the download task; null until
        /// the first PrintImage notification.
        /// </summary>
        private static BluetoothManager.PrintImageResponse printImageResponse;
        /// <summary>
        /// Set to true on each PrintImage notification; nothing in this class sets it back to
        /// false.
        /// </summary>
        public static bool IsPrintNotification;

        /// <summary>
        /// Writes one raw packet to the cached request characteristic, whichever DTO is passed.
        /// Because the method is async void, a caller resumes as soon as the write starts and
        /// cannot observe the outcome; failures reach only RalvaVo or, for a disconnected device,
        /// AbnormalSystemResponse.
        /// </summary>
        public static async void SendRequest(BluetoothLibrary.DTO.BluetoothDeviceDto bluetoothDeviceDTO, byte[] requestPacket)
        {
            try
            {
                Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus gattCommunicationStatus;
                //Check if device is connected
                if (BluetoothManager.connectedDevice == null || (BluetoothManager.connectedDevice?.BluetoothLEDevice == null) || (BluetoothManager.connectedDevice.BluetoothLEDevice?.ConnectionStatus != Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected))
                {
                    RalvaVo.Error(BluetoothManager.connectedDevice?.Name + " device is not connected.Error:DE002");
                    // The connection check above uses BluetoothManager.connectedDevice; the DTO
                    // passed in is only forwarded to the abnormal-response callback here.
                    BluetoothManager.AbnormalSystemResponse(global::Utils.AbnormalSystemError.BleDeviceDisconnected, bluetoothDeviceDTO);
                    return;
                }

                // Null when the subscription step did not find the request UUID; the packet is
                // then dropped after this error.
                if (requestGattCharacteristic == null)
                {
                    RalvaVo.Error($"Request characteristic not found for uuid : {CommonConstants.s_RequestCharacteristicUuid}");
                }
                else
                {
                    // With WriteWithoutResponse the device sends no write acknowledgement; answers
                    // come back only as notifications on the response characteristic.
                    gattCommunicationStatus = await requestGattCharacteristic.WriteValueAsync(requestPacket.AsBuffer(), Windows.Devices.Bluetooth.GenericAttributeProfile.GattWriteOption.WriteWithoutResponse);
                    // A non-success status is only logged at debug level, and the caller is not
                    // told.
                    if (gattCommunicationStatus != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                        RalvaVo.Debug($"Failed to send request.Send request status: {gattCommunicationStatus}");
                }

            }
            catch (Exception ex)
            {
                RalvaVo.Error("Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Method used to enable notification and get the service and subscribe to Notification event handler.
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> EnableNotification(BluetoothLibrary.DTO.BluetoothDeviceDto connectedDevice)
        {
            try
            {
                // Checks the DTO passed in, unlike SendRequest, which checks
                // BluetoothManager.connectedDevice.
                if (connectedDevice?.BluetoothLEDevice == null || connectedDevice.BluetoothLEDevice?.ConnectionStatus != Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
                {
                    RalvaVo.Error(connectedDevice?.Name + " device is not connected.");
                    return false;
                }

                //Get required gatt serivce to monitor state of the device
                if (!await GetServiceAndSubscribeToNotificationHandlerAsync(connectedDevice))
                {
                    RalvaVo.Error("Can't subscribe to notification event handler");
                    return false;
                }

                //Initial CCCD write sometimes fails. Retry has been implemented.
                var gattCommunicationStatus = Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Unreachable;
                // Counts failed attempts; the loop makes at most five CCCD writes. Success on the
                // first try breaks with counter 0, while five failures or exceptions leave counter
                // at 5 and the status of the last attempt.
                int counter = 0;
                do
                {
                    try
                    {
                        // Enables notifications on the response characteristic; the handler is
                        // already attached, but the device sends ValueChanged events only once
                        // this write succeeds.
                        gattCommunicationStatus = await responseGattCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        if (gattCommunicationStatus == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                        {
                            RalvaVo.Debug("Writing CCCD to BluetoothLE device success");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from one attempt is logged and counts as a failed attempt,
                        // so the loop goes on.
                        RalvaVo.Error(ex.Message);
                    }
                    RalvaVo.Debug("Retrying to writing CCCD.. - " + counter);
                    counter++;
                }
                while (counter < 5);

                RalvaVo.Debug($"Writing gatt characteristcs descriptor status : {gattCommunicationStatus}");
                if (gattCommunicationStatus != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                    RalvaVo.Debug($"Writing gatt characteristcs failed after {counter} retry.");

                // True only when the last CCCD write reported Success; any exception outside the
                // retry loop yields false.
                return (gattCommunicationStatus == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success);
            }
            catch (Exception ex)
            {
                RalvaVo.Error($"Exception:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Method to process device information response.Specified payload types in List(string[] DeviceInformationRequestTypes) are processed sequentially.
        /// </summary>
        /// <param name="responsePayLoad"></param>
        public static void ProcessDeviceInformationResponse(List<byte> responsePayLoad)
        {
            try
            {
                // The first payload byte names which device-information field this reply holds. An
                // empty payload makes the indexer throw and the catch only logs it, and values
                // outside the five cases send nothing, which ends the chain.
                switch ((DeviceInformationPayLoad)responsePayLoad[0])
                {
                    // Each case stores its decoded value on
                    // StateManager.bluetoothDeviceDto.Version and then requests the next field, so
                    // fields are fetched one at a time: manufacturer, model, serial, hardware
                    // revision, firmware revision.
                    case DeviceInformationPayLoad.ManufactureName:
                        //Process and assign the response to variables.
                        StateManager.bluetoothDeviceDto.Version.ManufacturerName = DeviceInfoService.ProcessDeviceInformation(responsePayLoad.ToArray());
                        //Send the next device information request
                        SendDeviceInformationAcquisitionRequest(DeviceInformationPayLoad.ModelName);
                        break;

                    case DeviceInformationPayLoad.ModelName:
                        StateManager.bluetoothDeviceDto.Version.ModelName = DeviceInfoService.ProcessDeviceInformation(responsePayLoad.ToArray());
                        SendDeviceInformationAcquisitionRequest(DeviceInformationPayLoad.SerialNo);
                        break;

                    case DeviceInformationPayLoad.SerialNo:
                        StateManager.bluetoothDeviceDto.Version.SerialNumber = DeviceInfoService.ProcessDeviceInformation(responsePayLoad.ToArray());
                        SendDeviceInformationAcquisitionRequest(DeviceInformationPayLoad.HWRevision);
                        break;

                    case DeviceInformationPayLoad.HWRevision:
                        StateManager.bluetoothDeviceDto.Version.HWRevision = DeviceInfoService.ProcessDeviceInformation(responsePayLoad.ToArray());
                        SendDeviceInformationAcquisitionRequest(DeviceInformationPayLoad.FWRevision);
                        break;

                    case DeviceInformationPayLoad.FWRevision:
                        StateManager.bluetoothDeviceDto.Version.FWRevision = DeviceInfoService.ProcessDeviceInformation(responsePayLoad.ToArray());

                        // After the last field the chain moves on to the printer support query;
                        // NotificationEventHandler drives the steps that follow.
                        SendSupportInfoRequest(SidTypeCode.SupportFunctionInfo);
                        break;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error("Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// This event is triggered after subscribed to notification event.This event method is responsible to handle response from the printer.
        /// Supported information types which can be requested to printer from this class are specified in DeviceInformationRequestTypes variable.
        /// (1) On response frame for device information request , Processing of response and sending the request frame for next device information is taken care by this method.
        /// Logic handled in ProcessDeviceInformationResponse method.
        /// (2) On response frame for support information (i.e image support and printer support information), sending request for image and printer support information is taken care by this event.
        /// Processing of image and printer support information is taken care by DeviceInfoService class.
        /// (3) Image print job response,print status can be handled from this event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public static void NotificationEventHandler(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic sender, Windows.Devices.Bluetooth.GenericAttributeProfile.GattValueChangedEventArgs args)
        {
            try
            {
                // Copies the notification buffer into a new byte array before parsing.
                CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] responsePacket);
                // The raw packet is stored on StateManager before parsing, so it is kept even when
                // parsing or handling later throws.
                StateManager.ResponseData = responsePacket;
                List<byte> payLoad;
                //Get response payload and process the response with result codes
                var responseResultCode = ResponseParser.GetResponse(responsePacket, out payLoad);
                switch (responseResultCode)
                {
                    #region Success Response
                    //Process response data if result code is success(Sucessful response).
                    case global::Utils.DeviceResponseResultCode.Sucess:
                        //Get mode and type
                        var responseMode = ResponseParser.GetResponseMode();
                        // responseMode[0] selects the SID mode and responseMode[1] the SID type;
                        // modes other than the four handled here are ignored without a log.
                        switch ((SidModeCode)responseMode[0])
                        {
                            //Device information handling starts here
                            case SidModeCode.Information:
                                switch ((SidTypeCode)responseMode[1])
                                {
                                    //Process device info service response here.
                                    case SidTypeCode.DeviceInfoService:
                                        ProcessDeviceInformationResponse(payLoad);
                                        break;

                                    //Process image info response here.
                                    case SidTypeCode.ImageInformation:
                                        // Replies typed ImageInformation go to ProcessSupportInfo.
                                        // The image support query built in SendSupportInfoRequest
                                        // is sent with type SupportFunctionInfo, so its reply is
                                        // handled in the next case instead.
                                        DeviceInfoService.ProcessSupportInfo(payLoad);
                                        break;
                                    case SidTypeCode.SupportFunctionInfo:
                                        // The first payload byte tells which support query is
                                        // answered, and each answer sends the next query: Printer
                                        // leads to the print-history request, PrintHistory to the
                                        // image request, and Image to the print-count request.
                                        // These are separate ifs, so every check whose value
                                        // equals payLoad[0] runs.
                                        if (payLoad[0] == (byte)SupportInfoPayload.Printer)
                                        {
                                            DeviceInfoService.ProcessPrinterSupportInformation(payLoad.ToArray());
                                            SendSupportInfoRequest(SidTypeCode.BLEConnect);
                                        }
                                        if (payLoad[0] == (byte)LatestOperationPayload.PrintHistory)
                                        {
                                            DeviceInfoService.GetPrinterOperationHistory(payLoad);
                                            SendSupportInfoRequest(SidTypeCode.ImageInformation);
                                        }
                                        if (payLoad[0] == (byte)SupportInfoPayload.Image)
                                        {
                                            DeviceInfoService.ProcessImageInformation(payLoad);
                                            // Payload for the print-count query is the single byte
                                            // 1, passed unchanged to RequestCreator by
                                            // SendPrinterOriginalsRequest.
                                            byte[] payLoadInfo = new byte[] { 1 };
                                            SendPrinterOriginalsRequest(SidTypeCode.SuccessfulPrintCountInfoType, payLoadInfo);
                                        }
                                        break;

                                    default:
                                        RalvaVo.Error("Invalid response from BLE Device.");
                                        break;
                                }
                                break;

                            //Printer print image handling starts here.
                            case SidModeCode.PrintImage:
                                IsPrintNotification = true;
                                // Print replies go to PrintService whole, header included, rather
                                // than as the parsed payload, together with the callback
                                // PrintService currently holds; that callback is also cached for
                                // the Common case below.
                                printImageResponse = Service.PrintService._printImageResponse;
                                PrintService.ProcessResponseAsync(responsePacket.ToList(), printImageResponse);
                                break;

                            //Common sid mode response handling starts here.
                            case SidModeCode.Common:
                                // Only the NotificationInfomation type is acted on; it starts the
                                // image download task with the callback cached from the last
                                // PrintImage notification, which is null if none has arrived yet.
                                if (responseMode[1] == (byte)CommonSidTypeCode.NotificationInfomation)
                                {
                                    PrintService.ProcessPrintTask(PrintTasksState.PrintImageDownloadStart, printImageResponse);
                                }
                                break;
                            case SidModeCode.PrinterOriginals:
                                if (responseMode[1] == (byte)SidTypeCode.SuccessfulPrintCountInfoType)
                                {
                                    DeviceInfoService.GetTotalPrintAttempts(payLoad);
                                    // The print-count reply ends the information chain; setting
                                    // BluetoothManager.autoResetEvent releases whatever waits on
                                    // it, and the null-conditional skips the call when no event
                                    // exists.
                                    BluetoothManager.autoResetEvent?.Set();
                                }
                                else
                                {
                                    RalvaVo.Error("Invalid BLE request.");
                                }
                                break;
                        }
                        break;
                    #endregion

                    //Process response data if result code is BLE request busy.
                    case global::Utils.DeviceResponseResultCode.Busy:
                        // Blocks this notification thread for two seconds; the busy reply is not
                        // retried here, so this method does not resend the request that got it.
                        Thread.Sleep(2000);
                        break;


                    // Every other result code, error codes included, is reported through
                    // DeviceStatusResponse with the shared device DTO.
                    default:
                        BluetoothManager.DeviceStatusResponse(responseResultCode, StateManager.bluetoothDeviceDto);
                        break;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error("Exception:" + ex.Message);
            }
        }


        /// <summary>
        /// Creates request from the passed DeviceInformationPayLoad enum and request frame is created and sent to device.
        /// </summary>
        /// <param name="deviceInformationPayLoad"></param>
        public static void SendDeviceInformationAcquisitionRequest(DeviceInformationPayLoad deviceInformationPayLoad)
        {
            try
            {
                // Each case builds a one-byte payload holding the enum value itself, wraps it as
                // an Information / DeviceInfoService request and writes it; the five cases differ
                // only in that byte.
                switch (deviceInformationPayLoad)
                {
                    case DeviceInformationPayLoad.ManufactureName:
                        byte[] payLoadInfo = new byte[1];
                        payLoadInfo[0] = (byte)DeviceInformationPayLoad.ManufactureName;
                        var requestPacket = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.DeviceInfoService, payLoadInfo);
                        SendRequest(StateManager.bluetoothDeviceDto, requestPacket);
                        RalvaVo.Debug("ManufactureName request send");
                        break;
                    case DeviceInformationPayLoad.ModelName:
                        byte[] payLoadInfoModel = new byte[] { (byte)DeviceInformationPayLoad.ModelName };
                        byte[] modelNameRequestPacket = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.DeviceInfoService, payLoadInfoModel);
                        SendRequest(StateManager.bluetoothDeviceDto, modelNameRequestPacket);
                        RalvaVo.Debug("ModelName request send.");
                        break;
                    case DeviceInformationPayLoad.SerialNo:
                        byte[] payLoadInfoSerialNumber = new byte[] { (byte)DeviceInformationPayLoad.SerialNo };
                        byte[] requestPacketSerialNumber = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.DeviceInfoService, payLoadInfoSerialNumber);
                        SendRequest(StateManager.bluetoothDeviceDto, requestPacketSerialNumber);
                        RalvaVo.Debug("SerialNo request send.");
                        break;
                    case DeviceInformationPayLoad.HWRevision:
                        byte[] payLoadInfoHWRevision = new byte[] { (byte)DeviceInformationPayLoad.HWRevision };
                        byte[] requestPacketHWRevision = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.DeviceInfoService, payLoadInfoHWRevision);
                        SendRequest(StateManager.bluetoothDeviceDto, requestPacketHWRevision);
                        RalvaVo.Debug("HWRevision request send.");
                        break;
                    case DeviceInformationPayLoad.FWRevision:
                        byte[] payLoadInfoFWRevision = new byte[] { (byte)DeviceInformationPayLoad.FWRevision };
                        byte[] requestPacketFWRevision = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.DeviceInfoService, payLoadInfoFWRevision);
                        SendRequest(StateManager.bluetoothDeviceDto, requestPacketFWRevision);
                        RalvaVo.Debug("FWRevision request send.");
                        break;
                    // Any other value sends nothing, so a chain driven from
                    // ProcessDeviceInformationResponse would stop here.
                    default:
                        RalvaVo.Error("Failed to prepare the requestpacket for device information and send");
                        break;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error("Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Sends next support info request based on request type.For request type printer and image support info.
        /// </summary>
        /// <param name="sidTypeCode"></param>
        public static void SendSupportInfoRequest(SidTypeCode sidTypeCode)
        {
            try
            {
                // All three cases send mode Information with type SupportFunctionInfo, and only
                // the one-byte payload differs; the reply handler tells the answers apart by that
                // same first byte.
                switch (sidTypeCode)
                {
                    case SidTypeCode.SupportFunctionInfo:
                        byte[] printerPayLoad = new byte[] { (byte)SupportInfoPayload.Printer };
                        byte[] printerInfoRequestPacket = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.SupportFunctionInfo, printerPayLoad);
                        SendRequest(StateManager.bluetoothDeviceDto, printerInfoRequestPacket);
                        RalvaVo.Debug("PrinterInfo request send.");
                        break;
                    case SidTypeCode.ImageInformation:
                        byte[] imageSupportPayLoad = new byte[] { (byte)SupportInfoPayload.Image };
                        byte[] imageInfoRequestPacket = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.SupportFunctionInfo, imageSupportPayLoad);
                        SendRequest(StateManager.bluetoothDeviceDto, imageInfoRequestPacket);
                        RalvaVo.Debug("ImageSupportInfo request send.");
                        break;
                    // BLEConnect is the key for the print-history query, which is sent after the
                    // printer support reply.
                    case SidTypeCode.BLEConnect:
                        byte[] latestOperationPayload = new byte[] { (byte)LatestOperationPayload.PrintHistory };
                        byte[] latestOperationRequestPacket = RequestCreator.CreateRequest(SidModeCode.Information, SidTypeCode.SupportFunctionInfo, latestOperationPayload);
                        SendRequest(StateManager.bluetoothDeviceDto, latestOperationRequestPacket);
                        RalvaVo.Debug("Printer operation history request send.");
                        break;

                    default:
                        RalvaVo.Error("Invalid request for printer support info and image support info.");
                        break;
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message);
                RalvaVo.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Send image data to device.,
        /// </summary>
        /// <param name="bluetoothDeviceDTO"></param>
        /// <param name="data"></param>
        public static void SendImageData(BluetoothLibrary.DTO.BluetoothDeviceDto bluetoothDeviceDTO, byte[] data, BluetoothManager.PrintImageResponse printImageResponse)
        {
            // Slices are numbered from 0, and each one goes to the cached request characteristic
            // through SendRequest.
            int index = 0;
            SendImageAsPackets(data, index, printImageResponse);
        }


        /// <summary>
        /// Used to prepare request packet for device using max packet size from device. Divide device and packet.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="index"></param>
        public static void SendImageAsPackets(byte[] data, int index, BluetoothManager.PrintImageResponse printImageResponse)
        {
            try
            {
                // Slice size is the session MaxPduSize minus 11. If MaxPduSize was never set, the
                // cast throws and the catch reports the error through the callback.
                int chunkSize = (int)StateManager.MaxPduSize - 11;
                int dataLength = data.Length;
                // index counts slices, not bytes: slice n covers bytes n*chunkSize up to
                // (n+1)*chunkSize. With MaxPduSize 247, chunkSize is 236, and 500 bytes go out as
                // 236, 236 and 28 bytes in slices 0, 1 and 2.
                int startIndex = index * chunkSize;
                int endIndex = (index + 1) * chunkSize;
                // The last slice is the one whose end reaches or passes the data length; it takes
                // only the remaining bytes and the recursion stops. Empty data sends one
                // zero-length packet.
                if (dataLength <= endIndex)
                {
                    int length = dataLength - startIndex;
                    byte[] chunkData = new byte[length];
                    Array.Copy(data, startIndex, chunkData, 0, length);
                    SendRequest(StateManager.bluetoothDeviceDto, chunkData);
                }
                else
                {
                    int length = endIndex - startIndex;
                    byte[] chunkData = new byte[length];
                    Array.Copy(data, startIndex, chunkData, 0, length);
                    SendRequest(StateManager.bluetoothDeviceDto, chunkData);
                    // Recurses once per further slice, so call depth grows with data length
                    // divided by chunkSize; each slice's write is started before the next call.
                    SendImageAsPackets(data, index + 1, printImageResponse);
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error(ex.Message);
                // An exception in any slice is caught at that level and reported once through the
                // callback as a PrintResponseDto with ErrorFlag set; slices already sent are not
                // undone.
                var errorResponse = new PrintResponseDto { ErrorFlag = true, Error = ex.Message };
                printImageResponse(errorResponse);
            }
        }

        /// <summary>
        /// Builds a PrinterOriginals-mode request with the given type and payload and sends it.
        /// Unlike the other senders it has no try/catch, so an exception from RequestCreator
        /// reaches the caller.
        /// </summary>
        public static void SendPrinterOriginalsRequest(SidTypeCode sidTypeCode, byte[] printerInfoPayload)
        {
            byte[] printerOriginalsRequest = RequestCreator.CreateRequest(SidModeCode.PrinterOriginals, sidTypeCode, printerInfoPayload);
            SendRequest(StateManager.bluetoothDeviceDto, printerOriginalsRequest);
            RalvaVo.Debug("Printer originals request send.");
        }

        /// <summary>
        /// Gets the required gatt service and subscribe notification event handler.
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> GetServiceAndSubscribeToNotificationHandlerAsync(BluetoothLibrary.DTO.BluetoothDeviceDto bluetoothDeviceDto)
        {
            try
            {
                // Re-enumerates services on every call and overwrites the cached GATT fields; a
                // null result or a non-success status aborts with false.
                gattDeviceServicesResult = await bluetoothDeviceDto.BluetoothLEDevice.GetGattServicesAsync();
                RalvaVo.Debug("Service enumeration status." + gattDeviceServicesResult?.Status);
                if (gattDeviceServicesResult == null || gattDeviceServicesResult?.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                {
                    RalvaVo.Error("Can't enumerate services.");
                    return false;
                }

                // The service is matched against s_ServiceUuid parsed as a Guid, and the first
                // match is used.
                gattService = gattDeviceServicesResult.Services.FirstOrDefault(x => x.Uuid == new System.Guid(CommonConstants.s_ServiceUuid));
                if (gattService == null)
                {
                    RalvaVo.Error($"Service not found for uuid: {CommonConstants.s_ServiceUuid}");
                    return false;
                }
                else
                {
                    RalvaVo.Info("Service found for UUID : " + gattService?.Uuid);
                    // MaxPduSize is taken from this session only while it is still null; an
                    // existing value is not replaced here.
                    if (StateManager.MaxPduSize == null)
                        StateManager.MaxPduSize = (int)gattService.Session.MaxPduSize;
                    gattCharacteristicsResult = await gattService.GetCharacteristicsAsync();
                    RalvaVo.Info("Characteristics enumeration status : " + gattCharacteristicsResult?.Status);
                    if (gattCharacteristicsResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                    {
                        RalvaVo.Error("Can't enumerate characteristics of service UUID : " + gattService?.Uuid);
                        return false;
                    }

                    // A missing request characteristic is only logged and the method goes on, so
                    // notifications can be enabled while SendRequest cannot write.
                    requestGattCharacteristic = gattCharacteristicsResult.Characteristics.FirstOrDefault(x => x.Uuid == new System.Guid(CommonConstants.s_RequestCharacteristicUuid));
                    if (requestGattCharacteristic == null)
                    {
                        RalvaVo.Error($"Request Characteristics not found for UUID : {CommonConstants.s_RequestCharacteristicUuid}");
                    }

                    // The response characteristic is required: without it, or without the Notify
                    // property, the method returns false and nothing is subscribed.
                    responseGattCharacteristic = gattCharacteristicsResult.Characteristics.FirstOrDefault(x => x.Uuid == new System.Guid(CommonConstants.s_ResponseCharacteristicUuid));
                    if (responseGattCharacteristic == null)
                    {
                        RalvaVo.Error($"Response Characteristics not found for UUID : {CommonConstants.s_ResponseCharacteristicUuid}");
                        return false;
                    }
                    RalvaVo.Info($"Characteristics found for UUID : {CommonConstants.s_ResponseCharacteristicUuid}");
                    if ((responseGattCharacteristic.CharacteristicProperties & Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicProperties.Notify) != 0)
                    {
                        // The handler is added with += and nothing in this class removes it; this
                        // subscription happens before the CCCD write in EnableNotification.
                        responseGattCharacteristic.ValueChanged += NotificationEventHandler;
                        RalvaVo.Debug("Subscribed to get notification.");
                        return true;
                    }
                    else
                    {
                        RalvaVo.Error("Characteristic can't be notified.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                RalvaVo.Error($"Subscription failed due to {ex.Message}");
                return false;
            }
        }
    }
}
