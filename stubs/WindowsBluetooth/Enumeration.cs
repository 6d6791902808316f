// Stand-in for the Windows Runtime device-enumeration types (Windows.Devices.Enumeration): device
// information, pairing and the device watcher, all over the simulated host's printers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BluetoothStandIn;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        Unknown,
        DeviceInterface,
        DeviceContainer,
        Device,
        DeviceInterfaceClass,
        AssociationEndpoint,
        AssociationEndpointContainer,
        AssociationEndpointService
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopping,
        Stopped,
        Aborted
    }

    public enum DevicePairingResultStatus
    {
        Paired,
        NotReadyToPair,
        NotPaired,
        AlreadyPaired,
        Failed
    }

    public enum DevicePairingKinds
    {
        ConfirmOnly = 1
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired,
        AlreadyUnpaired,
        OperationAlreadyInProgress,
        AccessDenied,
        Failed
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status)
        {
            Status = status;
        }

        public DeviceUnpairingResultStatus Status { get; }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        public bool IsAccepted { get; private set; }

        public void Accept()
        {
            IsAccepted = true;
        }
    }

    /// <summary>
    /// Pairing that the application confirms itself: the device pairs only when a
    /// PairingRequested handler accepts the request.
    /// </summary>
    public sealed class DeviceInformationCustomPairing
    {
        private readonly DeviceInformationPairing _pairing;

        internal DeviceInformationCustomPairing(DeviceInformationPairing pairing)
        {
            _pairing = pairing;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>
        /// The pairingKindsSupported argument is ignored in this stub, unlike Windows, which offers
        /// the app only the pairing kinds it names.
        /// </summary>
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            if (!_pairing.IsPaired)
            {
                var request = new DevicePairingRequestedEventArgs();
                PairingRequested?.Invoke(this, request);
                if (!request.IsAccepted)
                {
                    return AsyncOperation<DevicePairingResult>.FromResult(new DevicePairingResult(DevicePairingResultStatus.Failed));
                }
            }
            return _pairing.PairAsync();
        }
    }

    /// <summary>
    /// Pairs and unpairs a device with the PC.
    /// </summary>
    public sealed class DeviceInformationPairing
    {
        private readonly SimulatedPrinter _printer;

        internal DeviceInformationPairing(SimulatedPrinter printer)
        {
            _printer = printer;
            Custom = new DeviceInformationCustomPairing(this);
        }

        public bool IsPaired => _printer.IsPaired;

        public DeviceInformationCustomPairing Custom { get; }

        public IAsyncOperation<DevicePairingResult> PairAsync()
        {
            DevicePairingResultStatus status;
            if (_printer.IsPaired)
            {
                status = DevicePairingResultStatus.AlreadyPaired;
            }
            else if (SimulatedHost.FindReachable(_printer.Id) == null)
            {
                status = DevicePairingResultStatus.NotReadyToPair;
            }
            else
            {
                _printer.SetPaired(true);
                status = DevicePairingResultStatus.Paired;
            }
            return AsyncOperation<DevicePairingResult>.FromResult(new DevicePairingResult(status));
        }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            DeviceUnpairingResultStatus status = _printer.IsPaired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
            _printer.SetPaired(false);
            return AsyncOperation<DeviceUnpairingResult>.FromResult(new DeviceUnpairingResult(status));
        }
    }

    /// <summary>
    /// What the system knows of a device.
    /// </summary>
    public sealed class DeviceInformation
    {
        internal const string PairedSelectorPrefix = "System.Devices.Aep.IsPaired:=";

        internal DeviceInformation(SimulatedPrinter printer)
        {
            Id = printer.Id;
            Name = printer.Name;
            Pairing = new DeviceInformationPairing(printer);
            // IsConnectable is always true in this stub, unlike Windows, which reports what the
            // device itself advertises.
            Properties = new Dictionary<string, object>
            {
                { "System.Devices.Aep.DeviceAddress", printer.Address },
                { "System.Devices.Aep.IsConnected", printer.ConnectionStatus == Bluetooth.BluetoothConnectionStatus.Connected },
                { "System.Devices.Aep.SignalStrength", printer.SignalStrength },
                { "System.Devices.Aep.Bluetooth.Le.IsConnectable", true }
            };
        }

        public string Id { get; }

        public string Name { get; }

        /// <summary>
        /// Kind is fixed to AssociationEndpoint in this stub, unlike Windows, where it follows the
        /// kind of device the information describes.
        /// </summary>
        public DeviceInformationKind Kind => DeviceInformationKind.AssociationEndpoint;

        public IReadOnlyDictionary<string, object> Properties { get; }

        public DeviceInformationPairing Pairing { get; }

        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            SimulatedPrinter printer = SimulatedHost.FindReachable(deviceId);
            return AsyncOperation<DeviceInformation>.FromResult(printer == null ? null : new DeviceInformation(printer));
        }

        /// <summary>
        /// Supports the pairing-state selector of BluetoothLEDevice; any other selector lists every reachable device.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            IEnumerable<SimulatedPrinter> printers = SimulatedHost.ReachablePrinters();
            if (aqsFilter != null && aqsFilter.StartsWith(PairedSelectorPrefix, StringComparison.Ordinal))
            {
                bool paired = bool.Parse(aqsFilter.Substring(PairedSelectorPrefix.Length));
                printers = printers.Where(p => p.IsPaired == paired);
            }
            var found = new DeviceInformationCollection(printers.Select(p => new DeviceInformation(p)).ToList());
            return AsyncOperation<DeviceInformationCollection>.FromResult(found);
        }

        /// <summary>
        /// The filter, the requested properties and the kind are all ignored in this stub, unlike
        /// Windows, which watches only matching devices of that kind.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher();
        }
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly IReadOnlyList<DeviceInformation> _items;

        internal DeviceInformationCollection(IReadOnlyList<DeviceInformation> items)
        {
            _items = items;
        }

        public DeviceInformation this[int index] => _items[index];

        public int Count => _items.Count;

        public IEnumerator<DeviceInformation> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Names a device whose information changed or which went away.
    /// </summary>
    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    /// <summary>
    /// Reports the advertising devices: those in range when it starts, then those that come and go.
    /// </summary>
    public sealed class DeviceWatcher
    {
        internal DeviceWatcher()
        {
            Status = DeviceWatcherStatus.Created;
        }

        public DeviceWatcherStatus Status { get; private set; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

        /// <summary>
        /// Updated is never raised in this stub, unlike Windows, which raises it when a watched
        /// device's properties change.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                throw new InvalidOperationException("The watcher is already started");
            }

            Status = DeviceWatcherStatus.Started;
            Task.Run(() =>
            {
                foreach (SimulatedPrinter printer in SimulatedHost.Watch(this))
                {
                    RaiseAdded(printer);
                }
                if (Status == DeviceWatcherStatus.Started)
                {
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                    EnumerationCompleted?.Invoke(this, null);
                }
            });
        }

        public void Stop()
        {
            if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
            {
                throw new InvalidOperationException("The watcher is not started");
            }

            // Stopped is raised at once inside Stop in this stub, unlike Windows, where Stop
            // returns in the Stopping state and Stopped follows asynchronously.
            Status = DeviceWatcherStatus.Stopping;
            SimulatedHost.Unwatch(this);
            Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null);
        }

        internal void RaiseAdded(SimulatedPrinter printer)
        {
            Added?.Invoke(this, new DeviceInformation(printer));
        }

        internal void RaiseRemoved(SimulatedPrinter printer)
        {
            Removed?.Invoke(this, new DeviceInformationUpdate(printer.Id, null));
        }
    }
}
