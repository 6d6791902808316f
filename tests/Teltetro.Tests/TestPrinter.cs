using System;
using System.Drawing;
using System.Threading.Tasks;
using BluetoothStandIn;
using TelneVik.Manager;
using Windows.Devices.Bluetooth;
using Xunit;

// The simulated host, the settings and the logger are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Teltetro.Tests
{
    /// <summary>
    /// Puts one simulated printer in range and connects the library to it.
    /// </summary>
    internal static class TestPrinter
    {
        public static SimulatedPrinter InRange(string name = null)
        {
            SimulatedHost.Reset();
            var printer = new SimulatedPrinter(name) { PrintDurationMs = 300 };
            SimulatedHost.Add(printer);
            return printer;
        }

        public static async Task<TelneVikManager> ConnectAsync(SimulatedPrinter printer)
        {
            var manager = new TelneVikManager();
            Assert.True(await manager.ConnectAsync(await BluetoothLEDevice.FromIdAsync(printer.Id)));
            return manager;
        }

        public static Bitmap Image()
        {
            var image = new Bitmap(160, 120);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.SteelBlue);
                graphics.FillEllipse(Brushes.Orange, 20, 10, 120, 100);
            }
            return image;
        }
    }
}
