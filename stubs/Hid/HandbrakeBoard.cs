/*
 * Stand-in for the handbrake on the stub HID bus, for the Linux tests only, written from
 * Device/HandbrakeDevice.cs. Modern: a 65-byte report every millisecond (marker 0xC7, protocol
 * version, model, firmware, the axis-1 block, LED colour, brightness and flags, brake force),
 * commands [0, command, value]: LED 0x26..0x2B, reset 0x24, bootloader 0x25, axis codes 0x40 | code.
 * Legacy: live reports with id 1 and, on request (0xD1), the 64-byte settings report 03 D2 that a
 * write (0x0B) replaces and a reset (0x0C) restores.
 */
using System;

namespace Stubs.Hid
{
    internal sealed class HandbrakeBoard : StubBoard
    {
        private readonly bool _legacy;
        private readonly byte _model;
        private readonly int _legacyFirmware;
        private readonly TiBslBoard _bootloader;
        private byte _startDeadZone;
        private byte _endDeadZone;
        private byte _filter;
        private readonly byte[] _led = new byte[5];
        private byte[] _legacySettings;

        /// <summary>Modern: model 3. Legacy: the firmware number in the settings report.</summary>
        public HandbrakeBoard(bool legacy = false, byte model = 3, int legacyFirmware = 15010)
            : base(0x0483, 0x574D, legacy ? 64 : 65, legacy ? 64 : 65)
        {
            _legacy = legacy;
            _model = model;
            _legacyFirmware = legacyFirmware;
            _bootloader = new TiBslBoard(this);
            ResetSettings();
        }

        /// <summary>The lever position: 0..65535 on the modern protocol, 0..32767 on the legacy one.</summary>
        public ushort Position { get; set; }

        private void ResetSettings()
        {
            _startDeadZone = 0;
            _endDeadZone = 0;
            _filter = 1;
            byte[] led = { 255, 0, 0, 128, 1 };
            Buffer.BlockCopy(led, 0, _led, 0, led.Length);
            _legacySettings = new byte[64];
            _legacySettings[2] = 80;
            _legacySettings[3] = 0x10;
            M2Board.PutWord(_legacySettings, 4, 1000);
            M2Board.PutWord(_legacySettings, 6, 31000);
            M2Board.PutWord(_legacySettings, 8, 1000);
            M2Board.PutWord(_legacySettings, 10, 31000);
            _legacySettings[12] = 1;
            _legacySettings[18] = 128;
            _legacySettings[19] = 255;
            M2Board.PutWord(_legacySettings, 62, _legacyFirmware);
        }

        protected override byte[] NextStreamedReport()
        {
            var report = new byte[65];
            if (_legacy)
            {
                report[0] = 0x01;
                M2Board.PutWord(report, 1, Position);
                return report;
            }
            report[7] = 0xC7;
            report[8] = 7;
            report[9] = 1;
            report[10] = 2;
            report[11] = 0;
            report[12] = 5;
            report[13] = 0x20;
            M2Board.PutWord(report, 3, Position);
            M2Board.PutWord(report, 29, Position);
            report[35] = _startDeadZone;
            report[36] = _endDeadZone;
            report[41] = _filter;
            M2Board.PutWord(report, 42, M2Board.AfterDeadZones(Position, _startDeadZone * 65535 / 100, 65535 - _endDeadZone * 65535 / 100, 65535));
            Buffer.BlockCopy(_led, 0, report, 44, _led.Length);
            const int fullDeciKg = 600;
            M2Board.PutWord(report, 59, fullDeciKg * Position / 65535);
            M2Board.PutWord(report, 61, fullDeciKg);
            report[63] = _model;
            return report;
        }

        protected override void OnOutputReport(byte[] report)
        {
            if (_legacy)
            {
                if (report[0] != 0x02) return;
                if (report[1] == 0xD1)
                {
                    var settings = (byte[])_legacySettings.Clone();
                    settings[0] = 0x03;
                    settings[1] = 0xD2;
                    Send(settings);
                }
                else if (report[1] == 0x0B)
                    Buffer.BlockCopy(report, 2, _legacySettings, 2, 60);
                else if (report[1] == 0x0C)
                    ResetSettings();
                return;
            }
            byte command = report[1];
            byte value = report[2];
            if (command >= 0x26 && command <= 0x29)
                _led[command - 0x26] = value;
            else if (command == 0x2A)
                _led[4] = (byte)(value != 0 ? 1 : 0);
            else if (command == 0x24)
                ResetSettings();
            else if (command == 0x25)
                _bootloader.Enter();
            else if (command == 0x43)
                _startDeadZone = Math.Min(value, (byte)95);
            else if (command == 0x44)
                _endDeadZone = Math.Min(value, (byte)95);
            else if (command == 0x47)
                _filter = Math.Min(value, (byte)3);
        }
    }
}
