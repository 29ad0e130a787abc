/*
 * Drives a three-pedal USB HID device that speaks one of two report formats, chosen from what it
 * sends after opening. A background reader thread decodes every incoming report into shared
 * fields, and the public getters read those fields atomically from any thread. Reports with a
 * protocol marker update packed per-pedal settings, brake force and status. Otherwise the code
 * requests a 64-byte settings report, edits a local copy of it, writes it back and then reads it
 * again. All outgoing reports pass through one locked writer, and any I/O failure clears the
 * running flag that IsConnected reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IxnoRia.Models;

namespace IxnoRia.Device
{
    internal sealed class M2PedalsDevice : IJalvotorPedalsDevice, IDisposable
    {
        private const int VendorId = 0x0483;
        private const int ProductId = 0x574E;
        private const int AxisCount = 3;
        private const int SettingsReportLength = 64;
        private const int MinimumSupportedVersion = 26151;
        /// <summary>
        /// Used only by the legacy brake-force estimate, scaled by the full-scale percentage stored
        /// in the settings report.
        /// </summary>
        private const double LegacyBrakeFullScaleKg = 96.0;
        private const double LegacyTelemetryIntervalSeconds = 0.008;

        /// <summary>
        /// Byte positions inside a modern input report; it must be longer than 64 bytes so that the
        /// capabilities byte at offset 64 exists.
        /// </summary>
        private const byte ModernProtocolMarker = 0xC7;
        private const byte ModernProtocolVersion = 7;
        private const byte ModernModelId = 2;
        private const int ModernMarkerOffset = 7;
        private const int ModernVersionOffset = 9;
        private const int ModernStatusOffset = 13;
        private const int ModernAxisBlockOffset = 14;
        private const int ModernAxisBlockSize = 15;
        private const int ModernBrakeForceOffset = 59;
        private const int ModernModelOffset = 63;
        private const int ModernCapabilitiesOffset = 64;
        private const byte ModernStatusBrakeForceValid = 0x20;
        private const byte ModernCapabilityFirmwareUpdate = 0x08;
        private const byte ModernCommandResetAllPedals = 0x24;
        private const byte ModernCommandEnterUsbBsl = 0x25;

        /// <summary>
        /// Legacy report ids sit in byte 0 and opcodes in byte 1 of every legacy report.
        /// </summary>
        private const byte ReportLive = 0x01;
        private const byte ReportToDevice = 0x02;
        private const byte ReportFromDevice = 0x03;
        private const byte OpWriteSettings = 0x0B;
        private const byte OpResetSettings = 0x0C;
        private const byte OpCallBoot = 0x0E;
        private const byte OpRequestSettings = 0xD1;
        private const byte OpSettingsResponse = 0xD2;
        private const byte OpAcknowledgeSettings = 0xD3;

        /// <summary>
        /// Command codes accepted by SendAxisCommand; codes 16 to 19 select curve points 0 to 3.
        /// </summary>
        private const byte UiStartCalibration = 1;
        private const byte UiFinishCalibration = 2;
        private const byte UiSetStartDeadZone = 3;
        private const byte UiSetEndDeadZone = 4;
        private const byte UiSave = 6;
        private const byte UiSetFilter = 7;
        private const byte UiSetCurvePointBase = 16;
        private const byte UiResetCurve = 20;

        private readonly HidDeviceConnection _connection;
        private readonly object _writeLock = new object();
        private readonly object _settingsLock = new object();
        private readonly ManualResetEvent _settingsReady = new ManualResetEvent(false);
        private readonly ManualResetEvent _modernProtocolReady = new ManualResetEvent(false);
        /// <summary>
        /// Live axis slots hold values 0 to 65535 as ints so that Interlocked can update them;
        /// legacy readings are rescaled into this range first.
        /// </summary>
        private readonly int[] _axisValues = new int[AxisCount];
        private readonly int[] _curveInputs = new int[AxisCount];
        private readonly int[] _rawAxisValues = new int[AxisCount];
        /// <summary>
        /// Per-pedal modern settings packed one byte per field into bits 0 to 55, so a valid value
        /// is never negative and -1 means nothing valid has arrived yet.
        /// </summary>
        private readonly long[] _modernSettingsPacked = new long[AxisCount] { -1, -1, -1 };
        private readonly Thread _readerThread;

        /// <summary>
        /// Legacy settings report, guarded by _settingsLock; staged edits change it in place until
        /// it is written to the device.
        /// </summary>
        private byte[] _settingsReport;
        private string _firmwareVersion;
        private int _firmwareNumber;
        /// <summary>
        /// Set to 1 when a settings request goes out; the next settings report clears it and sends
        /// exactly one acknowledgement.
        /// </summary>
        private int _awaitingSettings;
        /// <summary>
        /// Holds 0 until a modern report arrives, 1 for a supported modern device, and -1 for a
        /// modern report with the wrong version or model.
        /// </summary>
        private int _protocolMode;
        private int _modernGlobalStatus = -1;
        private int _modernCapabilities;
        /// <summary>
        /// Holds current force in bits 0 to 15, full-output force in bits 16 to 31 and a validity
        /// flag in bit 32; -1 means no modern report yet.
        /// </summary>
        private long _modernBrakeForcePacked = -1;
        /// <summary>
        /// Last legacy telemetry timestamp, touched only from the reader thread.
        /// </summary>
        private long _legacyTelemetryTicks;
        private volatile bool _running;

        /// <summary>
        /// Starts reading at once, so a modern report can arrive before TryOpen begins waiting on
        /// _modernProtocolReady.
        /// </summary>
        private M2PedalsDevice(HidDeviceConnection connection)
        {
            _connection = connection;
            _running = true;
            _readerThread = new Thread(ReadLoop) { IsBackground = true, Name = "M2 HID reader" };
            _readerThread.Start();
        }

        public string DeviceKey => "M2";
        public DeviceCapabilities Capabilities
        {
            get
            {
                // CompareExchange with equal operands is used throughout as an atomic read; legacy
                // mode gets the fixed M2 capabilities.
                if (Interlocked.CompareExchange(ref _protocolMode, 0, 0) != 1)
                    return DeviceCapabilities.M2;
                var capabilities = DeviceCapabilities.M2Modern;
                capabilities.SupportsFirmwareUpdate =
                    (Interlocked.CompareExchange(ref _modernCapabilities, 0, 0) & ModernCapabilityFirmwareUpdate) != 0;
                return capabilities;
            }
        }
        public bool IsConnected => _running;
        internal bool UsesModernProtocol => Interlocked.CompareExchange(ref _protocolMode, 0, 0) == 1;
        public event Action<long, ushort, ushort, ushort> TelemetrySampleReceived;

        /// <summary>
        /// Waits up to 250 ms for a modern report and accepts the device if its version and model
        /// match. If none arrives, it asks for legacy settings and waits up to 500 ms, then checks
        /// the firmware number. Every failure path disposes the device so that its reader thread
        /// stops, and it returns null with a status message.
        /// </summary>
        public static M2PedalsDevice TryOpen(out string status)
        {
            var connection = HidDeviceConnection.TryOpenFirst(VendorId, ProductId, 13, 3, out status);
            if (connection == null)
                return null;

            var device = new M2PedalsDevice(connection);
            try
            {
                if (device._modernProtocolReady.WaitOne(250))
                {
                    // A modern report came in, but ProcessModernReport set mode -1 because of a
                    // version or model mismatch.
                    if (Interlocked.CompareExchange(ref device._protocolMode, 0, 0) != 1)
                    {
                        status = "\u041d\u0435\u043f\u043e\u0434\u0434\u0435\u0440\u0436\u0438\u0432\u0430\u0435\u043c\u044b\u0439 \u0441\u043e\u0432\u0440\u0435\u043c\u0435\u043d\u043d\u044b\u0439 \u043f\u0440\u043e\u0442\u043e\u043a\u043e\u043b M2.";
                        device.Dispose();
                        return null;
                    }
                    status = "Connected";
                    return device;
                }
                device.RequestSettings();
                if (!device._settingsReady.WaitOne(500))
                {
                    status = "M2 did not return its settings.";
                    device.Dispose();
                    return null;
                }
                if (!IsSupportedVersion(device._firmwareNumber))
                {
                    status = "Unsupported M2 firmware " + device._firmwareVersion;
                    device.Dispose();
                    return null;
                }
                status = "Connected";
                return device;
            }
            catch (Exception ex)
            {
                device.Dispose();
                status = "Cannot open M2: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns the last stored reading, 0 to 65535; it stays 0 until the first live or modern
        /// report.
        /// </summary>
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
        /// Only modern reports carry this per-pedal calibrated value; legacy mode always returns
        /// false.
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
        /// Modern mode decodes the packed force and returns false until a report arrives or while
        /// the device's valid bit is clear. Legacy mode estimates the force from settings.
        /// </summary>
        public bool TryGetBrakeForce(out ushort currentDeciKg, out ushort fullOutputDeciKg)
        {
            if (Interlocked.CompareExchange(ref _protocolMode, 0, 0) != 1)
                return TryGetLegacyBrakeForce(out currentDeciKg, out fullOutputDeciKg);

            var packedValue = Interlocked.Read(ref _modernBrakeForcePacked);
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
        /// Estimates brake force from the brake pedal's settings block and the live brake axis.
        /// Example: scale byte 100, words 1000 and 5000 at block offsets 0 and 2, and 4000 at
        /// offset 6 give a ratio of 0.75. Full output is then 96 × 1.0 × 0.75 = 72 kg, and a live
        /// axis of 32768 gives about 36 kg, or 360 deciKg.
        /// </summary>
        private bool TryGetLegacyBrakeForce(out ushort currentDeciKg, out ushort fullOutputDeciKg)
        {
            double fullKg;
            ushort liveBrakeAxis;
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                {
                    currentDeciKg = 0;
                    fullOutputDeciKg = 0;
                    return false;
                }
                int fullScale = _settingsReport[2];
                // A scale byte of 10 or less is treated as tens, so 8 becomes 80 percent.
                if (fullScale <= 10) fullScale *= 10;
                if (fullScale <= 0)
                {
                    currentDeciKg = 0;
                    fullOutputDeciKg = 0;
                    return false;
                }

                var offset = PedalBlockOffset(1);
                var minValue = ReadUInt16(_settingsReport, offset);
                var maxValue = ReadUInt16(_settingsReport, offset + 2);
                var deadZoneEnd = ReadUInt16(_settingsReport, offset + 6);
                // An empty or inverted range would divide by zero or give a negative span.
                if (maxValue <= minValue)
                {
                    currentDeciKg = 0;
                    fullOutputDeciKg = 0;
                    return false;
                }
                var output = (double)(deadZoneEnd - minValue) / (maxValue - minValue);
                output = Math.Max(0.0, Math.Min(1.0, output));
                fullKg = LegacyBrakeFullScaleKg * fullScale / 100.0 * output;
            }

            // Read outside the settings lock, since the live axis uses its own atomic storage.
            liveBrakeAxis = GetAxisValue(1);
            var currentKg = fullKg * liveBrakeAxis / 65535.0;
            currentDeciKg = ToDeciKg(currentKg);
            fullOutputDeciKg = ToDeciKg(fullKg);
            return true;
        }

        /// <summary>
        /// When no settings have arrived, it returns false along with zero dead zones and a
        /// 20/40/60/80 curve. Legacy values are turned into percentages: dead zones relative to the
        /// min–max range and curve bytes out of 255.
        /// </summary>
        public bool TryGetSettings(int axisIndex, out byte startDeadZone, out byte endDeadZone, out byte curve1,
            out byte curve2, out byte curve3, out byte curve4, out byte filterLevel)
        {
            ValidateAxis(axisIndex);
            if (Interlocked.CompareExchange(ref _protocolMode, 0, 0) == 1)
            {
                var packed = Interlocked.Read(ref _modernSettingsPacked[axisIndex]);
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
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                {
                    startDeadZone = endDeadZone = filterLevel = 0;
                    curve1 = 20;
                    curve2 = 40;
                    curve3 = 60;
                    curve4 = 80;
                    return false;
                }
                var offset = PedalBlockOffset(axisIndex);
                var minValue = ReadUInt16(_settingsReport, offset);
                var maxValue = ReadUInt16(_settingsReport, offset + 2);
                var start = ReadUInt16(_settingsReport, offset + 4);
                var endValue = ReadUInt16(_settingsReport, offset + 6);
                startDeadZone = ToPercent(start, minValue, maxValue, false);
                endDeadZone = ToPercent(endValue, minValue, maxValue, true);
                curve1 = CurveToPercent(_settingsReport[offset + 10]);
                curve2 = CurveToPercent(_settingsReport[offset + 11]);
                curve3 = CurveToPercent(_settingsReport[offset + 12]);
                // Curve points are the bytes at block offsets 10 to 13.
                curve4 = CurveToPercent(_settingsReport[offset + 13]);
                // The filter level is capped at 8, the same limit StageFilter applies when
                // writing.
                filterLevel = unchecked((byte)Math.Min((byte)8, _settingsReport[offset + 9]));
                return true;
            }
        }

        public bool TryGetFirmwareVersion(out string version)
        {
            lock (_settingsLock)
            {
                version = _firmwareVersion;
                return !string.IsNullOrEmpty(version);
            }
        }

        /// <summary>
        /// This device reports no ABS status; this method and SendAbsCommand always return false.
        /// </summary>
        public bool TryGetAbsStatus(out bool powerConnected, out bool shakerConnected)
        {
            powerConnected = false;
            shakerConnected = false;
            return false;
        }

        /// <summary>
        /// In modern mode the command and value go straight to the device. In legacy mode,
        /// dead-zone and curve-point commands only edit the local settings copy, and UiSave sends
        /// them. Filter and curve-reset commands write at once, which also sends any edits staged
        /// earlier. Unknown commands return false.
        /// </summary>
        public bool SendAxisCommand(int axisIndex, byte command, byte value)
        {
            ValidateAxis(axisIndex);
            if (!_running) return false;
            if (Interlocked.CompareExchange(ref _protocolMode, 0, 0) == 1)
                return SendModernAxisCommand(axisIndex, command, value);

            if (command == UiStartCalibration) return SendCalibrationCommand(axisIndex, true);
            if (command == UiFinishCalibration) return SendCalibrationCommand(axisIndex, false);
            if (command == UiSetStartDeadZone) return StageDeadZone(axisIndex, value, false);
            if (command == UiSetEndDeadZone) return StageDeadZone(axisIndex, value, true);
            if (command >= UiSetCurvePointBase && command < UiResetCurve)
                return StageCurvePoint(axisIndex, command - UiSetCurvePointBase, value);
            if (command == UiSave) return WriteStagedSettings();
            if (command == UiSetFilter)
            {
                if (!StageFilter(axisIndex, value)) return false;
                return WriteStagedSettings();
            }
            if (command == UiResetCurve)
            {
                if (!StageLinearCurve(axisIndex)) return false;
                return WriteStagedSettings();
            }
            return false;
        }

        public bool SendAbsCommand(byte command, byte value)
        {
            return false;
        }

        public bool ResetAllPedals()
        {
            if (!_running) return false;
            if (Interlocked.CompareExchange(ref _protocolMode, 0, 0) == 1)
                return SendModernGlobalCommand(ModernCommandResetAllPedals, 0);
            // In legacy mode the device is told to reset, and the settings are read back shortly
            // after so that the local copy matches.
            WriteReport(NewCommandReport(OpResetSettings));
            QueueSettingsRefresh();
            return true;
        }

        public bool RequestFirmwareBootloader()
        {
            if (!_running) return false;
            if (Interlocked.CompareExchange(ref _protocolMode, 0, 0) == 1)
                return SendModernGlobalCommand(ModernCommandEnterUsbBsl, 0);

            // Legacy firmware below the minimum supported number is refused; the number stays 0
            // when no settings report has arrived.
            if (_firmwareNumber < MinimumSupportedVersion) return false;
            WriteReport(NewCommandReport(OpCallBoot));
            return true;
        }

        public void Dispose()
        {
            // Clearing the flag first stops the read loop and makes any later WriteReport throw
            // instead of writing to a closed stream.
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
            // Skips the join when Dispose runs on the reader thread, because a thread cannot wait
            // for itself to finish; otherwise it waits at most 500 ms.
            if (!ReferenceEquals(Thread.CurrentThread, _readerThread))
                _readerThread.Join(500);
            _settingsReady.Dispose();
            _modernProtocolReady.Dispose();
        }

        /// <summary>
        /// Runs on the background thread and sends each report to one decoder based on its length
        /// and header bytes. Any exception ends the loop and clears _running, so disconnects and
        /// decode errors all show up as IsConnected false.
        /// </summary>
        private void ReadLoop()
        {
            var inputBuffer = new byte[_connection.InputReportLength];
            try
            {
                while (_running)
                {
                    // Clearing the buffer stops bytes left over from a longer previous report from
                    // being read as part of a shorter one.
                    Array.Clear(inputBuffer, 0, inputBuffer.Length);
                    var length = _connection.ReadStream.Read(inputBuffer, 0, inputBuffer.Length);
                    // A zero-length read is treated as the device going away.
                    if (length == 0)
                        throw new IOException("M2 device is disconnected.");
                    // The modern check comes first, because a modern report's byte 0 could also
                    // match the legacy report ids.
                    if (length > SettingsReportLength && inputBuffer[ModernMarkerOffset] == ModernProtocolMarker)
                        ProcessModernReport(inputBuffer);
                    else if (length >= 13 && inputBuffer[0] == ReportLive)
                        ProcessLiveReport(inputBuffer);
                    else if (length >= SettingsReportLength &&
                             inputBuffer[0] == ReportFromDevice &&
                             inputBuffer[1] == OpSettingsResponse)
                    {
                        ProcessSettingsReport(inputBuffer);
                    }
                }
            }
            catch (IOException)
            {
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

        /// <summary>
        /// Rejects a wrong version or model by setting mode -1 and signalling, without storing any
        /// values. Otherwise it stores the three words at offsets 1, 3 and 5 as axis slots 0, 1 and
        /// 2. It then reads three 15-byte pedal blocks starting at offset 14, plus firmware,
        /// status, capabilities and brake force. Finally it marks the protocol as modern and raises
        /// telemetry.
        /// </summary>
        private void ProcessModernReport(byte[] report)
        {
            var version = report[8];
            var model = report[ModernModelOffset];
            if (version != ModernProtocolVersion || model != ModernModelId)
            {
                Interlocked.Exchange(ref _protocolMode, -1);
                _modernProtocolReady.Set();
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
                var offset = ModernAxisBlockOffset + pedal * ModernAxisBlockSize;
                var calibratedRaw = ReadUInt16(report, offset);
                var curveInput = ReadUInt16(report, offset + 13);
                // Only the low four bits count as the filter level.
                var filterLevel = unchecked((byte)(report[offset + 12] & 0x0F));
                Interlocked.Exchange(ref _rawAxisValues[pedal], calibratedRaw);
                Interlocked.Exchange(ref _curveInputs[pedal], curveInput);

                // A block is stored only if its dead zones add up to at most 95, each curve byte
                // is at most 100 and the filter is at most 8. If not, the last good packed value
                // for that pedal stays.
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
                    Interlocked.Exchange(ref _modernSettingsPacked[pedal], packed);
                }
            }

            lock (_settingsLock)
            {
                _firmwareVersion = report[ModernVersionOffset] + "." + report[ModernVersionOffset + 1] + "." +
                    report[ModernVersionOffset + 2] + "." + report[ModernVersionOffset + 3].ToString("D2");
            }
            Interlocked.Exchange(ref _modernGlobalStatus, report[ModernStatusOffset]);
            Interlocked.Exchange(ref _modernCapabilities, report[ModernCapabilitiesOffset]);
            var forceValid = (report[ModernStatusOffset] & ModernStatusBrakeForceValid) != 0;
            var currentForce = ReadUInt16(report, ModernBrakeForceOffset);
            // Full-output force is the little-endian word at offsets 61–62, just after the current
            // force at 59–60.
            var fullForce = ReadUInt16(report, 61);
            long packedBrakeForce = currentForce;
            packedBrakeForce |= (long)fullForce << 16;
            if (forceValid) packedBrakeForce |= 1L << 32;
            Interlocked.Exchange(ref _modernBrakeForcePacked, packedBrakeForce);
            // Mode becomes 1 only after the values above are stored, and it overrides an earlier
            // -1 if a matching report arrives later.
            Interlocked.Exchange(ref _protocolMode, 1);
            _modernProtocolReady.Set();

            var handler = TelemetrySampleReceived;
            if (handler != null)
            {
                // A subscriber's exception is swallowed, because letting it through would hit the
                // catch-all in ReadLoop and stop reading.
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
        /// Legacy live reports hold three axis words followed by three curve-input words. Each is
        /// rescaled from 0–32767 to 0–65535; for example, 32767 becomes 65535 and anything larger
        /// is clamped first.
        /// </summary>
        private void ProcessLiveReport(byte[] report)
        {
            var throttle = NormalizeAxis(ReadUInt16(report, 1));
            var brake = NormalizeAxis(ReadUInt16(report, 3));
            var clutch = NormalizeAxis(ReadUInt16(report, 5));
            var throttleCurve = NormalizeAxis(ReadUInt16(report, 7));
            var brakeCurve = NormalizeAxis(ReadUInt16(report, 9));
            var clutchCurve = NormalizeAxis(ReadUInt16(report, 11));

            Interlocked.Exchange(ref _axisValues[0], throttle);
            Interlocked.Exchange(ref _axisValues[1], brake);
            Interlocked.Exchange(ref _axisValues[2], clutch);
            Interlocked.Exchange(ref _curveInputs[0], throttleCurve);
            Interlocked.Exchange(ref _curveInputs[1], brakeCurve);
            Interlocked.Exchange(ref _curveInputs[2], clutchCurve);

            var handler = TelemetrySampleReceived;
            if (handler != null)
            {
                try
                {
                    // Legacy reports have no device timestamp, so a smoothed local clock takes its
                    // place.
                    handler(GetLegacyTelemetryTimestamp(), throttle, brake, clutch);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies the 64 bytes because the reader reuses its input buffer. The copy replaces the
        /// whole local settings report, so any staged edits not yet written are lost. The firmware
        /// number comes from the little-endian word at offsets 62–63.
        /// </summary>
        private void ProcessSettingsReport(byte[] report)
        {
            var copy = new byte[SettingsReportLength];
            Buffer.BlockCopy(report, 0, copy, 0, copy.Length);
            var version = ReadUInt16(copy, 62);
            lock (_settingsLock)
            {
                _settingsReport = copy;
                _firmwareNumber = version;
                _firmwareVersion = FormatVersion(version);
            }
            _settingsReady.Set();

            // The acknowledgement echoes the received settings with the to-device header. It is
            // sent only once per request, because Exchange clears the flag.
            if (Interlocked.Exchange(ref _awaitingSettings, 0) == 1)
            {
                var acknowledge = (byte[])copy.Clone();
                acknowledge[0] = ReportToDevice;
                acknowledge[1] = OpAcknowledgeSettings;
                WriteReport(acknowledge);
            }
        }

        /// <summary>
        /// The opcode is 161 + 2 × axis for start and one more for finish; axis 2 finish gives 166.
        /// Settings are read back only after finish, when calibration has changed the stored range.
        /// </summary>
        private bool SendCalibrationCommand(int axisIndex, bool start)
        {
            var opcode = (byte)(OpcodeCalibrateStart + axisIndex * 2 + (start ? 0 : 1));
            WriteReport(NewCommandReport(opcode));
            if (!start)
                QueueSettingsRefresh();
            return true;
        }

        /// <summary>
        /// Puts the axis in the top two bits and keeps the low six bits of the command. Axis 2 with
        /// command 3 gives 0x83.
        /// </summary>
        private bool SendModernAxisCommand(int axisIndex, byte command, byte value)
        {
            var opcode = (byte)((axisIndex << 6) | (command & 0x3F));
            return SendModernGlobalCommand(opcode, value);
        }

        /// <summary>
        /// The modern layout is a zero report id, then the command byte, then the value byte, with
        /// the rest zero; outputs shorter than 3 bytes cannot hold it.
        /// </summary>
        private bool SendModernGlobalCommand(byte command, byte value)
        {
            if (_connection.OutputReportLength < 3) return false;
            var report = new byte[_connection.OutputReportLength];
            report[0] = 0;
            report[1] = command;
            report[2] = value;
            WriteReport(report);
            return true;
        }

        private const byte OpcodeCalibrateStart = 161;

        /// <summary>
        /// Converts a percentage of the calibrated min–max range into a raw position. Example: min
        /// 1000, max 5000 and 10 percent give 400, so a start zone of 1400 is written at block
        /// offset 4, or an end zone of 4600 at offset 6. Percent is capped at 100, and the span is
        /// at least 1.
        /// </summary>
        private bool StageDeadZone(int axisIndex, byte percent, bool end)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                    return false;
                var offset = PedalBlockOffset(axisIndex);
                var min = ReadUInt16(_settingsReport, offset);
                var max = ReadUInt16(_settingsReport, offset + 2);
                var offsetValue = (int)Math.Round(Math.Max(1, max - min) * Math.Min((byte)100, percent) / 100.0);
                var value = unchecked((ushort)(end ? max - offsetValue : min + offsetValue));
                WriteUInt16(_settingsReport, offset + (end ? 6 : 4), value);
                return true;
            }
        }

        /// <summary>
        /// Scales a percentage to a byte out of 255: 50 percent rounds to 128, which CurveToPercent
        /// reads back as 50.
        /// </summary>
        private bool StageCurvePoint(int axisIndex, int pointIndex, byte percent)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                    return false;
                var offset = PedalBlockOffset(axisIndex) + 10 + pointIndex;
                _settingsReport[offset] = unchecked((byte)Math.Round(Math.Min((byte)100, percent) * 255.0 / 100.0));
                return true;
            }
        }

        private bool StageFilter(int axisIndex, byte value)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                    return false;
                _settingsReport[PedalBlockOffset(axisIndex) + 9] = Math.Min((byte)8, value);
                return true;
            }
        }

        /// <summary>
        /// Writes 20, 40, 60 and 80 percent of 255, the same defaults TryGetSettings returns when
        /// no settings exist.
        /// </summary>
        private bool StageLinearCurve(int axisIndex)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                    return false;
                var offset = PedalBlockOffset(axisIndex) + 10;
                _settingsReport[offset] = 51;
                _settingsReport[offset + 1] = 102;
                _settingsReport[offset + 2] = 153;
                _settingsReport[offset + 3] = 204;
                return true;
            }
        }

        /// <summary>
        /// Sends a clone so that the header bytes never end up in the local copy, and writes
        /// outside the settings lock so the reader thread is not blocked during the USB write. The
        /// read-back that follows replaces the copy with what the device stored.
        /// </summary>
        private bool WriteStagedSettings()
        {
            byte[] report;
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                    return false;
                report = (byte[])_settingsReport.Clone();
            }
            report[0] = ReportToDevice;
            report[1] = OpWriteSettings;
            WriteReport(report);
            QueueSettingsRefresh();
            return true;
        }

        private void RequestSettings()
        {
            if (!_running) return;
            // The flag is set before the write so that even a very fast reply is acknowledged.
            Interlocked.Exchange(ref _awaitingSettings, 1);
            WriteReport(NewCommandReport(OpRequestSettings));
        }

        /// <summary>
        /// Waits 30 ms on a pool thread before asking for settings again. An I/O or disposal error
        /// there marks the device disconnected instead of going unobserved.
        /// </summary>
        private void QueueSettingsRefresh()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(30);
                try
                {
                    RequestSettings();
                }
                catch (IOException)
                {
                    _running = false;
                }
                catch (ObjectDisposedException)
                {
                    _running = false;
                }
            });
        }

        private byte[] NewCommandReport(byte opcode)
        {
            var report = new byte[_connection.OutputReportLength];
            report[0] = ReportToDevice;
            report[1] = opcode;
            return report;
        }

        /// <summary>
        /// Serializes writes from the UI, pool and reader threads. It pads or truncates each report
        /// to the device's output length and throws IOException once the device has stopped
        /// running.
        /// </summary>
        private void WriteReport(byte[] source)
        {
            lock (_writeLock)
            {
                if (!_running)
                    throw new IOException("M2 device is disconnected.");
                var report = source.Length == _connection.OutputReportLength ? source : new byte[_connection.OutputReportLength];
                if (!ReferenceEquals(report, source))
                    Buffer.BlockCopy(source, 0, report, 0, Math.Min(source.Length, report.Length));
                _connection.WriteStream.Write(report, 0, report.Length);
                _connection.WriteStream.Flush();
            }
        }

        /// <summary>
        /// Legacy settings blocks are 14 bytes each, starting at byte 4: axis 0 at 4, axis 1 at 18,
        /// axis 2 at 32. Each holds min, max, start and end words, the filter at +9 and curve bytes
        /// at +10 to +13.
        /// </summary>
        private static int PedalBlockOffset(int axisIndex)
        {
            return 4 + axisIndex * 14;
        }

        private static void ValidateAxis(int axisIndex)
        {
            if (axisIndex < 0 || axisIndex >= AxisCount)
                throw new ArgumentOutOfRangeException("axisIndex");
        }

        private static ushort NormalizeAxis(ushort value)
        {
            return unchecked((ushort)Math.Round(Math.Min((ushort)32767, value) * 65535.0 / 32767.0));
        }

        /// <summary>
        /// Each report is expected 8 ms after the last one, and only an eighth of any deviation is
        /// applied. At 10,000,000 ticks per second the interval is 80,000 ticks, so previous
        /// 1,000,000 and now 1,100,000 give 1,082,500. It resyncs to the real clock on the first
        /// call, after time goes backwards, or after a gap of more than four intervals. The result
        /// always increases.
        /// </summary>
        private long GetLegacyTelemetryTimestamp()
        {
            var now = Stopwatch.GetTimestamp();
            var intervalTicks = Math.Max(1L, (long)Math.Round(Stopwatch.Frequency * LegacyTelemetryIntervalSeconds));
            var previous = _legacyTelemetryTicks;
            if (previous == 0 || now < previous || now - previous > intervalTicks * 4L)
            {
                _legacyTelemetryTicks = now;
                return now;
            }

            var expected = previous + intervalTicks;
            var jitter = (now - expected) / 8L;
            var timestamp = expected + jitter;
            if (timestamp <= previous) timestamp = previous + 1;
            _legacyTelemetryTicks = timestamp;
            return timestamp;
        }

        /// <summary>
        /// Rounds to tenths of a kilogram and clamps to the ushort range: 7.26 kg becomes 73.
        /// </summary>
        private static ushort ToDeciKg(double kilograms)
        {
            var deciKg = Math.Round(Math.Max(0.0, kilograms) * 10.0);
            return unchecked((ushort)Math.Min(65535.0, deciKg));
        }

        /// <summary>
        /// Measures from the maximum when fromEnd is set. With min 1000 and max 5000, the value
        /// 4600 from the end gives 10, and 1400 from the start also gives 10. An empty range gives
        /// 0.
        /// </summary>
        private static byte ToPercent(ushort value, ushort minimum, ushort maximum, bool fromEnd)
        {
            if (maximum <= minimum)
                return 0;
            var clamped = Math.Max(minimum, Math.Min(maximum, value));
            var percent = fromEnd
                ? (maximum - clamped) * 100.0 / (maximum - minimum)
                : (clamped - minimum) * 100.0 / (maximum - minimum);
            return unchecked((byte)Math.Max(0.0, Math.Min(100.0, Math.Round(percent))));
        }

        private static byte CurveToPercent(byte value)
        {
            return unchecked((byte)Math.Max(0.0, Math.Min(100.0, Math.Round(value * 100.0 / 255.0))));
        }

        /// <summary>
        /// Little-endian: the low byte comes first.
        /// </summary>
        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return unchecked((ushort)(data[offset] | (data[offset + 1] << 8)));
        }

        private static void WriteUInt16(byte[] data, int offset, ushort value)
        {
            data[offset] = unchecked((byte)(value & 0xFF));
            data[offset + 1] = unchecked((byte)(value >> 8));
        }

        /// <summary>
        /// Accepts only legacy firmware numbers from the minimum up to 29999.
        /// </summary>
        private static bool IsSupportedVersion(int version)
        {
            return version >= MinimumSupportedVersion && version < 30000;
        }

        private static string FormatVersion(int version)
        {
            var normalized = Math.Max(0, version).ToString("D5");
            return normalized[0] + "." + normalized[1] + "." + normalized[2] + "." + normalized.Substring(3, 2);
        }
    }
}
