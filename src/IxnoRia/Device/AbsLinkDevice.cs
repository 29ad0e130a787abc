/*
 * Wraps one HID connection to the accessory, in either its application or its bootloader product
 * mode. A background thread reads fixed-length input reports, decodes them and stores the fields
 * in integers guarded by Interlocked, and other threads poll those fields through the properties.
 * Instances come only from TryOpen or TryOpenBootloader, which reject connections whose report
 * lengths differ from the expected layout. Commands go out as short output reports under a write
 * lock. An application report that fails its identity checks sets a static flag, and TryOpen then
 * refuses while the application device is still present. Pedal members return zeros and false.
 */
using System;
using System.IO;
using System.Threading;

using IxnoRia.Models;

namespace IxnoRia.Device
{
    /// <summary>ABS Link HID connection.</summary>
    internal sealed class AbsLinkDevice : IJalvotorPedalsDevice, IFirmwareHidDevice
    {
        /// <summary>
        /// The application and the bootloader share this vendor ID, and only the product ID tells
        /// which firmware is enumerated.
        /// </summary>
        internal const int VendorId = 0x0483;
        internal const int ProductId = 0x5770;
        internal const int BootloaderProductId = 0x5771;

        /// <summary>
        /// Both lengths count byte 0 as the report ID, so decoded fields start at index 1 and
        /// outgoing reports put 0 there.
        /// </summary>
        private const int InputReportLength = 17;
        private const int OutputReportLength = 3;
        /// <summary>
        /// Byte 1 of each input report selects the decoding path: bootloader status or application
        /// status.
        /// </summary>
        private const byte ApplicationReportMarker = 0xC7;
        private const byte BootloaderReportMarker = 0xB0;
        private const byte ModelId = 5;
        private const byte CurrentProtocolVersion = 1;
        internal const byte CurrentBootloaderProtocolVersion = 1;
        internal const byte CurrentBootloaderVersionMajor = 1;
        internal const byte CurrentBootloaderVersionSerial = 1;
        private const byte CommandEnterBootloader = 0x20;
        internal const byte CommandConfirmUpdate = 0x2C;

        private readonly object _writeLock = new object();
        private readonly HidDeviceConnection _connection;
        private readonly Thread _readerThread;
        private volatile bool _running;
        /// <summary>
        /// Counts accepted application reports, so a poller can tell a fresh report arrived even
        /// when every decoded value is unchanged.
        /// </summary>
        private long _applicationReportSequence;
        /// <summary>
        /// A value of -1 means no application report has been decoded yet, and
        /// TryGetFirmwareVersion reports failure until one arrives.
        /// </summary>
        private int _firmwareVersionPacked = -1;
        private int _applicationUpdateState = -1;
        private int _bootloaderReceivedSize;
        private int _bootloaderState = -1;
        private int _bootloaderProtocolVersion = -1;
        private int _bootloaderVersionMajor = -1;
        private int _bootloaderVersionSerial = -1;
        private int _bootloaderApplicationValid = -1;
        private int _bootloaderJournalState = -1;
        /// <summary>
        /// It is static so the verdict outlives the instance that set it and applies to every later
        /// open attempt.
        /// </summary>
        private static volatile bool _incompatibleFirmware;

        public string DeviceKey { get { return "ABSLINK"; } }
        public DeviceCapabilities Capabilities { get { return DeviceCapabilities.AbsLink; } }
        public bool IsConnected { get { return _running; } }
        /// <summary>
        /// CompareExchange with 0 and 0 is an atomic read: it writes 0 only when the value is
        /// already 0, so the stored value never changes.
        /// </summary>
        public int BootloaderState { get { return Interlocked.CompareExchange(ref _bootloaderState, 0, 0); } }
        public int BootloaderReceivedSize { get { return Interlocked.CompareExchange(ref _bootloaderReceivedSize, 0, 0); } }
        internal int BootloaderProtocolVersion { get { return Interlocked.CompareExchange(ref _bootloaderProtocolVersion, 0, 0); } }
        internal int BootloaderVersionMajor { get { return Interlocked.CompareExchange(ref _bootloaderVersionMajor, 0, 0); } }
        internal int BootloaderVersionSerial { get { return Interlocked.CompareExchange(ref _bootloaderVersionSerial, 0, 0); } }
        internal int BootloaderApplicationValid { get { return Interlocked.CompareExchange(ref _bootloaderApplicationValid, 0, 0); } }
        internal int BootloaderJournalState { get { return Interlocked.CompareExchange(ref _bootloaderJournalState, 0, 0); } }
        internal int ApplicationUpdateState { get { return Interlocked.CompareExchange(ref _applicationUpdateState, 0, 0); } }
        internal long ApplicationReportSequence { get { return Interlocked.Read(ref _applicationReportSequence); } }
        public event Action<long, ushort, ushort, ushort> TelemetrySampleReceived;

