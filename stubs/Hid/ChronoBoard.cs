/*
 * Stand-in for the CHRONO pedal board, for the Linux tests only, written from the project's
 * ChronoPedalsDevice, ChronoHidDevice and FirmwareUpdater code (no maker's source). One board
 * holds both firmwares: the application (0x0483:0x5772) streams the modern pedal report computed
 * from its own state (load-cell ADC codes that the test sets with Press, calibration, dead zones,
 * curve, filter, ABS values and ABS hardware), and command 0x25 re-enumerates it as the bootloader
 * (0x0483:0x5773), which runs StubFlashLoader below and restarts into the application once an
 * image is verified. StubFlashLoader is also the ABS Link bootloader's flash engine.
 */
using System;

namespace Stubs.Hid
{
    /// <summary>A fault the test builds into a bootloader's flash.</summary>
    internal enum LoaderFault
    {
        None,
        /// <summary>Programming the byte at FaultOffset fails: the bootloader enters 0xE2.</summary>
        ProgrammingError,
        /// <summary>The cell at FaultOffset does not hold bit 0, so the verify CRC fails.</summary>
        BadCell
    }

    /// <summary>
    /// The flash bootloader protocol FirmwareUpdater speaks: length (0x30..0x33) and CRC-32
    /// (0x34..0x37) low byte first, erase (0x38), one byte per write (0x39), verify (0x3A) and
    /// restart (0x3B). States: 0 idle, 2 erased and receiving, 3 verified, 0xE1 image too large,
    /// 0xE2 programming error, 0xE3 verify failed.
    /// </summary>
    internal sealed class StubFlashLoader
    {
        public const int FaultOffset = 200;

        private readonly byte[] _flash;
        private readonly LoaderFault _fault;
        private uint _length;
        private uint _crc;

        public StubFlashLoader(int capacity, byte[] installed, LoaderFault fault)
        {
            _flash = new byte[capacity];
            _fault = fault;
            Application = installed;
        }

        public byte State { get; private set; }

        public int Received { get; private set; }

        /// <summary>The verified application image, or null once erased.</summary>
        public byte[] Application { get; private set; }

        /// <summary>Returns true for the restart command.</summary>
        public bool Command(byte command, byte value)
        {
            if (command >= 0x30 && command <= 0x37)
            {
                int shift = (command & 3) * 8;
                if (command < 0x34) _length = (_length & ~(0xFFu << shift)) | ((uint)value << shift);
                else _crc = (_crc & ~(0xFFu << shift)) | ((uint)value << shift);
            }
            else if (command == 0x38)
            {
                if (_length == 0 || _length > _flash.Length)
                {
                    State = 0xE1;
                    return false;
                }
                for (int i = 0; i < _flash.Length; i++) _flash[i] = 0xFF;
                Application = null;
                Received = 0;
                State = 2;
            }
            else if (command == 0x39 && State == 2)
            {
                if (Received >= _length || (_fault == LoaderFault.ProgrammingError && Received == FaultOffset))
                {
                    State = 0xE2;
                    return false;
                }
                _flash[Received] = _fault == LoaderFault.BadCell && Received == FaultOffset ? (byte)(value & 0xFE) : value;
                Received++;
            }
            else if (command == 0x3A && State == 2)
            {
                bool good = Received == _length && Crc32(_flash, Received) == _crc;
                State = good ? (byte)3 : (byte)0xE3;
                if (good)
                {
                    Application = new byte[Received];
                    Buffer.BlockCopy(_flash, 0, Application, 0, Received);
                }
            }
            return command == 0x3B;
        }

        /// <summary>A restart leaves the loader idle.</summary>
        public void Reset()
        {
            State = 0;
            Received = 0;
        }

        private static uint Crc32(byte[] data, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }

    internal sealed class ChronoBoard : StubBoard
    {
        public const int ApplicationProductId = 0x5772;
        public const int BootloaderProductId = 0x5773;

        private static readonly byte[] Firmware = { 1, 4, 2, 7 };

        private readonly byte _modelId;
        private readonly StubFlashLoader _loader;
        private readonly ushort[] _adc = new ushort[3];
        private readonly byte[] _abs = new byte[64];
        private Pedal[] _pedals = { new Pedal(), new Pedal(), new Pedal() };
        private Pedal[] _stored = { new Pedal(), new Pedal(), new Pedal() };

        /// <param name="modelId">The model byte the application reports (1 is CHRONO).</param>
        public ChronoBoard(byte modelId = 1, LoaderFault fault = LoaderFault.None)
            : base(0x0483, ApplicationProductId, 65, 3)
        {
            _modelId = modelId;
            _loader = new StubFlashLoader(190 * 1024, new byte[0], fault);
        }

        public bool InBootloader
        {
            get { lock (Lock) return ProductId == BootloaderProductId; }
        }

        public byte[] Application
        {
            get { lock (Lock) return _loader.Application; }
        }

        public bool AbsPower { get; set; }

        public bool AbsShaker { get; set; }

        public byte AbsValue(int code)
        {
            lock (Lock) return _abs[code];
        }

        /// <summary>Sets the ADC code a pedal's sensor reads; a calibrating pedal widens its range.</summary>
        public void Press(int axis, ushort adc)
        {
            lock (Lock)
            {
                _adc[axis] = adc;
                Pedal pedal = _pedals[axis];
                if (!pedal.Calibrating) return;
                pedal.CalibrationMin = Math.Min(pedal.CalibrationMin, adc);
                pedal.CalibrationMax = Math.Max(pedal.CalibrationMax, adc);
            }
        }

