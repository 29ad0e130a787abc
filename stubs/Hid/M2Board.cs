/*
 * Stand-in for the M2 pedals on the stub HID bus, for the Linux tests only, written from
 * Device/M2PedalsDevice.cs. Modern: a 65-byte report every millisecond (marker 0xC7, protocol
 * version, model, firmware, three axis blocks, brake force), commands [0, (axis << 6) | code, value].
 * Legacy: live reports with id 1 and, on request (0xD1), the 64-byte settings report 03 D2 that a
 * write (0x0B) replaces and a reset (0x0C) restores. The bootloader command (0x25 modern, 0x0E
 * legacy) leaves the bus and brings up the TI USB BSL board, which starts this board again.
 */
using System;

namespace Stubs.Hid
{
    /// <summary>
    /// Keeps the modern settings in a 3×7 table per axis: two dead zones capped at 95, four points
    /// capped at 100 (code 20 puts them back to 20, 40, 60, 80), and a seventh value capped at 8.
    /// The streamed report copies this table out. The legacy settings hold one 14-byte block per
    /// axis, and its words at +4 and +6 bound the dead-zone mapping of the legacy live reports.
    /// AfterDeadZones scales a position from the span between the dead zones onto 0..full and
    /// clamps it: position 32767 with start 1000, end 31000 and full 32767 gives 34697, clamped to
    /// 32767. HandbrakeBoard also uses these static little-endian Word and PutWord helpers.
    /// </summary>
    internal sealed class M2Board : StubBoard
    {
        private readonly bool _legacy;
        private readonly byte _model;
        private readonly byte _protocolVersion;
        private readonly int _legacyFirmware;
        private readonly byte[,] _modernSettings = new byte[3, 7];
        private byte[] _legacySettings;

        /// <summary>Modern: model 2, protocol version 7. Legacy: the firmware number in the settings report.</summary>
        public M2Board(bool legacy = false, byte model = 2, byte protocolVersion = 7, int legacyFirmware = 26200)
            : base(0x0483, 0x574E, legacy ? 64 : 65, legacy ? 64 : 65)
        {
            _legacy = legacy;
            _model = model;
            _protocolVersion = protocolVersion;
            _legacyFirmware = legacyFirmware;
            Bootloader = new TiBslBoard(this);
            ResetSettings();
        }

        /// <summary>Pedal positions: 0..65535 on the modern protocol, 0..32767 on the legacy one.</summary>
        public ushort[] Axes { get; } = new ushort[3];

        public TiBslBoard Bootloader { get; private set; }

        private void ResetSettings()
        {
            for (int axis = 0; axis < 3; ++axis)
            {
                byte[] defaults = { 0, 0, 20, 40, 60, 80, 1 };
                for (int field = 0; field < defaults.Length; ++field) _modernSettings[axis, field] = defaults[field];
            }
            _legacySettings = new byte[64];
            _legacySettings[2] = 100;
            for (int axis = 0; axis < 3; ++axis)
            {
                int block = 4 + axis * 14;
                PutWord(_legacySettings, block, 1000);
                PutWord(_legacySettings, block + 2, 31000);
                PutWord(_legacySettings, block + 4, 1000);
                PutWord(_legacySettings, block + 6, 31000);
                _legacySettings[block + 9] = 1;
                _legacySettings[block + 10] = 51;
                _legacySettings[block + 11] = 102;
                _legacySettings[block + 12] = 153;
                _legacySettings[block + 13] = 204;
            }
            PutWord(_legacySettings, 62, _legacyFirmware);
        }

        protected override byte[] NextStreamedReport()
        {
            var report = new byte[65];
            if (_legacy)
            {
                report[0] = 0x01;
                for (int axis = 0; axis < 3; ++axis)
                {
                    int block = 4 + axis * 14;
                    PutWord(report, 1 + axis * 2, Axes[axis]);
                    PutWord(report, 7 + axis * 2, AfterDeadZones(Axes[axis], Word(_legacySettings, block + 4), Word(_legacySettings, block + 6), 32767));
                }
                return report;
            }
            report[7] = 0xC7;
            report[8] = _protocolVersion;
            report[9] = 1;
            report[10] = 4;
            report[11] = 2;
            report[12] = 7;
            report[13] = 0x20;
            for (int axis = 0; axis < 3; ++axis)
            {
                int block = 14 + axis * 15;
                PutWord(report, 1 + axis * 2, Axes[axis]);
                PutWord(report, block, Axes[axis]);
                for (int field = 0; field < 6; ++field) report[block + 6 + field] = _modernSettings[axis, field];
                report[block + 12] = _modernSettings[axis, 6];
                int start = _modernSettings[axis, 0] * 65535 / 100;
                int end = 65535 - _modernSettings[axis, 1] * 65535 / 100;
                PutWord(report, block + 13, AfterDeadZones(Axes[axis], start, end, 65535));
            }
            const int fullDeciKg = 1000;
            PutWord(report, 59, fullDeciKg * Axes[1] / 65535);
            PutWord(report, 61, fullDeciKg);
            report[63] = _model;
            report[64] = 0x08;
            return report;
        }

        protected override void OnOutputReport(byte[] report)
        {
            if (_legacy)
            {
                if (report[0] != 0x02) return;
                switch (report[1])
                {
                    case 0xD1:
                        var settings = (byte[])_legacySettings.Clone();
                        settings[0] = 0x03;
                        settings[1] = 0xD2;
                        Send(settings);
                        break;
                    case 0x0B:
                        Buffer.BlockCopy(report, 2, _legacySettings, 2, 60);
                        break;
                    case 0x0C:
                        ResetSettings();
                        break;
                    case 0x0E:
                        Bootloader.Enter();
                        break;
                }
                return;
            }
            byte command = report[1];
            byte value = report[2];
            if (command == 0x24)
            {
                ResetSettings();
                return;
            }
            if (command == 0x25)
            {
                Bootloader.Enter();
                return;
            }
            int axisIndex = command >> 6;
            int code = command & 0x3F;
            if (axisIndex > 2) return;
            if (code == 3 || code == 4)
                _modernSettings[axisIndex, code - 3] = Math.Min(value, (byte)95);
            else if (code == 7)
                _modernSettings[axisIndex, 6] = Math.Min(value, (byte)8);
            else if (code >= 16 && code <= 19)
                _modernSettings[axisIndex, code - 14] = Math.Min(value, (byte)100);
            else if (code == 20)
                for (int point = 0; point < 4; ++point) _modernSettings[axisIndex, 2 + point] = (byte)(20 * (point + 1));
        }

        /// <summary>The position mapped from the range between the dead zones onto 0..full.</summary>
        internal static int AfterDeadZones(int position, int start, int end, int full)
        {
            if (end <= start) return 0;
            return Math.Max(0, Math.Min(full, (position - start) * full / (end - start)));
        }

        internal static int Word(byte[] data, int offset)
        {
            return data[offset] | (data[offset + 1] << 8);
        }

        internal static void PutWord(byte[] data, int offset, int value)
        {
            data[offset] = (byte)value;
            data[offset + 1] = (byte)(value >> 8);
        }
    }
}
