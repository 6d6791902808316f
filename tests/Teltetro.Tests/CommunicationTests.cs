/*
 * Exercises the request path from end to end against a SimulatedPrinter. Each test connects a
 * BluetoothLeConnection to the printer's id and wraps it in a BleCommunicationService. It then
 * either sends a device-info request directly or hands tasks to a SequentialBleManager. The
 * printer's switches (notification size, stray bytes, damaged checksums, silence) shape what comes
 * back. The assertions pin down how replies are matched, reassembled, dropped or timed out, and
 * when the manager accepts a task.
 */
using System;
using System.Threading.Tasks;
using BluetoothStandIn;
using TelneVik.Core.Communication;
using TelneVik.Core.Connection;
using TelneVik.Core.Data;
using TelneVik.Manager;
using TelneVik.Tasks;
using TelneVik.Utils;
using Windows.Devices.Bluetooth;
using Xunit;

namespace Teltetro.Tests
{
    public class CommunicationTests
    {
        /// <summary>
        /// A device-info task whose start throws, used to check that a task failing at start does
        /// not leave the manager busy.
        /// </summary>
        private sealed class FailingStartTask : GetDeviceInfoTask
        {
            protected override void OnStart() => throw new InvalidOperationException("no request");
        }

        private static async Task<BleCommunicationService> ConnectAsync(SimulatedPrinter printer)
        {
            var connection = new BluetoothLeConnection();
            // Fails the test at once if the link cannot be made, so later failures point at the
            // request path rather than at the connection.
            Assert.True(await connection.ConnectAsync(await BluetoothLEDevice.FromIdAsync(printer.Id)));
            return new BleCommunicationService(connection);
        }

        private static BleRequest DeviceInfoRequest(byte field)
        {
            // The single payload byte picks which device-info field is asked for; the tests read
            // field 1 as the model name and field 2 as the serial number.
            return new BleRequest(new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_DEVICEINFO), new[] { field });
        }

        [Fact]
        public async Task RequestIsAnsweredAsMatchedResponse()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            BleCommunicationService communication = await ConnectAsync(printer);

            BleResponse response = await communication.SendRequestAsync(DeviceInfoRequest(1), 2000);

            Assert.Equal(BleResponseStatus.OK, response.Status);
            Assert.Equal(new BleServiceIdentifier(BleConstants.MODE_INFORMATION, BleConstants.TYPE_DEVICEINFO), response.ServiceId);
            Assert.Equal(ResultCode.NormalResponse, response.ResultCodeEnum);
            // The answer's payload holds the string's length in byte 1 and the UTF-8 text from
            // byte 2 on.
            Assert.Equal(printer.ModelName, System.Text.Encoding.UTF8.GetString(response.Payload, 2, response.Payload[1]));
        }

        [Fact]
        public async Task ReplyInChunksAfterStrayBytesIsReassembled()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            // With 3-byte notifications after 5 unrelated bytes, the reply arrives split over
            // several pieces behind noise, so the serial number only matches if the service skips
            // the noise and joins the pieces.
            printer.NotificationSize = 3;
            printer.StrayBytesBeforeAnswer = 5;
            BleCommunicationService communication = await ConnectAsync(printer);

            BleResponse response = await communication.SendRequestAsync(DeviceInfoRequest(2), 2000);

            Assert.Equal(BleResponseStatus.OK, response.Status);
            Assert.Equal(printer.SerialNumber, System.Text.Encoding.UTF8.GetString(response.Payload, 2, response.Payload[1]));
        }

        [Fact]
        public async Task ReplyWithWrongChecksumIsDroppedAndRequestTimesOut()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            printer.DamagedChecksums = true;
            BleCommunicationService communication = await ConnectAsync(printer);

            // A reply whose checksum is wrong is not passed on, so the only outcome within 500 ms
            // is a TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => communication.SendRequestAsync(DeviceInfoRequest(0), 500));
        }

        [Fact]
        public async Task SequentialManagerRefusesSecondTaskWhileOneRuns()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            // A silent printer never answers, so the first task stays running and the manager is
            // still busy when the second task is offered.
            printer.Silent = true;
            var sequentialManager = new SequentialBleManager(await ConnectAsync(printer));

            Assert.True(sequentialManager.ExecuteTask(new GetFunctionVersionInfoTask()));
            Assert.True(sequentialManager.IsBusy);
            Assert.False(sequentialManager.ExecuteTask(new GetDeviceInfoTask()));
        }

        [Fact]
        public async Task SequentialManagerStaysFreeAfterFinishedOrFailingTask()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            var sequentialManager = new SequentialBleManager(await ConnectAsync(printer));
            var finished = new TaskCompletionSource<bool>();
            sequentialManager.TaskCompleted += (task, success, response) => finished.TrySetResult(success);
            var functionVersion = new GetFunctionVersionInfoTask();
            Assert.True(sequentialManager.ExecuteTask(functionVersion));
            Assert.True(await finished.Task);

            // The same task instance that has already finished is not accepted again.
            Assert.False(sequentialManager.ExecuteTask(functionVersion));
            // Accepted even though its start throws; the next line checks that the manager did not
            // stay busy.
            Assert.True(sequentialManager.ExecuteTask(new FailingStartTask()));
            Assert.False(sequentialManager.IsBusy);
        }
    }
}
