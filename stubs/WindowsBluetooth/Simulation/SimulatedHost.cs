// Part of the Windows Bluetooth stand-in: the PC side of the simulation. It holds the Bluetooth
// radio's state and the printers in range, and tells running device watchers when a printer
// comes or goes.
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace BluetoothStandIn
{
    /// <summary>
    /// The simulated PC: its Bluetooth radio and the printers in range.
    /// </summary>
    public static class SimulatedHost
    {
        private static readonly object s_lock = new object();
        private static readonly List<SimulatedPrinter> s_printers = new List<SimulatedPrinter>();
        private static readonly List<DeviceWatcher> s_watchers = new List<DeviceWatcher>();
        private static RadioState s_radioState = RadioState.On;

        /// <summary>
        /// The radio's state; a change is reported through Radio.StateChanged.
        /// </summary>
        public static RadioState RadioState
        {
            get => s_radioState;
            set
            {
                if (s_radioState == value)
                {
                    return;
                }
                s_radioState = value;
                Radio.Bluetooth.RaiseStateChanged();
            }
        }

        /// <summary>
        /// Brings a printer into range.
        /// </summary>
        public static void Add(SimulatedPrinter printer)
        {
            lock (s_lock)
            {
                s_printers.Add(printer);
            }
            Advertise(printer);
        }

        /// <summary>
        /// Takes a printer out of range.
        /// </summary>
        public static void Remove(SimulatedPrinter printer)
        {
            lock (s_lock)
            {
                s_printers.Remove(printer);
            }
            Withdraw(printer);
        }

        /// <summary>
        /// Takes every printer away and turns the radio on.
        /// </summary>
        public static void Reset()
        {
            foreach (SimulatedPrinter printer in ReachablePrinters())
            {
                Remove(printer);
            }
            RadioState = RadioState.On;
        }

        internal static IReadOnlyList<SimulatedPrinter> ReachablePrinters()
        {
            lock (s_lock)
            {
                if (s_radioState != RadioState.On)
                {
                    return new List<SimulatedPrinter>();
                }
                return s_printers.Where(p => p.IsPoweredOn).ToList();
            }
        }

        internal static SimulatedPrinter FindReachable(string deviceId)
        {
            return ReachablePrinters().FirstOrDefault(p => p.Id == deviceId);
        }

        /// <summary>
        /// Registers a started watcher and returns the printers it finds at once.
        /// </summary>
        internal static IReadOnlyList<SimulatedPrinter> Watch(DeviceWatcher watcher)
        {
            lock (s_lock)
            {
                s_watchers.Add(watcher);
            }
            return ReachablePrinters();
        }

        internal static void Unwatch(DeviceWatcher watcher)
        {
            lock (s_lock)
            {
                s_watchers.Remove(watcher);
            }
        }

        internal static void Advertise(SimulatedPrinter printer)
        {
            if (FindReachable(printer.Id) == null)
            {
                return;
            }
            foreach (DeviceWatcher watcher in Watchers())
            {
                watcher.RaiseAdded(printer);
            }
        }

        internal static void Withdraw(SimulatedPrinter printer)
        {
            foreach (DeviceWatcher watcher in Watchers())
            {
                watcher.RaiseRemoved(printer);
            }
        }

        private static List<DeviceWatcher> Watchers()
        {
            lock (s_lock)
            {
                return s_watchers.ToList();
            }
        }
    }
}