        protected override void OnOutputReport(byte[] report)
        {
            byte command = report[1], value = report[2];
            if (ProductId == BootloaderProductId)
            {
                if (!_loader.Command(command, value)) return;
                _loader.Reset();
                if (_loader.Application != null)
                {
                    _pedals = Clone(_stored);
                    Reenumerate(ApplicationProductId, 65, 3);
                }
                else
                {
                    Reenumerate(BootloaderProductId, 17, 3);
                }
                return;
            }

            if (command == 0x24)
            {
                _pedals = new[] { new Pedal(), new Pedal(), new Pedal() };
                _stored = Clone(_pedals);
            }
            else if (command == 0x25)
            {
                Reenumerate(BootloaderProductId, 17, 3);
            }
            else if ((command & 0xC0) == 0xC0)
            {
                _abs[command & 0x3F] = value;
            }
            else
            {
                AxisCommand(command >> 6, command & 0x3F, value);
            }
        }

        private void AxisCommand(int axis, int code, byte value)
        {
            Pedal pedal = _pedals[axis];
            if (code == 1)
            {
                pedal.Calibrating = true;
                pedal.CalibrationMin = pedal.CalibrationMax = _adc[axis];
            }
            else if (code == 2 && pedal.Calibrating)
            {
                pedal.Calibrating = false;
                if (pedal.CalibrationMax <= pedal.CalibrationMin) return;
                pedal.Minimum = pedal.CalibrationMin;
                pedal.Maximum = pedal.CalibrationMax;
            }
            else if (code == 3) pedal.StartDeadZone = value;
            else if (code == 4) pedal.EndDeadZone = value;
            else if (code == 6) _stored = Clone(_pedals);
            else if (code == 7) pedal.Filter = value;
            else if (code >= 16 && code <= 19) pedal.Curve[code - 16] = value;
            else if (code == 20) pedal.Curve = new byte[] { 20, 40, 60, 80 };
        }

        protected override byte[] NextStreamedReport()
        {
            var report = new byte[InputReportLength];
            if (ProductId == BootloaderProductId)
            {
                report[1] = 0xB0;
                report[2] = _loader.State;
                WriteUInt32(report, 3, (uint)_loader.Received);
                return report;
            }

            report[7] = 0xC7;
            report[8] = 7;
            Buffer.BlockCopy(Firmware, 0, report, 9, 4);
            report[13] = (byte)(0x20 | (AbsPower ? 0x01 : 0) | (AbsShaker ? 0x02 : 0));
            for (int axis = 0; axis < 3; axis++)
            {
                Pedal pedal = _pedals[axis];
                double input = pedal.CurveInput(_adc[axis]);
                WriteUInt16(report, 1 + axis * 2, (ushort)Math.Round(pedal.Output(input) * 65535));
                int block = 14 + axis * 15;
                WriteUInt16(report, block, _adc[axis]);
                WriteUInt16(report, block + 2, pedal.Minimum);
                WriteUInt16(report, block + 4, pedal.Maximum);
                report[block + 6] = pedal.StartDeadZone;
                report[block + 7] = pedal.EndDeadZone;
                Buffer.BlockCopy(pedal.Curve, 0, report, block + 8, 4);
                report[block + 12] = pedal.Filter;
                WriteUInt16(report, block + 13, (ushort)Math.Round(input * 65535));
            }
            // The load cell gives one tenth of a kilogram per 40 ADC codes; full output is reached
            // where the brake's end dead zone begins.
            Pedal brake = _pedals[1];
            WriteUInt16(report, 59, (ushort)(_adc[1] / 40));
            WriteUInt16(report, 61, (ushort)((brake.Maximum - (brake.Maximum - brake.Minimum) * brake.EndDeadZone / 100) / 40));
            report[63] = _modelId;
            return report;
        }

        private static Pedal[] Clone(Pedal[] pedals)
        {
            return Array.ConvertAll(pedals, pedal => pedal.Clone());
        }

        private static void WriteUInt16(byte[] data, int offset, ushort value)
        {
            data[offset] = (byte)value;
            data[offset + 1] = (byte)(value >> 8);
        }

        private static void WriteUInt32(byte[] data, int offset, uint value)
        {
            for (int i = 0; i < 4; i++) data[offset + i] = (byte)(value >> (8 * i));
        }

        private sealed class Pedal
        {
            public ushort Minimum;
            public ushort Maximum = 65535;
            public bool Calibrating;
            public ushort CalibrationMin;
            public ushort CalibrationMax;
            public byte StartDeadZone;
            public byte EndDeadZone;
            public byte Filter;
            public byte[] Curve = { 20, 40, 60, 80 };

            public Pedal Clone()
            {
                var copy = (Pedal)MemberwiseClone();
                copy.Curve = (byte[])Curve.Clone();
                return copy;
            }

            /// <summary>The calibrated position past the dead zones, 0 to 1.</summary>
            public double CurveInput(ushort adc)
            {
                double span = 1.0 - (StartDeadZone + EndDeadZone) / 100.0;
                if (Maximum <= Minimum || span <= 0) return 0;
                double position = (adc - Minimum) / (double)(Maximum - Minimum);
                return Math.Max(0, Math.Min(1, (position - StartDeadZone / 100.0) / span));
            }

            /// <summary>The response curve through 0, the four points at 20..80 % and 100 %.</summary>
            public double Output(double input)
            {
                double[] points = { 0, Curve[0] / 100.0, Curve[1] / 100.0, Curve[2] / 100.0, Curve[3] / 100.0, 1 };
                int segment = Math.Min(4, (int)(input * 5));
                double fraction = input * 5 - segment;
                return points[segment] + (points[segment + 1] - points[segment]) * fraction;
            }
        }
    }
}
