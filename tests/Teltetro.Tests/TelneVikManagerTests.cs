/*
 * Exercises TelneVikManager end to end against an in-process simulated Bluetooth host and printer.
 * Each test starts with TestPrinter.InRange, which resets the simulated host and adds one printer,
 * and most then get an already connected manager from TestPrinter.ConnectAsync. Manager events are
 * caught in TaskCompletionSource objects or lists. Every wait that could hang goes through Within,
 * so a missing event fails the test instead of stalling it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BluetoothStandIn;
using TelneVik.Core.Communication;
using TelneVik.Core.Data;
using TelneVik.Manager;
using TelneVik.Tasks;
using Windows.Devices.Radios;
using Xunit;

namespace Teltetro.Tests
{
    public class TelneVikManagerTests
    {
        /// <summary>
        /// A function version request that gives up after half a second.
        /// </summary>
        private sealed class ImpatientFunctionVersionTask : GetFunctionVersionInfoTask
        {
            /// <summary>
            /// A short timeout lets SilentPrinterTimesTaskOut see the task time out well inside its
            /// 5000 ms overall limit.
            /// </summary>
            public override int TimeoutMs => 500;
        }

        /// <summary>
        /// Races the task against a delay, with a default of 10000 ms. If the delay wins, the
        /// Assert.Same fails the test. Otherwise the second await returns the finished task's
        /// result and rethrows any exception it faulted with.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task, int milliseconds = 10000)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(milliseconds)));
            return await task;
        }

        [Fact]
        public async Task DiscoveryFindsFilteredPrinterAndReportsItsRemoval()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            // A second device is added under a different name, so the later Assert.Single shows
            // the filter passed to StartDiscovery kept it out.
            SimulatedHost.Add(new SimulatedPrinter("OTHER-SPEAKER"));
            using var manager = new TelneVikManager();
            var found = new List<BleDeviceDto>();
            // TrySetResult is used because DeviceDiscovered may fire more than once, and SetResult
            // would throw on the second call.
            var firstFound = new TaskCompletionSource<BleDeviceDto>();
            var removed = new TaskCompletionSource<BleDeviceDto>();
            manager.DeviceDiscovered += device => { found.Add(device); firstFound.TrySetResult(device); };
            manager.DeviceRemoved += device => removed.TrySetResult(device);

            await manager.StartDiscovery(global::Utils.ConfigManager.DefaultDeviceFilterValue);
            Assert.Equal(printer.Id, (await Within(firstFound.Task)).DeviceId);
            Assert.True(manager.IsDiscovering);

            SimulatedHost.Remove(printer);
            Assert.Equal(printer.Id, (await Within(removed.Task)).DeviceId);
            manager.StopDiscovery();
            Assert.False(manager.IsDiscovering);
            // Exactly one report shows that the filtered-out device never appeared and that the
            // in-range printer was not reported twice.
            Assert.Single(found);
        }

        [Fact]
        public async Task PairAndConnect()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            using var manager = new TelneVikManager();
            var found = new TaskCompletionSource<BleDeviceDto>();
            manager.DeviceDiscovered += device => found.TrySetResult(device);
            await manager.StartDiscovery();
            BleDeviceDto device = await Within(found.Task);
            manager.StopDiscovery();

            // Pairing and connecting get a 30 second allowance instead of Within's default.
            Assert.True(await Within(manager.PairAndConnectAsync(device), 30000));
            Assert.True(printer.IsPaired);
            Assert.True(manager.IsConnected);

            // After power-off, the pairing check on the same device information is expected to
            // report false.
            printer.PowerOff();
            Assert.False(await Within(BlePairingService.EnsurePairedAsync(device.DeviceInformation)));
        }

        [Fact]
        public async Task GetDeviceInfo()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);

            var (success, info) = await manager.GetDeviceInfoAsync();

            Assert.True(success);
            Assert.Equal(printer.Manufacturer, info.ManufacturerName);
            Assert.Equal(printer.FirmwareRevision, info.FWRevision);
            // The expected DeviceId joins model and serial with a hyphen. A model "A" with serial
            // "7" would give "A-7".
            Assert.Equal($"{printer.ModelName}-{printer.SerialNumber}", info.DeviceId);
        }

        [Fact]
        public async Task GetFunctionVersionInfo()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            printer.PrintFunctionAvailable = false;
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);

            var (success, info) = await manager.GetFunctionVersionInfo();

            Assert.True(success);
            Assert.False(info.IsPrintFunctionAvailable);
            // A standalone task, with no manager or printer involved, must treat a null response
            // as finished but unsuccessful.
            var unanswered = new GetFunctionVersionInfoTask();
            unanswered.HandleResponse(null);
            Assert.True(unanswered.IsFinished);
            Assert.False(unanswered.IsSuccess);
        }

        [Fact]
        public async Task GetPrinterInfo()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            printer.FilmRemaining = 7;
            printer.BatteryLevel = 2;
            // The test expects these raw simulator values to come back as BatteryHalf and
            // DoorOpen.
            printer.ErrorKind = 0x40;
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);

            var (success, info) = await manager.GetPrinterInfoAsync();

            Assert.True(success);
            Assert.Equal(7, info.FilmRemaining);
            Assert.Equal(global::Utils.BatteryLevel.BatteryHalf, info.BatteryRemainingAmountType);
            Assert.Equal(ResultCode.DoorOpen, info.PrinterErrorType);
        }

        [Fact]
        public async Task PrintTwoCopies()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);
            var states = new List<PrintState>();
            // States are recorded in the order the events arrive, so the last entry is the final
            // state reported.
            manager.PrintProgressChanged += result => states.Add(result.PrintState);

            var (success, result) = await manager.PrintImageAsync(new PrintRequest { Image = TestPrinter.Image(), PrintCount = 2 }, 30000);

            Assert.True(success);
            // The fixed expected value depends on the simulated printer's starting film count and
            // how much each copy uses.
            Assert.Equal(8, printer.FilmRemaining);
            Assert.Equal(2, result.CurrentPrintCount);
            Assert.Equal(PrintState.Finished, states[states.Count - 1]);
            Assert.Contains(PrintState.SendImageData, states);
        }

        [Fact]
        public async Task PollingRaisesPrinterInfoUpdated()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);
            var updated = new TaskCompletionSource<PrinterInfo>();
            manager.PrinterInfoUpdated += info => updated.TrySetResult(info);

            // Polling runs in the background, so the first PrinterInfoUpdated is awaited through
            // Within.
            manager.StartPolling();

            Assert.Equal(printer.FilmRemaining, (await Within(updated.Task)).FilmRemaining);
            Assert.True(manager.IsPollingRunning);
            manager.StopPolling();
            Assert.False(manager.IsPollingRunning);
        }

        [Fact]
        public async Task RadioOffRaisesBluetoothStateOff()
        {
            TestPrinter.InRange();
            using var manager = new TelneVikManager();
            var messages = new List<string>();
            manager.BluetoothStateOff += messages.Add;
            // A short pause lets the newly built manager run for a moment before the radio state
            // changes.
            await Task.Delay(100);

            SimulatedHost.RadioState = RadioState.Off;
            await manager.StartDiscovery();

            // The count is exact, so one notification too many or too few fails the test.
            Assert.Equal(2, messages.Count);
            Assert.False(manager.IsDiscovering);
        }

        /// <summary>
        /// There are two refusal cases: no film left, and film present but with the cover open.
        /// Each names the error the printer info must report.
        /// </summary>
        [Theory]
        [InlineData(0, false, ResultCode.NoFilmRemaining)]
        [InlineData(5, true, ResultCode.DoorOpen)]
        public async Task PrintIsRefused(int films, bool coverOpen, ResultCode expected)
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            printer.FilmRemaining = films;
            printer.CoverOpen = coverOpen;
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);
            PrinterInfo reported = null;
            // If this event never fires, reported stays null and the assertion below fails with a
            // null reference.
            manager.PrinterInfoWhilePrintInProgress += info => reported = info;

            var (success, result) = await manager.PrintImageAsync(new PrintRequest { Image = TestPrinter.Image() }, 10000);

            Assert.False(success);
            Assert.False(result.Success);
            Assert.Equal(expected, reported.PrinterErrorType);
            // Zero attempts means the refusal happened before any print was sent to the printer.
            Assert.Equal(0, printer.TotalPrintAttempts);
        }

        [Fact]
        public async Task SilentPrinterTimesTaskOut()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);
            var completed = new List<(TaskType, bool)>();
            manager.TaskCompleted += (type, success, response) => completed.Add((type, success));
            // Silence is switched on after connecting, so the connection itself still succeeds.
            printer.Silent = true;

            var (success, response) = await manager.ExecuteTaskAsync(new ImpatientFunctionVersionTask(), 5000);

            Assert.False(success);
            Assert.Null(response);
            // TaskCompleted must fire exactly once, carrying the task's type and a failure flag.
            Assert.Equal(new[] { (TaskType.GetFunctionVersionInfo, false) }, completed);
            // After the timeout the manager must no longer be busy, so later tasks can run.
            Assert.False(manager.IsBusy);
        }

        [Fact]
        public async Task PrinterSwitchedOffMidTaskRaisesConnectionLost()
        {
            SimulatedPrinter printer = TestPrinter.InRange();
            using TelneVikManager manager = await TestPrinter.ConnectAsync(printer);
            var lost = new TaskCompletionSource<BleDeviceDto>();
            manager.ConnectionLost += device => lost.TrySetResult(device);
            // A silent printer keeps the request pending, so the power-off below hits a task that
            // is still in flight.
            printer.Silent = true;
            Task<(bool, DeviceInfo)> running = manager.GetDeviceInfoAsync();

            printer.PowerOff();

            Assert.Equal(printer.Id, (await Within(lost.Task)).DeviceId);
            // The pending request must finish with failure, not stay pending, once the connection
            // is lost.
            Assert.False((await Within(running)).Item1);
            Assert.False(manager.IsConnected);
        }
    }
}
