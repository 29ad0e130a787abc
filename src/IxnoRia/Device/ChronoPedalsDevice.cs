/*
 * Drives the CHRONO three-pedal USB HID device, which speaks only the modern report layout of the
 * M2 pedals with its own model id. A background reader thread decodes every marked report into
 * shared fields (axes, curve inputs, raw brake ADC, packed per-pedal settings, firmware, status
 * and brake force), and the public getters read those fields atomically from any thread. Commands
 * go out as three-byte reports through one locked writer, and any read or write failure clears
 * the running flag that IsConnected reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IxnoRia.Models;

namespace IxnoRia.Device
{
    internal sealed class ChronoPedalsDevice : IJalvotorPedalsDevice, IDisposable
    {
        private const int VendorId = 0x0483;
        private const int ProductId = 0x5772;
        private const int AxisCount = 3;

        /// <summary>
        /// Byte positions inside an input report; the model byte at offset 63 must exist, so the
        /// report is at least 64 bytes long.
        /// </summary>
        private const int MinimumInputReportLength = 64;
        private const byte ProtocolMarker = 0xC7;
        private const byte ProtocolVersion = 7;
        private const byte ModelId = 1;
        private const int MarkerOffset = 7;
        private const int VersionOffset = 8;
        private const int FirmwareOffset = 9;
        private const int StatusOffset = 13;
        private const int AxisBlockOffset = 14;
        private const int AxisBlockSize = 15;
        private const int BrakeForceOffset = 59;
        private const int ModelOffset = 63;
        private const byte StatusBrakeForceValid = 0x20;
        private const byte StatusAbsPower = 0x01;
        private const byte StatusAbsShaker = 0x02;
        private const byte CommandResetAllPedals = 0x24;
        private const byte CommandEnterBootloader = 0x25;
        /// <summary>
        /// ABS commands 33 to 37 would read as axis commands 0x21..0x25 (0x24 and 0x25 being reset
        /// and bootloader), so they carry the top two bits that no axis uses.
        /// </summary>
        private const byte CommandAbsBase = 0xC0;

        private readonly HidDeviceConnection _connection;
        private readonly object _writeLock = new object();
        private readonly object _firmwareLock = new object();
        private readonly ManualResetEvent _reportReady = new ManualResetEvent(false);
        private readonly int[] _axisValues = new int[AxisCount];
        private readonly int[] _curveInputs = new int[AxisCount];
        private readonly int[] _rawAxisValues = new int[AxisCount];
        /// <summary>
        /// Per-pedal settings packed one byte per field into bits 0 to 55, so a valid value is
        /// never negative and -1 means nothing valid has arrived yet.
        /// </summary>
        private readonly long[] _settingsPacked = new long[AxisCount] { -1, -1, -1 };
        private readonly Thread _readerThread;

        private string _firmwareVersion;
        /// <summary>
        /// Holds 0 until a marked report arrives, 1 for a supported device, and -1 for a report
        /// with the wrong version or model.
        /// </summary>
        private int _protocolMode;
        private int _status = -1;
        /// <summary>
        /// Holds current force in bits 0 to 15, full-output force in bits 16 to 31 and a validity
        /// flag in bit 32; -1 means no report yet.
        /// </summary>
        private long _brakeForcePacked = -1;
        private volatile bool _running;

        /// <summary>
        /// Starts reading at once, so a report can arrive before TryOpen begins waiting.
        /// </summary>
        private ChronoPedalsDevice(HidDeviceConnection connection)
        {
            _connection = connection;
            _running = true;
            _readerThread = new Thread(ReadLoop) { IsBackground = true, Name = "CHRONO HID reader" };
            _readerThread.Start();
        }

        public string DeviceKey => "CHRONO";
        public DeviceCapabilities Capabilities => DeviceCapabilities.Chrono;
        public bool IsConnected => _running;
        public event Action<long, ushort, ushort, ushort> TelemetrySampleReceived;

        /// <summary>
        /// Waits up to 250 ms for a marked report and accepts the device if its version and model
        /// match. Every failure path disposes the device so that its reader thread stops, and it
        /// returns null with a status message.
        /// </summary>
        public static ChronoPedalsDevice TryOpen(out string status)
        {
            var connection = HidDeviceConnection.TryOpenFirst(VendorId, ProductId, MinimumInputReportLength, 3, out status);
            if (connection == null)
                return null;

            var device = new ChronoPedalsDevice(connection);
            if (!device._reportReady.WaitOne(250))
            {
                status = "CHRONO did not send a status report.";
                device.Dispose();
                return null;
            }
            if (Interlocked.CompareExchange(ref device._protocolMode, 0, 0) != 1)
            {
                status = "Unsupported CHRONO protocol.";
                device.Dispose();
                return null;
            }
            status = "Connected";
            return device;
        }

        public ushort GetAxisValue(int axisIndex)
        {
            ValidateAxis(axisIndex);
            return unchecked((ushort)Interlocked.CompareExchange(ref _axisValues[axisIndex], 0, 0));
        }

        public ushort GetCurveInput(int axisIndex)
        {
            ValidateAxis(axisIndex);
            return unchecked((ushort)Interlocked.CompareExchange(ref _curveInputs[axisIndex], 0, 0));
        }

        /// <summary>
        /// The raw value of each axis block; for the brake it is the load-cell ADC code that the
        /// brake force calibration dialog reads.
        /// </summary>
        public bool TryGetRawAxisValue(int axisIndex, out ushort value)
        {
            ValidateAxis(axisIndex);
            if (Interlocked.CompareExchange(ref _protocolMode, 0, 0) != 1)
            {
                value = 0;
                return false;
            }
            value = unchecked((ushort)Interlocked.CompareExchange(ref _rawAxisValues[axisIndex], 0, 0));
            return true;
        }

        /// <summary>
        /// Returns false until a report arrives or while the device's valid bit is clear.
        /// </summary>
        public bool TryGetBrakeForce(out ushort currentDeciKg, out ushort fullOutputDeciKg)
        {
            var packedValue = Interlocked.Read(ref _brakeForcePacked);
            if (packedValue < 0 || (packedValue & (1L << 32)) == 0)
            {
                currentDeciKg = 0;
                fullOutputDeciKg = 0;
                return false;
            }
            currentDeciKg = unchecked((ushort)(packedValue & 0xFFFF));
            fullOutputDeciKg = unchecked((ushort)((packedValue >> 16) & 0xFFFF));
            return true;
        }

        /// <summary>
        /// When no valid block has arrived, it returns false along with zero dead zones and a
        /// 20/40/60/80 curve.
        /// </summary>
        public bool TryGetSettings(int axisIndex, out byte startDeadZone, out byte endDeadZone, out byte curve1,
            out byte curve2, out byte curve3, out byte curve4, out byte filterLevel)
        {
            ValidateAxis(axisIndex);
            var packed = Interlocked.Read(ref _settingsPacked[axisIndex]);
            if (packed < 0)
            {
                startDeadZone = endDeadZone = filterLevel = 0;
                curve1 = 20;
                curve2 = 40;
                curve3 = 60;
                curve4 = 80;
                return false;
            }
            startDeadZone = unchecked((byte)(packed & 0xFF));
            endDeadZone = unchecked((byte)((packed >> 8) & 0xFF));
            curve1 = unchecked((byte)((packed >> 16) & 0xFF));
            curve2 = unchecked((byte)((packed >> 24) & 0xFF));
            curve3 = unchecked((byte)((packed >> 32) & 0xFF));
            curve4 = unchecked((byte)((packed >> 40) & 0xFF));
            filterLevel = unchecked((byte)((packed >> 48) & 0xFF));
            return true;
        }

        public bool TryGetFirmwareVersion(out string version)
        {
            lock (_firmwareLock)
            {
                version = _firmwareVersion;
                return !string.IsNullOrEmpty(version);
            }
        }

        /// <summary>
        /// Returns false until a report arrives; then the status bits tell whether the ABS box has
        /// its power supply and its shaker motor connected.
        /// </summary>
        public bool TryGetAbsStatus(out bool powerConnected, out bool shakerConnected)
        {
            var status = Interlocked.CompareExchange(ref _status, 0, 0);
            powerConnected = status >= 0 && (status & StatusAbsPower) != 0;
            shakerConnected = status >= 0 && (status & StatusAbsShaker) != 0;
            return status >= 0;
        }

        /// <summary>
        /// Puts the axis in the top two bits and keeps the low six bits of the command: axis 2
        /// with command 3 gives 0x83.
        /// </summary>
        public bool SendAxisCommand(int axisIndex, byte command, byte value)
        {
            ValidateAxis(axisIndex);
            if (!_running) return false;
            return SendCommand((byte)((axisIndex << 6) | (command & 0x3F)), value);
        }

        public bool SendAbsCommand(byte command, byte value)
        {
            if (!_running) return false;
            return SendCommand((byte)(CommandAbsBase | (command & 0x3F)), value);
        }

        public bool ResetAllPedals()
        {
            if (!_running) return false;
            return SendCommand(CommandResetAllPedals, 0);
        }

        public bool RequestFirmwareBootloader()
        {
            if (!_running) return false;
            return SendCommand(CommandEnterBootloader, 0);
        }

        public void Dispose()
        {
            // Clearing the flag first stops the read loop and makes any later write throw instead
            // of writing to a closed stream.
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
            // A thread cannot wait for itself, so the join is skipped on the reader thread.
            if (!ReferenceEquals(Thread.CurrentThread, _readerThread))
                _readerThread.Join(500);
            _reportReady.Dispose();
        }

        /// <summary>
        /// Runs on the background thread. Reports without the marker are ignored; any exception
        /// ends the loop and clears _running, so disconnects show up as IsConnected false.
        /// </summary>
        private void ReadLoop()
        {
            var inputBuffer = new byte[_connection.InputReportLength];
            try
            {
                while (_running)
                {
                    Array.Clear(inputBuffer, 0, inputBuffer.Length);
                    var length = _connection.ReadStream.Read(inputBuffer, 0, inputBuffer.Length);
                    if (length == 0)
                        throw new IOException("CHRONO device is disconnected.");
                    if (length >= MinimumInputReportLength && inputBuffer[MarkerOffset] == ProtocolMarker)
                        ProcessReport(inputBuffer);
                }
            }
            catch (Exception)
            {
                _running = false;
            }
        }

        /// <summary>
        /// Rejects a wrong version or model by setting mode -1 and signalling, without storing any
        /// values. Otherwise it stores the three axis words, the three 15-byte pedal blocks,
        /// firmware, status and brake force, marks the protocol as supported and raises telemetry.
        /// </summary>
        private void ProcessReport(byte[] report)
        {
            if (report[VersionOffset] != ProtocolVersion || report[ModelOffset] != ModelId)
            {
                Interlocked.Exchange(ref _protocolMode, -1);
                _reportReady.Set();
                return;
            }

            var throttle = ReadUInt16(report, 1);
            var brake = ReadUInt16(report, 3);
            var clutch = ReadUInt16(report, 5);
            Interlocked.Exchange(ref _axisValues[0], throttle);
            Interlocked.Exchange(ref _axisValues[1], brake);
            Interlocked.Exchange(ref _axisValues[2], clutch);

            for (var pedal = 0; pedal < AxisCount; ++pedal)
            {
                var offset = AxisBlockOffset + pedal * AxisBlockSize;
                Interlocked.Exchange(ref _rawAxisValues[pedal], ReadUInt16(report, offset));
                Interlocked.Exchange(ref _curveInputs[pedal], ReadUInt16(report, offset + 13));
                var filterLevel = unchecked((byte)(report[offset + 12] & 0x0F));

                // A block is stored only if its dead zones add up to at most 95, each curve byte
                // is at most 100 and the filter is at most 8; otherwise the last good value stays.
                if (report[offset + 6] + report[offset + 7] <= 95 &&
                    report[offset + 8] <= 100 && report[offset + 9] <= 100 &&
                    report[offset + 10] <= 100 && report[offset + 11] <= 100 &&
                    filterLevel <= 8)
                {
                    long packed = report[offset + 6];
                    packed |= (long)report[offset + 7] << 8;
                    packed |= (long)report[offset + 8] << 16;
                    packed |= (long)report[offset + 9] << 24;
                    packed |= (long)report[offset + 10] << 32;
                    packed |= (long)report[offset + 11] << 40;
                    packed |= (long)filterLevel << 48;
                    Interlocked.Exchange(ref _settingsPacked[pedal], packed);
                }
            }

            lock (_firmwareLock)
            {
                _firmwareVersion = report[FirmwareOffset] + "." + report[FirmwareOffset + 1] + "." +
                    report[FirmwareOffset + 2] + "." + report[FirmwareOffset + 3].ToString("D2");
            }
            Interlocked.Exchange(ref _status, report[StatusOffset]);
            long packedBrakeForce = ReadUInt16(report, BrakeForceOffset);
            packedBrakeForce |= (long)ReadUInt16(report, BrakeForceOffset + 2) << 16;
            if ((report[StatusOffset] & StatusBrakeForceValid) != 0) packedBrakeForce |= 1L << 32;
            Interlocked.Exchange(ref _brakeForcePacked, packedBrakeForce);
            Interlocked.Exchange(ref _protocolMode, 1);
            _reportReady.Set();

            var handler = TelemetrySampleReceived;
            if (handler != null)
            {
                // A subscriber's exception is swallowed so that it cannot stop the reader.
                try
                {
                    handler(Stopwatch.GetTimestamp(), throttle, brake, clutch);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes a zero report id, the command byte and the value byte, padded to the output
        /// length. A failed write marks the device disconnected before the exception goes on.
        /// </summary>
        private bool SendCommand(byte command, byte value)
        {
            lock (_writeLock)
            {
                if (!_running)
                    throw new IOException("CHRONO device is disconnected.");
                var report = new byte[_connection.OutputReportLength];
                report[1] = command;
                report[2] = value;
                try
                {
                    _connection.WriteStream.Write(report, 0, report.Length);
                    _connection.WriteStream.Flush();
                }
                catch (Exception)
                {
                    _running = false;
                    throw;
                }
                return true;
            }
        }

        private static void ValidateAxis(int axisIndex)
        {
            if (axisIndex < 0 || axisIndex >= AxisCount)
                throw new ArgumentOutOfRangeException("axisIndex");
        }

        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return unchecked((ushort)(data[offset] | (data[offset + 1] << 8)));
        }
    }
}
