// What a caller of the TelneVik library does: find a printer, pair and connect, read its
// information, print an image and disconnect. Here the printer is the simulated one of the
// Windows Bluetooth stand-in (stubs/WindowsBluetooth).
//
// Usage: TelneVikExample [image file] [--copies N] [--filter NAME_PREFIX]
using System;
using System.Drawing;
using System.Threading.Tasks;
using BluetoothStandIn;
using TelneVik.Core.Data;
using TelneVik.Manager;
using TelneVik.Tasks;
using Utils;

namespace TelneVikExample
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            string imagePath = null;
            int copies = 1;
            // Each "--copies" and "--filter" consumes the next argument through ++i. Either flag
            // given last makes args[++i] throw IndexOutOfRangeException, and a copy count that is
            // not a number makes int.Parse throw FormatException. Any other argument is taken as
            // the image path, so the last such argument wins.
            string filter = ConfigManager.DefaultDeviceFilterValue;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--copies":
                        copies = int.Parse(args[++i]);
                        break;
                    case "--filter":
                        filter = args[++i];
                        break;
                    default:
                        imagePath = args[i];
                        break;
                }
            }

            // The stand-in's printer comes into range.
            SimulatedHost.Add(new SimulatedPrinter());

            // The using declaration disposes the manager when Main exits, including on the early
            // returns below.
            using var manager = new TelneVikManager();
            manager.BluetoothStateOff += message => Console.WriteLine($"Bluetooth is off: {message}");

            // Only the first discovered device is kept: once the result is set, TrySetResult
            // returns false for later discoveries and they are ignored.
            var found = new TaskCompletionSource<BleDeviceDto>();
            manager.DeviceDiscovered += device => found.TrySetResult(device);
            Console.WriteLine($"Searching for printers named {filter}...");
            await manager.StartDiscovery(filter);
            // Waits at most 15000 ms for a device. If the delay finishes first, WhenAny returns
            // the delay task, so the comparison is true and the program exits with 1.
            if (await Task.WhenAny(found.Task, Task.Delay(15000)) != found.Task)
            {
                Console.WriteLine("No printer found.");
                return 1;
            }
            // Reading Result does not block here, because the task is known to have completed.
            BleDeviceDto printer = found.Task.Result;
            manager.StopDiscovery();
            Console.WriteLine($"Found {printer.Name} (signal {printer.SignalStrength} dBm)");

            Console.WriteLine("Pairing and connecting...");
            if (!await manager.PairAndConnectAsync(printer))
            {
                Console.WriteLine("Could not connect.");
                return 1;
            }

            // The first element of each returned tuple, presumably a success flag, is discarded,
            // and the second is used as it comes back.
            var (_, deviceInfo) = await manager.GetDeviceInfoAsync();
            Console.WriteLine($"Device: {deviceInfo}");
            var (_, functionVersion) = await manager.GetFunctionVersionInfo();
            Console.WriteLine($"Function version: print function {(functionVersion.IsPrintFunctionAvailable ? "available" : "not available")}, " +
                $"device info v{functionVersion.DeviceInfoVersion}, battery info v{functionVersion.BatteryInfoVersion}, printer function info v{functionVersion.PrinterFunctionInfoVersion}");
            var (_, printerInfo) = await manager.GetPrinterInfoAsync();
            // A PrinterErrorKind of 0 prints "none"; any other value prints PrinterErrorType
            // instead.
            Console.WriteLine($"Printer: {printerInfo.FilmRemaining} films left, battery {printerInfo.BatteryRemainingAmountType}" +
                $"{(printerInfo.ChargeFlag ? " (charging)" : "")}, error {(printerInfo.PrinterErrorKind == 0 ? "none" : printerInfo.PrinterErrorType.ToString())}");

            int exitCode = 0;
            if (imagePath != null)
            {
                // The progress handler is attached only when an image is printed, so the
                // information queries above produce no progress output.
                manager.PrintProgressChanged += result =>
                    Console.WriteLine($"  {result.PrintState} {result.ProgressPercent}% copy {result.CurrentPrintCount}/{result.TargetPrintCount}");
                // One copy gives "copy"; any other count, for example 3, gives "copies".
                Console.WriteLine($"Printing {imagePath}, {copies} cop{(copies == 1 ? "y" : "ies")}...");
                var (printed, printResult) = await manager.PrintImageAsync(new PrintRequest { Image = Image.FromFile(imagePath), PrintCount = copies });
                Console.WriteLine(printed ? "Print finished." : $"Print failed: {printResult.ErrorMessage}");
                // Printer information is read again so that the film count after printing is
                // shown.
                var (_, afterPrint) = await manager.GetPrinterInfoAsync();
                Console.WriteLine($"Printer: {afterPrint.FilmRemaining} films left");
                // The exit code follows the print outcome; with no image path it stays 0.
                exitCode = printed ? 0 : 1;
            }

            // Disconnecting happens after both print outcomes, but not after the early returns for
            // "no printer found" or a failed connection.
            await manager.DisconnectAsync();
            Console.WriteLine("Disconnected.");
            return exitCode;
        }
    }
}
