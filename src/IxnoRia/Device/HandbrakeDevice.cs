/*
 * Drives the handbrake over HID. A background reader thread sorts each input report into one of
 * three kinds: a newer-protocol report, a legacy live-axis report or a legacy settings response.
 * It publishes the parsed values into interlocked fields, or, for legacy settings, into a byte
 * copy guarded by the settings lock. Callers read those values through the Get and TryGet methods.
 * Changes go through SendAxisCommand: in legacy mode it edits the local settings copy and writes
 * the whole copy back, while newer firmware gets one small command report per change. Every write
 * passes through one write lock and throws once the reader has stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IxnoRia.Models;

namespace IxnoRia.Device
{
    /// <summary>
    /// Instances come only from TryOpen; the private constructor starts the reader thread at once,
    /// so Dispose is needed to stop it and release the connection.
    /// </summary>
    internal sealed class HandbrakeDevice : IJalvotorPedalsDevice, IDisposable
    {
        private const int VendorId = 0x0483;
        private const int ProductId = 0x574D;
        private const int SettingsReportLength = 64;
        private const int LiveReportLength = 7;
        private const int MinimumSupportedVersion = 15004;
        private const double FullScale = 32767.0;
        /// <summary>
        /// Legacy brake force is this many kilograms, scaled by the percent byte at BrakeKgOffset
        /// and by how far the end dead zone sits in the calibrated range.
        /// </summary>
        private const double BrakeFullScaleKg = 96.0;
        /// <summary>
        /// Nominal spacing of legacy live reports (8 ms), used by GetTelemetryTimestamp to smooth
        /// their timestamps.
        /// </summary>
        private const double LegacyTelemetryIntervalSeconds = 0.001 * 8;

        internal const int HandbrakeAxis = 1;

        private const int BlockOffset = 4;
        /// <summary>
        /// Offsets into the 64-byte legacy settings report; 16-bit values are little-endian, and
        /// bytes 0 and 1 hold report id and opcode, which writes overwrite.
        /// </summary>
        private const int ScaleMinimumOffset = 4;
        private const int ScaleMaximumOffset = 6;
        private const int DeadZoneStartOffset = 8;
        private const int DeadZoneEndOffset = 10;
        private const int FilterOffset = 12;
        /// <summary>
        /// Holds a percent of BrakeFullScaleKg; TryGetBrakeForce treats values of 10 or less as
        /// tens, so 8 means 80%.
        /// </summary>
        private const int BrakeKgOffset = 2;
        private const int StatusOffset = 3;
        private const int LedBrightnessOffset = 18;
        private const int LedRedOffset = 19;
        private const int LedGreenOffset = 20;
        private const int LedBlueOffset = 21;
        private const int VersionOffset = 62;
        private const byte StatusLedEnabled = 0x10;
        private const byte StatusLedColorWave = 0x20;
        /// <summary>
        /// round(51/255*100) = round(20.0) = 20, the percent shown for the raw floor
        /// MinimumBrightness.
        /// </summary>
        internal static readonly int MinimumBrightnessPercent = (int)Math.Round(((double)MinimumBrightness / MaximumBrightness) * 100.0);
        internal const int MinimumBrightness = 51;
        internal const int MaximumBrightness = 255;
        internal const int ModernMinimumBrightnessPercent = 5;

        /// <summary>
        /// First byte of every legacy report; reports sent to the device carry one of the opcodes
        /// below in byte 1.
        /// </summary>
        private const byte ReportLive = 0x01;
        private const byte ReportToDevice = 0x02;
        private const byte ReportFromDevice = 0x03;
        private const byte OpWriteSettings = 0x0B;
        private const byte OpResetSettings = 0x0C;
        private const byte OpCalibrationStart = 0xA3;
        private const byte OpCalibrationStop = 0xA4;
        private const byte OpRequestSettings = 0xD1;
        private const byte OpSettingsResponse = 0xD2;
        private const byte OpAcknowledgeSettings = 0xD3;

        /// <summary>
        /// Command codes accepted by SendAxisCommand; legacy firmware maps them to staging steps,
        /// newer firmware to single command reports.
        /// </summary>
        private const byte UiStartCalibration = 1;
        private const byte UiFinishCalibration = 2;
        private const byte UiSetStartDeadZone = 3;
        private const byte UiSetEndDeadZone = 4;
        private const byte UiSave = 6;
        private const byte UiSetFilter = 7;
        private const byte UiSetLedEnabled = 32;
        private const byte UiSetLedBrightness = 33;
        private const byte UiSetLedRed = 34;
        private const byte UiSetLedGreen = 35;
        private const byte UiSetLedBlue = 36;
        /// <summary>
        /// Handled only on newer firmware; in legacy mode SendAxisCommand returns false for it.
        /// </summary>
        internal const byte UiCommitLed = 37;
        private const int MaximumFilterStage = 8;

        /// <summary>
        /// A newer-protocol report is longer than 64 bytes with this marker at byte 7; byte 8 must
        /// match the version and byte 63 the model id.
        /// </summary>
        private const byte ModernProtocolMarker = 0xc7;
        private const byte ModernProtocolVersion = 7;
        private const byte ModernModelId = 3;
        private const int ModernMarkerOffset = 7;
        private const int ModernVersionOffset = 9;
        private const int ModernStatusOffset = 13;
        /// <summary>
        /// The block for axis n starts at 14 + 15*n, so the handbrake (axis 1) starts at 29: raw
        /// value at 29, dead zones at 35 and 36, filter at 41 and curve input at 42.
        /// </summary>
        private const int ModernAxisBlockOffset = 14;
        private const int ModernAxisBlockSize = 15;
        private const int ModernLedOffset = 44;
        private const int ModernLedFlagsOffset = 48;
        private const byte ModernLedFlagEnabled = 0x01;
        private const byte ModernStatusBrakeForceValid = 0x20;
        private const int ModernBrakeForceOffset = 59;
        private const int ModernModelOffset = 63;
        private const int ModernCapabilitiesOffset = 64;
        private const byte ModernCommandResetAll = 0x24;
        private const byte ModernCommandEnterUsbBsl = 0x25;
        private const byte ModernCommandLedRed = 0x26;
        private const byte ModernCommandLedGreen = 0x27;
        private const byte ModernCommandLedBlue = 0x28;
        private const byte ModernCommandLedBrightness = 0x29;
        private const byte ModernCommandLedEnabled = 0x2a;
        private const byte ModernCommandLedCommit = 0x2b;
        /// <summary>
        /// When this capability bit is clear, the LED commit command is not sent and is reported as
        /// successful.
        /// </summary>
        private const byte ModernCapabilityLedCommit = 0x20;
        private const int ModernMaximumFilterStage = 3;

        private readonly HidDeviceConnection _connection;
        private readonly Thread _readerThread;
        private readonly object _writeLock = new object();
        private readonly object _settingsLock = new object();
        /// <summary>
        /// Set by the first legacy settings response; TryOpen waits on it.
        /// </summary>
        private readonly ManualResetEvent _settingsReady = new ManualResetEvent(false);
        /// <summary>
        /// Set by any newer-protocol report, valid or not; _protocolMode then tells which.
        /// </summary>
        private readonly ManualResetEvent _modernProtocolReady = new ManualResetEvent(false);
        private int _axisValue;
        /// <summary>
        /// The legacy settings copy, read and edited only under _settingsLock. Each settings
        /// response replaces it whole, so staged edits not yet written are lost when a refresh
        /// arrives.
        /// </summary>
        private byte[] _settingsReport;
        private string _firmwareVersion;
        private int _firmwareNumber;
        /// <summary>
        /// Packed newer-protocol values; -1 means nothing received yet. A long lets Interlocked
        /// read them in one step even on 32-bit processes.
        /// </summary>
        private long _modernSettingsPacked = -1;
        private long _modernBrakeForcePacked = -1;
        private long _modernLedPacked = -1;
        /// <summary>
        /// 1 after RequestSettings; the next settings response clears it and sends one
        /// acknowledgement.
        /// </summary>
        private int _awaitingSettings;
        /// <summary>
        /// Last smoothed legacy timestamp; only the reader thread touches it, so it is not
        /// interlocked.
        /// </summary>
        private long _telemetryTicks;
        /// <summary>
        /// Cleared by Dispose or by the reader on failure; it also serves as IsConnected, and
        /// WriteReport throws once it is false.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// 0 unknown, 1 newer protocol accepted, -1 newer report with a wrong version or model.
        /// </summary>
        private int _protocolMode;
        private int _modernRawAxis;
        private int _modernCurveInput;
        private int _modernGlobalStatus;
        private int _modernCapabilities;

        /// <summary>
        /// The reader starts before TryOpen sends anything, so no response can be missed; as a
        /// background thread it does not keep the process alive.
        /// </summary>
        private HandbrakeDevice(HidDeviceConnection connection)
        {
            _connection = connection;
            _running = true;
            _readerThread = new Thread(ReadLoop)
            {
                IsBackground = true,
                Name = "Handbrake HID reader"
            };
            _readerThread.Start();
        }

        public string DeviceKey { get { return "HANDBRAKE"; } }
        public DeviceCapabilities Capabilities
        {
            get { return UsesModernProtocol ? DeviceCapabilities.HandbrakeModern : DeviceCapabilities.Handbrake; }
        }
        public bool IsConnected { get { return _running; } }
        internal bool UsesModernProtocol
        {
            // CompareExchange with equal values is an atomic read; modes 0 and -1 both count as
            // legacy here.
            get { return Interlocked.CompareExchange(ref _protocolMode, 0, 0) == 1; }
        }

        /// <summary>
        /// Raised on the reader thread with a Stopwatch-tick timestamp and the axis value as the
        /// middle ushort; exceptions from handlers are swallowed.
        /// </summary>
        public event Action<long, ushort, ushort, ushort> TelemetrySampleReceived;

        public static HandbrakeDevice TryOpen(out string status)
        {
            var connection = HidDeviceConnection.TryOpenFirst(
                VendorId,
                ProductId,
                LiveReportLength,
                3,
                out status);

            if (connection == null)
                return null;

            var device = new HandbrakeDevice(connection);
            try
            {
                // Newer firmware reports without being asked, so a report within 250 ms decides
                // the protocol; a rejected version or model also sets the event, with mode -1, and
                // leads to disposal.
                if (device._modernProtocolReady.WaitOne(250))
                {
                    if (device.UsesModernProtocol)
                    {
                        status = "Connected";
                        return device;
                    }

                    status = "Неподдерживаемый современный протокол ручника.";
                    device.Dispose();
                    return null;
                }

                // No newer report arrived, so the device is treated as legacy: request settings
                // and wait up to 500 ms for the response carrying the firmware number.
                device.RequestSettings();
                if (!device._settingsReady.WaitOne(500))
                {
                    status = "Handbrake did not return its settings.";
                    device.Dispose();
                    return null;
                }

                if (device._firmwareNumber < MinimumSupportedVersion)
                {
                    status = "Unsupported handbrake firmware " + device._firmwareVersion;
                    device.Dispose();
                    return null;
                }

                status = "Connected";
                return device;
            }
            catch (Exception ex)
            {
                device.Dispose();
                status = "Cannot open handbrake: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns the full-scale 0–65535 value stored by the reader; every other axis index reads
        /// 0.
        /// </summary>
        public ushort GetAxisValue(int axisIndex)
        {
            if (axisIndex != HandbrakeAxis) return 0;
            return (ushort)Interlocked.CompareExchange(ref _axisValue, 0, 0);
        }

        /// <summary>
        /// Newer firmware reports the curve input separately; legacy returns the same normalized
        /// axis value.
        /// </summary>
        public ushort GetCurveInput(int axisIndex)
        {
            if (axisIndex != HandbrakeAxis)
                return 0;
            if (UsesModernProtocol)
                return (ushort)Interlocked.CompareExchange(ref _modernCurveInput, 0, 0);
            return GetAxisValue(axisIndex);
        }

        public bool TryGetRawAxisValue(int axisIndex, out ushort value)
        {
            value = 0;
            if (axisIndex != HandbrakeAxis || !UsesModernProtocol)
                return false;
            value = (ushort)Interlocked.CompareExchange(ref _modernRawAxis, 0, 0);
            return true;
        }

        /// <summary>
        /// Newer protocol: the value is valid only when bit 32, copied from the status byte, is
        /// set. Legacy worked example: percent 80, min 1000, max 31000, dead zone end 28000 gives
        /// fraction 27000/30000 = 0.9. Full output is 96*0.8*0.9 = 69.12 kg, reported as 691. An
        /// input of 32768 gives about 34.56 kg, reported as 346.
        /// </summary>
        public bool TryGetBrakeForce(out ushort currentDeciKg, out ushort fullOutputDeciKg)
        {
            if (UsesModernProtocol)
            {
                long packed = Interlocked.Read(ref _modernBrakeForcePacked);
                if (packed < 0 || (packed & (1L << 32)) == 0)
                {
                    currentDeciKg = 0;
                    fullOutputDeciKg = 0;
                    return false;
                }
                currentDeciKg = (ushort)(packed & 0xffff);
                fullOutputDeciKg = (ushort)((packed >> 16) & 0xffff);
                return true;
            }
            double fullOutputKg;
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                {
                    currentDeciKg = 0;
                    fullOutputDeciKg = 0;
                    return false;
                }
                int maximumPercent = _settingsReport[BrakeKgOffset];
                if (maximumPercent <= 10)
                    maximumPercent *= 10;
                if (maximumPercent <= 0)
                {
                    currentDeciKg = 0;
                    fullOutputDeciKg = 0;
                    return false;
                }
                ushort minimum = ReadUInt16(_settingsReport, ScaleMinimumOffset);
                ushort maximum = ReadUInt16(_settingsReport, ScaleMaximumOffset);
                ushort deadZoneEnd = ReadUInt16(_settingsReport, DeadZoneEndOffset);
                if (maximum <= minimum)
                {
                    currentDeciKg = 0;
                    fullOutputDeciKg = 0;
                    return false;
                }

                double deadZoneEndFraction = (deadZoneEnd - minimum) / (double)(maximum - minimum);
                // Clamped to 0..1 because the dead zone end may lie outside the scale bounds.
                deadZoneEndFraction = Math.Max(0, Math.Min(1, deadZoneEndFraction));
                fullOutputKg = BrakeFullScaleKg * maximumPercent / 100.0 * deadZoneEndFraction;
            }

            // Read after leaving the lock; the axis value is stored through Interlocked, not under
            // _settingsLock.
            ushort inputValue = GetAxisValue(HandbrakeAxis);
            double currentKg = fullOutputKg * inputValue / 65535.0;
            currentDeciKg = ToDeciKg(currentKg);
            fullOutputDeciKg = ToDeciKg(fullOutputKg);
            return true;
        }

        public bool TryGetSettings(
            int axisIndex,
            out byte startDeadZone,
            out byte endDeadZone,
            out byte curve1,
            out byte curve2,
            out byte curve3,
            out byte curve4,
            out byte filterLevel)
        {
            // Curve points are always returned as 20/40/60/80; neither protocol's report is read
            // for them.
            curve1 = 20;
            curve2 = 40;
            curve3 = 60;
            curve4 = 80;
            if (UsesModernProtocol)
            {
                long packed = Interlocked.Read(ref _modernSettingsPacked);
                if (axisIndex != HandbrakeAxis || packed < 0) {
                    startDeadZone = 0;
                    endDeadZone = 0;
                    filterLevel = 0;
                    return false;
                }
                // Newer firmware sends the dead zones directly as percents, so no conversion is
                // needed.
                startDeadZone = (byte)(packed & 0xff);
                endDeadZone = (byte)((packed >> 8) & 0xff);
                filterLevel = (byte)((packed >> 16) & 0xff);
                return true;
            }
            lock (_settingsLock)
            {
                if (axisIndex != HandbrakeAxis || _settingsReport == null)
                {
                    startDeadZone = 0;
                    endDeadZone = 0;
                    filterLevel = 0;
                    return false;
                }

                ushort minimum = ReadUInt16(_settingsReport, ScaleMinimumOffset);
                ushort maximum = ReadUInt16(_settingsReport, ScaleMaximumOffset);
                ushort deadZoneStart = ReadUInt16(_settingsReport, DeadZoneStartOffset);
                ushort deadZoneEnd = ReadUInt16(_settingsReport, DeadZoneEndOffset);
                // Legacy end dead zone is measured back from the maximum. With min 1000 and max
                // 31000, a start of 1600 gives 2% and an end of 28000 gives 10%.
                startDeadZone = ToPercent(deadZoneStart, minimum, maximum, false);
                endDeadZone = ToPercent(deadZoneEnd, minimum, maximum, true);
                filterLevel = Math.Min((byte)MaximumFilterStage, _settingsReport[FilterOffset]);
                return true;
            }
        }

        public bool TryGetFirmwareVersion(out string version)
        {
            // Both reader paths assign the version string under this lock.
            lock (_settingsLock)
            {
                version = _firmwareVersion;
                return !String.IsNullOrEmpty(version);
            }
        }

        public bool TryGetAbsStatus(out bool powerConnected, out bool shakerConnected)
        {
            powerConnected = false;
            shakerConnected = false;
            return false;
        }

        /// <summary>
        /// Legacy semantics: dead zone and LED commands only edit the local copy and send nothing
        /// until UiSave writes it. The filter command stages and writes at once, and calibration
        /// commands send opcodes directly. Unknown commands return false.
        /// </summary>
        public bool SendAxisCommand(int axisIndex, byte command, byte value)
        {
            if (axisIndex != HandbrakeAxis || !_running) return false;
            // Each newer-protocol command is sent immediately; there is no local staging.
            if (UsesModernProtocol)
                return SendModernCommand(command, value);
            if (command == UiStartCalibration) return SendCalibrationCommand(true);
            if (command == UiFinishCalibration) return SendCalibrationCommand(false);
            if (command == UiSetStartDeadZone) return StageDeadZone(value, false);
            if (command == UiSetEndDeadZone) return StageDeadZone(value, true);
            if (command == UiSave) return WriteStagedSettings();
            if (command == UiSetFilter)
            {
                if (!StageFilter(value))
                    return false;
                return WriteStagedSettings();
            }
            if (command == UiSetLedEnabled)
                return StageLedEnabled(value != 0);
            if (command == UiSetLedBrightness)
                return StageLedBrightness(value);
            if (command == UiSetLedRed)
                return StageLedChannel(LedRedOffset, value);
            if (command == UiSetLedGreen)
                return StageLedChannel(LedGreenOffset, value);
            return command == UiSetLedBlue && StageLedChannel(LedBlueOffset, value);
        }

        internal bool TryGetLedSettings(out bool enabled, out byte brightnessPercent, out byte red, out byte green, out byte blue)
        {
            if (UsesModernProtocol)
            {
                long packed = Interlocked.Read(ref _modernLedPacked);
                if (packed < 0)
                {
                    enabled = false;
                    brightnessPercent = 0;
                    red = green = blue = 0;
                    return false;
                }
                red = (byte)(packed & 0xff);
                green = (byte)((packed >> 8) & 0xff);
                blue = (byte)((packed >> 16) & 0xff);
                byte rawBrightness = (byte)((packed >> 24) & 0xff);
                // Raw 128 gives round(50.2) = 50%; the result is floored at 5%.
                brightnessPercent = (byte)Math.Max(ModernMinimumBrightnessPercent,
                    Math.Min(100, Math.Round(rawBrightness * 100.0 / MaximumBrightness)));
                enabled = ((packed >> 32) & ModernLedFlagEnabled) != 0;
                return true;
            }
            lock (_settingsLock)
            {
                if (_settingsReport == null)
                {
                    enabled = false;
                    brightnessPercent = 0;
                    red = green = blue = 0;
                    return false;
                }
                enabled = (_settingsReport[StatusOffset] & StatusLedEnabled) != 0;
                double raw = _settingsReport[LedBrightnessOffset] * 100.0 / MaximumBrightness;
                // Legacy percent is floored at 20; raw 26 gives 10%, which becomes 20.
                brightnessPercent = (byte)Math.Max(
                    MinimumBrightnessPercent,
                    Math.Min(100, Math.Round(raw)));
                red = _settingsReport[LedRedOffset];
                green = _settingsReport[LedGreenOffset];
                blue = _settingsReport[LedBlueOffset];
                return true;
            }
        }

        private bool StageLedEnabled(bool enabled)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null) return false;
                // Only the LED-enabled bit is replaced; other status bits keep their values.
                byte flags = (byte)(_settingsReport[StatusOffset] & ~StatusLedEnabled);
                if (enabled)
                    flags |= StatusLedEnabled;
                _settingsReport[StatusOffset] = flags;
                return true;
            }
        }

        private bool StageLedBrightness(byte percent)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null) return false;
                // Percent is capped at 100 and scaled to 0–255. 50% gives 127.5, which rounds to
                // even 128. 10% gives 26, which the clamp raises to 51.
                int raw = (int)Math.Round(Math.Min(100, (int)percent) * MaximumBrightness / 100.0);
                _settingsReport[LedBrightnessOffset] = (byte)Math.Max(MinimumBrightness, Math.Min(MaximumBrightness, raw));
                return true;
            }
        }

        private bool StageLedChannel(int offset, byte value)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null) return false;
                _settingsReport[offset] = value;
                return true;
            }
        }

        private bool SendModernCommand(byte command, byte value)
        {
            switch (command)
            {
                case UiSetLedEnabled:
                    return SendModernGlobalCommand(ModernCommandLedEnabled, value != 0 ? (byte)1 : (byte)0);
                case UiSetLedBrightness:
                    // Percent is clamped to 5..100 and then scaled: 50 gives 128 and 5 gives
                    // 12.75, rounded to 13.
                    return SendModernGlobalCommand(
                        ModernCommandLedBrightness,
                        (byte)Math.Min(MaximumBrightness, Math.Round(Math.Max(ModernMinimumBrightnessPercent, Math.Min(100, (int)value)) * MaximumBrightness / 100.0)));
                case UiCommitLed:
                    if ((Interlocked.CompareExchange(ref _modernCapabilities, 0, 0) & ModernCapabilityLedCommit) == 0)
                        return true;
                    return SendModernGlobalCommand(ModernCommandLedCommit, 0);
                case UiSetLedRed:
                    return SendModernGlobalCommand(ModernCommandLedRed, value);
                case UiSetLedGreen:
                    return SendModernGlobalCommand(ModernCommandLedGreen, value);
                case UiSetLedBlue:
                    return SendModernGlobalCommand(ModernCommandLedBlue, value);
                default:
                    // Any other command maps to 0x40 plus its low six bits, e.g.
                    // UiStartCalibration 1 becomes 0x41 and UiSetFilter 7 becomes 0x47.
                    return SendModernGlobalCommand((byte)(0x40 | (command & 0x3f)), value);
            }
        }

        private bool SendModernGlobalCommand(byte command, byte value)
        {
            if (_connection.OutputReportLength < 3)
                return false;
            // Layout is report id 0, then command and value; the rest stays zero. WriteReport
            // throws IOException if the reader has stopped.
            byte[] report = new byte[_connection.OutputReportLength];
            report[0] = 0x00;
            report[1] = command;
            report[2] = value;
            WriteReport(report);
            return true;
        }

        public bool SendAbsCommand(byte command, byte value) { return false; }

        public bool RequestFirmwareBootloader()
        {
            if (!_running) return false;
            // On legacy firmware nothing is sent and true is returned.
            if (!UsesModernProtocol) return true;
            return SendModernGlobalCommand(ModernCommandEnterUsbBsl, 0x00);
        }

        public bool ResetAllPedals()
        {
            if (!_running) return false;
            if (UsesModernProtocol)
                return SendModernGlobalCommand(ModernCommandResetAll, 0x00);
            WriteReport(NewCommandReport(OpResetSettings));
            // The refresh re-reads settings so the local copy matches the device after the reset.
            QueueSettingsRefresh();
            return true;
        }

        public void Dispose()
        {
            // Clearing _running first makes WriteReport refuse new writes and lets the loop end.
            // Disposing the connection makes the blocked Read throw. The join is skipped on the
            // reader thread itself, where joining would never return.
            _running = false;
            try { _connection.Dispose(); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            if (!ReferenceEquals(Thread.CurrentThread, _readerThread))
                _readerThread.Join(500);
            _settingsReady.Dispose();
            _modernProtocolReady.Dispose();
        }

        private void ReadLoop()
        {
            // Sized to the device's input report length; the buffer is cleared each pass, so short
            // reads leave zeros rather than stale bytes.
            byte[] buffer = new byte[_connection.InputReportLength];
            try
            {
                while (_running)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                    int count = _connection.ReadStream.Read(buffer, 0, buffer.Length);
                    // A zero-length read is treated as a disconnect and ends the loop through the
                    // IOException handler.
                    if (count == 0)
                        throw new IOException("Handbrake is disconnected.");
                    // Newer reports are checked first, by length and marker. Legacy live reports
                    // need id 1 and at least 3 bytes, and settings responses need id 3 and the D2
                    // opcode. Anything else is ignored.
                    if (count > SettingsReportLength && buffer[ModernMarkerOffset] == ModernProtocolMarker)
                    {
                        ProcessModernReport(buffer);
                    }
                    else if (count >= 3 && buffer[0] == ReportLive)
                    {
                        ProcessLiveReport(buffer);
                    }
                    else if (count >= SettingsReportLength &&
                             buffer[0] == ReportFromDevice && buffer[1] == OpSettingsResponse)
                    {
                        ProcessSettingsReport(buffer);
                    }
                }
            }
            catch (IOException) { _running = false; }
            catch (ObjectDisposedException) { _running = false; }
            catch (OperationCanceledException) { _running = false; }
            catch (Exception) { _running = false; }
        }

        private void ProcessLiveReport(byte[] report)
        {
            // Raw 16-bit value from bytes 1–2, normalized to full scale; for example, 16384
            // becomes 32769.
            ushort raw = ReadUInt16(report, 1);
            ushort axisValue = NormalizeAxis(raw);
            Interlocked.Exchange(ref _axisValue, axisValue);
            var handler = TelemetrySampleReceived;
            if (handler != null)
            {
                try { handler(GetTelemetryTimestamp(), 0, axisValue, 0); }
                catch { }
            }
        }

        private void ProcessModernReport(byte[] report)
        {
            // A wrong version or model sets mode -1 and signals, so TryOpen fails without waiting
            // for the legacy timeout.
            if (report[ModernMarkerOffset + 1] != ModernProtocolVersion ||
                report[ModernModelOffset] != ModernModelId)
            {
                Interlocked.Exchange(ref _protocolMode, -1);
                _modernProtocolReady.Set();
                return;
            }
            // Bytes 3–4 already hold a full-scale value, so no normalization is applied.
            ushort axisValue = ReadUInt16(report, 3);
            Interlocked.Exchange(ref _axisValue, axisValue);
            int axisOffset = ModernAxisBlockOffset + ModernAxisBlockSize * HandbrakeAxis;
            Interlocked.Exchange(ref _modernRawAxis, ReadUInt16(report, axisOffset));
            Interlocked.Exchange(ref _modernCurveInput,
                ReadUInt16(report, axisOffset + 13));
            // The mask keeps the low four bits of the filter byte.
            byte filter = (byte)(report[axisOffset + 12] & 0x0F);
            // Settings are accepted only when start plus end is at most 95 and the filter is at
            // most 3; otherwise the previous packed value stays.
            if (report[axisOffset + 6] + report[axisOffset + 7] <= 95 && filter <= ModernMaximumFilterStage)
            {
                long settings = report[axisOffset + 6] |
                               ((long)report[axisOffset + 7] << 8) |
                               ((long)filter << 16);
                Interlocked.Exchange(ref _modernSettingsPacked, settings);
            }
            long led = report[ModernLedOffset] |
                       ((long)report[45] << 8) |
                       ((long)report[46] << 16) |
                       ((long)report[47] << 24) |
                       ((long)report[ModernLedFlagsOffset] << 32);
            Interlocked.Exchange(ref _modernLedPacked, led);
            lock (_settingsLock)
            {
                _firmwareVersion = report[ModernVersionOffset] + "." +
                                   report[ModernVersionOffset + 1] + "." +
                                   report[ModernVersionOffset + 2] + "." +
                                   report[ModernVersionOffset + 3].ToString("D2");
            }
            Interlocked.Exchange(ref _modernGlobalStatus, report[ModernStatusOffset]);
            Interlocked.Exchange(ref _modernCapabilities, report[ModernCapabilitiesOffset]);
            long brakeForce = ReadUInt16(report, ModernBrakeForceOffset) |
                              ((long)ReadUInt16(report, ModernBrakeForceOffset + 2) << 16);
            if ((report[ModernStatusOffset] & ModernStatusBrakeForceValid) != 0)
                brakeForce |= (1L << 32);
            Interlocked.Exchange(ref _modernBrakeForcePacked, brakeForce);
            // Mode is set only after the values above are stored, so callers that see the newer
            // protocol find them filled.
            Interlocked.Exchange(ref _protocolMode, 1);
            _modernProtocolReady.Set();

            var handler = TelemetrySampleReceived;
            if (handler != null)
            {
                // Newer reports use the raw Stopwatch tick, with no smoothing.
                try { handler(Stopwatch.GetTimestamp(), 0, axisValue, 0); }
                catch { }
            }
        }

        private void ProcessSettingsReport(byte[] report)
        {
            // Copies the first 64 bytes so the reader's next Read into the shared buffer cannot
            // change the stored settings.
            byte[] copy = new byte[SettingsReportLength];
            Buffer.BlockCopy(report, 0, copy, 0, copy.Length);
            // Bytes 62–63 little-endian; FormatVersion returns null for 0, which makes
            // TryGetFirmwareVersion return false.
            int firmwareNumber = ReadUInt16(copy, VersionOffset);

            lock (_settingsLock)
            {
                _settingsReport = copy;
                _firmwareNumber = firmwareNumber;
                _firmwareVersion = FormatVersion(firmwareNumber);
            }
            _settingsReady.Set();

            // Exchange clears the flag, so each request yields at most one acknowledgement;
            // unsolicited responses are not acknowledged. A failed write here throws on the reader
            // thread and ends the loop.
            if (Interlocked.Exchange(ref _awaitingSettings, 0) == 1)
            {
                byte[] ack = (byte[])copy.Clone();
                ack[0] = ReportToDevice;
                ack[1] = OpAcknowledgeSettings;
                WriteReport(ack);
            }
        }

        private bool SendCalibrationCommand(bool start)
        {
            WriteReport(NewCommandReport(start ? OpCalibrationStart : OpCalibrationStop));
            // Only the stop command triggers a refresh, so the settings copy is re-read after
            // calibration ends.
            if (!start) QueueSettingsRefresh();
            return true;
        }

        private bool StageDeadZone(byte percent, bool end)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null) return false;
                int minimum = ReadUInt16(_settingsReport, ScaleMinimumOffset);
                int maximum = ReadUInt16(_settingsReport, ScaleMaximumOffset);
                // Max(1, ...) keeps the span positive. With min 1000, max 31000 and 10%, the
                // offset is 3000, giving a start of 4000 or an end of 28000.
                int offset = (int)Math.Round(Math.Max(1, maximum - minimum) * Math.Min(100, (int)percent) / 100.0);
                ushort value = (ushort)(end ? maximum - offset : minimum + offset);
                WriteUInt16(_settingsReport, end ? DeadZoneEndOffset : DeadZoneStartOffset, value);
                return true;
            }
        }

        private bool StageFilter(byte value)
        {
            lock (_settingsLock)
            {
                if (_settingsReport == null) return false;
                // Only staged; SendAxisCommand writes the copy right after.
                _settingsReport[FilterOffset] = (byte)Math.Min(MaximumFilterStage, (int)value);
                return true;
            }
        }

        private bool WriteStagedSettings()
        {
            byte[] report;
            lock (_settingsLock)
            {
                if (_settingsReport == null) return false;
                // The copy is cloned under the lock and written outside it, so the reader can
                // store new settings during the USB write.
                report = (byte[])_settingsReport.Clone();
            }
            report[0] = ReportToDevice;
            report[1] = OpWriteSettings;
            WriteReport(report);
            // The refresh replaces the local copy with the values the device reports after the
            // write.
            QueueSettingsRefresh();
            return true;
        }

        private void RequestSettings()
        {
            if (!_running) return;
            // The flag is set before the write so even an immediate response sees the pending
            // request.
            Interlocked.Exchange(ref _awaitingSettings, 1);
            WriteReport(NewCommandReport(OpRequestSettings));
        }

        private void QueueSettingsRefresh()
        {
            // Waits 30 ms on a pool thread before requesting. Disconnect errors are caught, since
            // an unhandled exception on a pool thread would terminate the process.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(30);
                try { RequestSettings(); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
        }

        private byte[] NewCommandReport(byte opcode)
        {
            // Zero-filled at the full output length, with only id and opcode set.
            byte[] buffer = new byte[_connection.OutputReportLength];
            buffer[0] = ReportToDevice;
            buffer[1] = opcode;
            return buffer;
        }

        private void WriteReport(byte[] source)
        {
            // Serializes writes from UI, pool and reader threads. Shorter sources are zero-padded
            // and longer ones truncated to the output report length.
            lock (_writeLock)
            {
                if (!_running) throw new IOException("Handbrake is disconnected.");
                byte[] buffer = source.Length == _connection.OutputReportLength
                    ? source
                    : new byte[_connection.OutputReportLength];
                if (!ReferenceEquals(buffer, source))
                    Buffer.BlockCopy(source, 0, buffer, 0, Math.Min(source.Length, buffer.Length));
                _connection.WriteStream.Write(buffer, 0, buffer.Length);
                _connection.WriteStream.Flush();
            }
        }

        private static ushort NormalizeAxis(ushort value)
        {
            // Maps 0..32767 to 0..65535; inputs above 32767 saturate at 65535.
            return (ushort)Math.Round(Math.Min(32767, (int)value) * 65535.0 / FullScale);
        }

        private long GetTelemetryTimestamp()
        {
            long now = Stopwatch.GetTimestamp();
            // With a Frequency of 10,000,000 the interval is 80,000 ticks.
            long interval = Math.Max(
                1L,
                (long)Math.Round(Stopwatch.Frequency * LegacyTelemetryIntervalSeconds));
            long previous = _telemetryTicks;
            // The timestamp resets to now on the first sample, when the clock goes backwards, or
            // after a gap of more than four intervals.
            if (previous == 0 || now < previous || now - previous > interval * 4)
            {
                _telemetryTicks = now;
                return now;
            }

            long expected = previous + interval;
            // The timestamp moves an eighth of the way toward the real time. With previous
            // 1,000,000 and now 1,096,000, expected is 1,080,000, the adjustment 2,000 and the
            // result 1,082,000.
            long adjustment = (now - expected) / 8;
            long next = expected + adjustment;
            // Keeps timestamps strictly increasing.
            if (next <= previous) next = previous + 1;
            _telemetryTicks = next;
            return next;
        }

        private static string FormatVersion(int number)
        {
            if (number <= 0) return null;
            int part1 = number / 10000;
            int part2 = (number / 1000) % 10;
            int part3 = (number / 100) % 10;
            int part4 = number % 100;
            return String.Format("{0}.{1}.{2}.{3:D2}", part1, part2, part3, part4);
        }

        private static ushort ToDeciKg(double kilograms)
        {
            // Negative kilograms become 0, and results are capped at 65535 tenths.
            double value = Math.Round(Math.Max(0, kilograms) * 10.0);
            return (ushort)Math.Min(65535, value);
        }

        private static byte ToPercent(ushort value, ushort minimum, ushort maximum, bool fromEnd)
        {
            // A maximum at or below the minimum means no usable range, so the result is 0%.
            if (maximum <= minimum) return 0;
            int clamped = Math.Max(minimum, Math.Min(maximum, value));
            double percent = fromEnd
                ? (maximum - clamped) * 100.0 / (maximum - minimum)
                : (clamped - minimum) * 100.0 / (maximum - minimum);
            return (byte)Math.Max(0, Math.Min(100, Math.Round(percent)));
        }

        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            // Little-endian: the low byte is at offset and the high byte at offset+1.
            return (ushort)((buffer[offset] & 0xff) | ((buffer[offset + 1] & 0xff) << 8));
        }

        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value & 0xff);
            buffer[offset + 1] = (byte)((value >> 8) & 0xff);
        }
    }
}