        /// <summary>
        /// _running is set before the thread starts, otherwise ReadLoop would see false and exit at
        /// once.
        /// </summary>
        private AbsLinkDevice(HidDeviceConnection connection)
        {
            _connection = connection;
            _running = true;
            _readerThread = new Thread(ReadLoop);
            _readerThread.IsBackground = true;
            _readerThread.Name = "ABS Link";
            _readerThread.Start();
        }

        public static AbsLinkDevice TryOpen(out string status)
        {
            // For example, after a rejected report TryOpen returns null while the application ID
            // is present. Once it disappears, such as on unplugging or switching to the bootloader
            // ID, the flag clears and opening proceeds.
            if (_incompatibleFirmware)
            {
                if (HidDeviceConnection.IsPresent(VendorId, ProductId))
                {
                    status = "ABS Link firmware speaks a different protocol.";
                    return null;
                }
                _incompatibleFirmware = false;
            }

            return TryOpenProduct(ProductId, out status);
        }

        internal static void ForgetIncompatibleFirmware()
        {
            _incompatibleFirmware = false;
        }

        internal static bool IsBootloaderPresent()
        {
            return HidDeviceConnection.IsPresent(VendorId, BootloaderProductId);
        }

        internal static AbsLinkDevice TryOpenBootloader(out string status)
        {
            return TryOpenProduct(BootloaderProductId, out status);
        }

        private static AbsLinkDevice TryOpenProduct(int productId, out string status)
        {
            HidDeviceConnection connection = HidDeviceConnection.TryOpenFirst(VendorId, productId,
                InputReportLength, OutputReportLength, out status);
            // The lengths are checked again on the opened connection. A mismatch disposes it
            // before returning null, so the handle is not left open.
            if (connection != null
                && (connection.InputReportLength != InputReportLength
                 || connection.OutputReportLength != OutputReportLength))
            {
                connection.Dispose();
                status = "ABS Link uses an incompatible HID report layout.";
                return null;
            }
            if (connection != null)
            {
                return new AbsLinkDevice(connection);
            }
            return null;
        }

        /// <summary>Reads input reports from the open HID connection.</summary>
        private void ReadLoop()
        {
            byte[] report = new byte[_connection.InputReportLength];
            try
            {
                while (_running)
                {
                    // A read may return part of a report, so bytes are collected until the buffer
                    // is full. A read of 0 counts as disconnection.
                    int offset = 0;
                    while (offset < report.Length)
                    {
                        int read = _connection.ReadStream.Read(report, offset, report.Length - offset);
                        if (read == 0)
                        {
                            throw new IOException("ABS Link is disconnected.");
                        }
                        offset += read;
                    }
                    if (report[1] == BootloaderReportMarker)
                    {
                        // Little-endian 32-bit count from bytes 3 to 6. For example, bytes 00 10
                        // 00 00 give 0x1000, which is 4096.
                        int receivedSize = report[3] | (report[4] << 8) | (report[5] << 16) | (report[6] << 24);
                        Interlocked.Exchange(ref _bootloaderReceivedSize,
                            receivedSize);
                        Interlocked.Exchange(ref _bootloaderProtocolVersion, report[7]);
                        Interlocked.Exchange(ref _bootloaderVersionMajor, report[8]);
                        Interlocked.Exchange(ref _bootloaderVersionSerial, report[9]);
                        Interlocked.Exchange(ref _bootloaderApplicationValid, report[10]);
                        Interlocked.Exchange(ref _bootloaderJournalState, report[11]);
                        // The state is stored after the other fields. Because Interlocked
                        // operations are full fences, a poller that sees this state also sees the
                        // fields written before it.
                        Interlocked.Exchange(ref _bootloaderState, report[2]);
                        // Skipping the application checks keeps bootloader reports from ever
                        // setting the incompatible flag.
                        continue;
                    }
                    // An application report must carry the marker, the model ID and the protocol
                    // version, with update state 1 or 2. Anything else marks the firmware
                    // incompatible and ends the loop, so IsConnected turns false.
                    if (report[1] != ApplicationReportMarker || report[2] != ModelId
                        || report[3] != CurrentProtocolVersion
                        || report[6] < 1 || report[6] > 2)
                    {
                        _incompatibleFirmware = true;
                        _running = false;
                        break;
                    }
                    // Byte 4 is the low byte and byte 5 the high byte. For example, 3 and 2 give
                    // 0x0203, which TryGetFirmwareVersion formats as "3.2".
                    int firmwareVersion = report[4] | (report[5] << 8);
                    Interlocked.Exchange(ref _firmwareVersionPacked, firmwareVersion);
                    Interlocked.Exchange(ref _applicationUpdateState, report[6]);
                    // Incremented last, so a new sequence number means the version and update
                    // state of that report are already stored.
                    Interlocked.Increment(ref _applicationReportSequence);
                }
            }
            catch (IOException)
            {
                // Every exit path only clears _running. The connection stays open until Dispose.
                _running = false;
            }
            catch (ObjectDisposedException)
            {
                _running = false;
            }
            catch (OperationCanceledException)
            {
                _running = false;
            }
            catch (Exception)
            {
                _running = false;
            }
        }

