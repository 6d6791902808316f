// Part of the Windows Bluetooth stand-in: an instant-film printer behind the GATT types. It reads
// the request packets written to its TX characteristic and answers each on its RX characteristic,
// computing the answer from the request and its own state (film, battery, cover, errors, prints).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BluetoothStandIn
{
    /// <summary>
    /// A simulated printer. Its state can be set while it runs.
    /// </summary>
    public sealed class SimulatedPrinter
    {
        internal static readonly Guid ServiceUuid = Guid.Parse("70954782-2d83-473d-9e5f-81e1d02d5273");
        internal static readonly Guid TxCharacteristicUuid = Guid.Parse("70954783-2d83-473d-9e5f-81e1d02d5273");
        internal static readonly Guid RxCharacteristicUuid = Guid.Parse("70954784-2d83-473d-9e5f-81e1d02d5273");

        private const byte ModeInformation = 0x00;
        private const byte ModePrinter = 0x01;
        private const byte ModePrintImage = 0x10;
        private const byte ModeOriginals = 0x30;

        private const byte ResultNormal = 0x00;
        private const byte ResultBusy = 0x01;
        private const byte ResultParameterError = 0x81;
        private const byte ResultSequenceError = 0x82;
        private const byte ResultDoorOpen = 0xB0;
        private const byte ResultNoFilmRemaining = 0xB2;
        private const byte ResultNoImageData = 0xB3;
        private const byte ResultOtherPrintError = 0xB5;

        private static int s_lastAddress;

        private readonly object _lock = new object();
        private readonly List<byte> _incoming = new List<byte>();
        private readonly List<byte> _image = new List<byte>();
        private Task _deliveries = Task.CompletedTask;
        private int _expectedImageSize;
        private int _nextFrameIndex;
        private bool _imageReady;
        private DateTime _busyUntil = DateTime.MinValue;
        private bool _gattOpen;
        private bool _paired;
        private bool _poweredOn = true;

        /// <summary>
        /// A printer whose name starts with ConfigManager's default device filter unless another is given.
        /// </summary>
        public SimulatedPrinter(string name = null)
        {
            int address = Interlocked.Increment(ref s_lastAddress);
            Address = $"de:ad:be:ef:{address >> 8 & 0xFF:x2}:{address & 0xFF:x2}";
            Name = name ?? $"{(global::Utils.ConfigManager.DefaultDeviceFilterValue)}-{address:D4}";
            SerialNumber = $"{70000000 + address}";
        }

        public string Address { get; }

        /// <summary>
        /// The device id, as Windows forms it for a Bluetooth LE device.
        /// </summary>
        public string Id => "BluetoothLE#BluetoothLE00:00:00:00:00:00-" + Address;

        public string Name { get; }

        public string Manufacturer { get; set; } = "Dravonor";

        public string ModelName { get; set; } = "TELTETRO-P-A3";

        public string SerialNumber { get; set; }

        public string HardwareRevision { get; set; } = "0001";

        public string FirmwareRevision { get; set; } = "0100";

        public bool PrintFunctionAvailable { get; set; } = true;

        /// <summary>
        /// Films left in the pack, 0 to 15.
        /// </summary>
        public int FilmRemaining { get; set; } = 10;

        /// <summary>
        /// Battery level: 0 not good, 1 low, 2 half, 3 full, 4 no battery (3 bits on the wire).
        /// </summary>
        public int BatteryLevel { get; set; } = 3;

        public bool Charging { get; set; }

        public bool CoverOpen { get; set; }

        /// <summary>
        /// The error bits the printer reports (bit 0 battery, 4 jam, 6 door, 29 to 31 abnormalities...); 0 for none.
        /// </summary>
        public int ErrorKind { get; set; }

        /// <summary>
        /// While set, requests are read but never answered.
        /// </summary>
        public bool Silent { get; set; }

        public short SignalStrength { get; set; } = -58;

        public ushort MaxPduSize { get; set; } = 247;

        /// <summary>
        /// The bytes of image data the printer takes in one frame.
        /// </summary>
        public int FrameSize { get; set; } = 1024;

        /// <summary>
        /// How long the printer stays busy after it accepts a print command.
        /// </summary>
        public int PrintDurationMs { get; set; } = 1500;

        /// <summary>
        /// The largest notification the printer sends; longer answers arrive in pieces.
        /// </summary>
        public int NotificationSize { get; set; } = 20;

        /// <summary>
        /// Line noise: this many stray bytes reach the PC before each answer.
        /// </summary>
        public int StrayBytesBeforeAnswer { get; set; }

        /// <summary>
        /// Line noise: answers arrive with a damaged checksum byte.
        /// </summary>
        public bool DamagedChecksums { get; set; }

        public int TotalPrintAttempts { get; private set; }

        public int TotalSuccessfulPrints { get; private set; }

        public bool IsPaired => _paired;

        public bool IsPoweredOn => _poweredOn;

        internal bool IsGattOpen => _gattOpen && _poweredOn;

        internal GattSession Session { get; set; }

        internal BluetoothConnectionStatus ConnectionStatus =>
            _poweredOn && (_gattOpen || _paired) ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        internal event Action ConnectionStatusChanged;

        internal event Action<byte[]> Notified;

        /// <summary>
        /// Switches the printer off: its link drops and it stops advertising.
        /// </summary>
        public void PowerOff()
        {
            ChangeConnection(() =>
            {
                _poweredOn = false;
                _gattOpen = false;
            });
            SimulatedHost.Withdraw(this);
        }

        /// <summary>
        /// Switches the printer on: it advertises again.
        /// </summary>
        public void PowerOn()
        {
            ChangeConnection(() => _poweredOn = true);
            SimulatedHost.Advertise(this);
        }

        internal void SetPaired(bool paired)
        {
            ChangeConnection(() => _paired = paired);
        }

        internal bool OpenGatt()
        {
            if (SimulatedHost.FindReachable(Id) == null)
            {
                return false;
            }
            ChangeConnection(() => _gattOpen = true);
            return true;
        }

        internal void CloseGatt()
        {
            ChangeConnection(() => _gattOpen = false);
        }

        /// <summary>
        /// Takes bytes written to the TX characteristic and answers each complete request.
        /// </summary>
        internal void Receive(byte[] chunk)
        {
            lock (_lock)
            {
                _incoming.AddRange(chunk);
                while (TryTakeRequest(out byte[] request))
                {
                    byte[] answer = Answer(request);
                    if (answer != null && !Silent)
                    {
                        Send(answer);
                    }
                }
            }
        }

        private void ChangeConnection(Action change)
        {
            BluetoothConnectionStatus before = ConnectionStatus;
            change();
            if (ConnectionStatus != before)
            {
                ConnectionStatusChanged?.Invoke();
            }
        }

        /// <summary>
        /// Takes one request packet off the incoming bytes: signature 0x41 0x62, a big-endian
        /// length counting the whole packet, and a checksum that brings the byte sum to 0xFF.
        /// Bytes before a signature and packets that fail the checks are dropped.
        /// </summary>
        private bool TryTakeRequest(out byte[] request)
        {
            request = null;
            while (true)
            {
                int start = -1;
                for (int i = 0; i + 1 < _incoming.Count; i++)
                {
                    if (_incoming[i] == 0x41 && _incoming[i + 1] == 0x62)
                    {
                        start = i;
                        break;
                    }
                }
                if (start < 0)
                {
                    return false;
                }
                _incoming.RemoveRange(0, start);
                if (_incoming.Count < 4)
                {
                    return false;
                }

                int length = (_incoming[2] << 8) | _incoming[3];
                if (length < 7)
                {
                    _incoming.RemoveAt(0);
                    continue;
                }
                if (_incoming.Count < length)
                {
                    return false;
                }

                byte[] packet = _incoming.GetRange(0, length).ToArray();
                _incoming.RemoveRange(0, length);
                if ((packet.Sum(b => b) & 0xFF) == 0xFF)
                {
                    request = packet;
                    return true;
                }
            }
        }

        private byte[] Answer(byte[] request)
        {
            byte mode = request[4];
            byte type = request[5];
            byte[] payload = request.Skip(6).Take(request.Length - 7).ToArray();

            switch ((mode, type))
            {
                case (ModeInformation, 0x00):
                    return Reply(request, ResultNormal, FunctionVersion());
                case (ModeInformation, 0x01):
                    return DeviceInformation(request, payload);
                case (ModeInformation, 0x02):
                    return SupportFunctionInformation(request, payload);
                case (ModeOriginals, 0x10):
                    return Originals(request, payload);
                case (ModePrinter, 0x03):
                    return Reply(request, payload.Length == 8 ? ResultNormal : ResultParameterError, null);
                case (ModePrintImage, 0x00):
                    return DownloadStart(request, payload);
                case (ModePrintImage, 0x01):
                    return ImageFrame(request, payload);
                case (ModePrintImage, 0x02):
                    return DownloadEnd(request);
                case (ModePrintImage, 0x80):
                    return Print(request);
                default:
                    return Reply(request, ResultParameterError, null);
            }
        }

        private byte[] FunctionVersion()
        {
            // Print function flag, then the device, image, battery and printer function info versions.
            return new byte[] { (byte)(PrintFunctionAvailable ? 1 : 0), 0, 0, 0, 0, 0, 0, 0 };
        }

        private byte[] DeviceInformation(byte[] request, byte[] payload)
        {
            string[] values = { Manufacturer, ModelName, SerialNumber, HardwareRevision, FirmwareRevision };
            if (payload.Length != 1 || payload[0] >= values.Length)
            {
                return Reply(request, ResultParameterError, null);
            }

            byte[] value = Encoding.UTF8.GetBytes(values[payload[0]]);
            return Reply(request, ResultNormal, new[] { payload[0], (byte)value.Length }.Concat(value).ToArray());
        }

        private byte[] SupportFunctionInformation(byte[] request, byte[] payload)
        {
            if (payload.Length == 1 && payload[0] == 0x02)
            {
                bool busy = DateTime.UtcNow < _busyUntil;
                byte batteryAndFilm = (byte)((FilmRemaining & 0x0F) | ((BatteryLevel & 0x07) << 4) | (Charging ? 0x80 : 0));
                byte flags = (byte)((CoverOpen ? 0x01 : 0) | (busy ? 0x02 : 0) | (ErrorKind != 0 ? 0x04 : 0) | (busy ? 0x10 : 0));
                byte printTime = (byte)((PrintDurationMs + 999) / 1000);
                return Reply(request, ResultNormal, new byte[] { 0x02, batteryAndFilm, flags, 0, printTime }.Concat(BigEndian(ErrorKind)).ToArray());
            }
            if (payload.Length == 1 && payload[0] == 0x03)
            {
                return Reply(request, ResultNormal, new byte[] { 0x03 }.Concat(BigEndian(TotalSuccessfulPrints)).ToArray());
            }
            return Reply(request, ResultParameterError, null);
        }

        private byte[] Originals(byte[] request, byte[] payload)
        {
            if (payload.Length != 1 || payload[0] != 0x01)
            {
                return Reply(request, ResultParameterError, null);
            }
            return Reply(request, ResultNormal, new byte[] { 0x01 }.Concat(BigEndian(TotalPrintAttempts)).Concat(new byte[3]).ToArray());
        }

        private byte[] DownloadStart(byte[] request, byte[] payload)
        {
            if (payload.Length != 8)
            {
                return Reply(request, ResultParameterError, null);
            }
            if (DateTime.UtcNow < _busyUntil)
            {
                return Reply(request, ResultBusy, null);
            }

            _expectedImageSize = (payload[4] << 24) | (payload[5] << 16) | (payload[6] << 8) | payload[7];
            _image.Clear();
            _nextFrameIndex = 0;
            _imageReady = false;
            return Reply(request, ResultNormal, BigEndian(FrameSize));
        }

        private byte[] ImageFrame(byte[] request, byte[] payload)
        {
            if (payload.Length < 4)
            {
                return Reply(request, ResultParameterError, null);
            }
            int index = (payload[0] << 24) | (payload[1] << 16) | (payload[2] << 8) | payload[3];
            if (index != _nextFrameIndex || _image.Count >= _expectedImageSize)
            {
                return Reply(request, ResultSequenceError, null);
            }

            // The last frame is padded to the frame size; only the announced image size is kept.
            _image.AddRange(payload.Skip(4).Take(_expectedImageSize - _image.Count));
            _nextFrameIndex++;
            return Reply(request, ResultNormal, null);
        }

        private byte[] DownloadEnd(byte[] request)
        {
            _imageReady = _expectedImageSize > 0 && _image.Count == _expectedImageSize;
            return Reply(request, _imageReady ? ResultNormal : ResultNoImageData, null);
        }

        private byte[] Print(byte[] request)
        {
            TotalPrintAttempts++;
            byte result;
            if (!_imageReady)
            {
                result = ResultNoImageData;
            }
            else if (DateTime.UtcNow < _busyUntil)
            {
                result = ResultBusy;
            }
            else if (CoverOpen)
            {
                result = ResultDoorOpen;
            }
            else if (FilmRemaining <= 0)
            {
                result = ResultNoFilmRemaining;
            }
            else if (ErrorKind != 0)
            {
                result = ResultOtherPrintError;
            }
            else
            {
                FilmRemaining--;
                TotalSuccessfulPrints++;
                _busyUntil = DateTime.UtcNow.AddMilliseconds(PrintDurationMs);
                result = ResultNormal;
            }
            return Reply(request, result, null);
        }

        /// <summary>
        /// Builds an answer: signature 0x61 0x42, a big-endian length counting the whole packet,
        /// the request's mode and type, the result code, the payload and the checksum.
        /// </summary>
        private static byte[] Reply(byte[] request, byte result, byte[] payload)
        {
            payload = payload ?? new byte[0];
            int length = 8 + payload.Length;
            var packet = new List<byte> { 0x61, 0x42, (byte)(length >> 8), (byte)length, request[4], request[5], result };
            packet.AddRange(payload);
            packet.Add((byte)(255 - (packet.Sum(b => b) & 0xFF)));
            return packet.ToArray();
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Notifies the answer in pieces of at most NotificationSize bytes, in order.
        /// </summary>
        private void Send(byte[] answer)
        {
            var bytes = new List<byte>(Enumerable.Repeat((byte)0x00, StrayBytesBeforeAnswer));
            bytes.AddRange(answer);
            if (DamagedChecksums)
            {
                bytes[bytes.Count - 1] ^= 0x5A;
            }

            int size = Math.Max(1, NotificationSize);
            for (int offset = 0; offset < bytes.Count; offset += size)
            {
                byte[] piece = bytes.Skip(offset).Take(size).ToArray();
                _deliveries = _deliveries.ContinueWith(_ =>
                {
                    if (IsGattOpen)
                    {
                        Notified?.Invoke(piece);
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}