        /// <summary>Sends a command. Returns false if the write failed.</summary>
        public bool SendAbsCommand(byte command, byte value)
        {
            // Only IOException and ObjectDisposedException become false plus a disconnected state.
            // Other exceptions from the write reach the caller.
            try
            {
                SendCommand(command, value);
                return true;
            }
            catch (IOException)
            {
                _running = false;
                return false;
            }
            catch (ObjectDisposedException)
            {
                _running = false;
                return false;
            }
        }

        /// <summary>Sends a command and throws if the device is not connected.</summary>
        public void SendCommand(byte command, byte value)
        {
            // The lock keeps two commands from interleaving on the write stream. Checking _running
            // inside it means no write starts after a failure has been recorded.
            lock (_writeLock)
            {
                if (!_running)
                {
                    throw new IOException("ABS Link is disconnected.");
                }
                byte[] report = new byte[_connection.OutputReportLength];
                // Layout: report ID 0, then the command byte, then its argument byte.
                report[0] = 0;
                report[1] = command;
                report[2] = value;
                _connection.WriteStream.Write(report, 0, report.Length);
                _connection.WriteStream.Flush();
            }
        }

        /// <summary>
        /// The accessory has no pedal axes, so this and the other pedal members report zero or
        /// false without touching the connection.
        /// </summary>
        public ushort GetAxisValue(int axisIndex)
        {
            return 0;
        }

        public ushort GetCurveInput(int axisIndex)
        {
            return 0;
        }

        public bool TryGetRawAxisValue(int axisIndex, out ushort value)
        {
            value = 0;
            return false;
        }

        public bool TryGetBrakeForce(out ushort currentDeciKg, out ushort fullOutputDeciKg)
        {
            currentDeciKg = 0;
            fullOutputDeciKg = 0;
            return false;
        }

        public bool TryGetSettings(int axisIndex, out byte startDeadZone,
            out byte endDeadZone, out byte curve1, out byte curve2,
            out byte curve3, out byte curve4, out byte filterLevel)
        {
            startDeadZone = 0;
            endDeadZone = 0;
            curve1 = 0;
            curve2 = 0;
            curve3 = 0;
            curve4 = 0;
            filterLevel = 0;
            return false;
        }

        public bool TryGetFirmwareVersion(out string version)
        {
            // Returns false while the value is still -1, before any application report has been
            // decoded.
            int packed = Interlocked.CompareExchange(ref _firmwareVersionPacked, 0, 0);
            if (packed < 0)
            {
                version = null;
                return false;
            }
            // The low byte prints first. Packed 0x0203 becomes "3.2".
            version = (packed & 0xFF).ToString() + "." + ((packed >> 8) & 0xFF).ToString();
            return true;
        }

        public bool TryGetAbsStatus(out bool powerConnected, out bool shakerConnected)
        {
            powerConnected = false;
            shakerConnected = false;
            return false;
        }

        public bool SendAxisCommand(int axisIndex, byte command, byte value)
        {
            return false;
        }

        public bool RequestFirmwareBootloader()
        {
            // SendCommand throws IOException when the device is disconnected, so a false result
            // never comes back from here. True only means the report was written.
            SendCommand(CommandEnterBootloader, 0);
            return true;
        }

        public bool ResetAllPedals()
        {
            return false;
        }

        public void Dispose()
        {
            // Clearing _running first makes ReadLoop stop after its current report, and it makes
            // SendCommand refuse new writes.
            _running = false;
            try
            {
                _connection.Dispose();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // Dispose can run on the reader thread itself, and joining it there would wait on
            // itself. Elsewhere the wait is capped at 500 ms and the method returns either way.
            if (!ReferenceEquals(Thread.CurrentThread, _readerThread))
            {
                _readerThread.Join(500);
            }
        }
    }
}
