/*
 * Stand-in for the ABS Link accessory, for the Linux tests only, written from the project's
 * AbsLinkDevice and FirmwareUpdater code (no maker's source). One board holds both firmwares: the
 * application (0x0483:0x5770) streams a status report whose version is read from the manifest of
 * the image in its flash and whose update state is 1 while a freshly written image runs on trial
 * and 2 once it is confirmed (0x2C); it keeps the ABS values it is sent. Command 0x20
 * re-enumerates it as the bootloader (0x0483:0x5771), which runs ChronoBoard.cs's StubFlashLoader,
 * reports its own protocol and version, and restarts into a verified image as a trial.
 */
using System;

namespace Stubs.Hid
{
    internal sealed class AbsLinkBoard : StubBoard
    {
        public const int ApplicationProductId = 0x5770;
        public const int BootloaderProductId = 0x5771;
        private const int ManifestVersionOffset = 0x10C + 16;

        private readonly byte _marker;
        private readonly byte _bootloaderMajor;
        private readonly byte _bootloaderSerial;
        private readonly StubFlashLoader _loader;
        private readonly byte[] _abs = new byte[64];
        private byte _updateState = 2;

        /// <param name="application">The confirmed image in flash at power-on.</param>
        /// <param name="marker">Byte 1 of the application's report (0xC7 is the current protocol).</param>
        public AbsLinkBoard(byte[] application, byte marker = 0xC7, byte bootloaderMajor = 1, byte bootloaderSerial = 3)
            : base(0x0483, ApplicationProductId, 17, 3)
        {
            _marker = marker;
            _bootloaderMajor = bootloaderMajor;
            _bootloaderSerial = bootloaderSerial;
            _loader = new StubFlashLoader(47 * 1024, application, LoaderFault.None);
        }

        public bool InBootloader
        {
            get { lock (Lock) return ProductId == BootloaderProductId; }
        }

        public byte[] Application
        {
            get { lock (Lock) return _loader.Application; }
        }

        public byte UpdateState
        {
            get { lock (Lock) return _updateState; }
        }

        public byte AbsValue(int command)
        {
            lock (Lock) return _abs[command];
        }

        protected override void OnOutputReport(byte[] report)
        {
            byte command = report[1], value = report[2];
            if (ProductId == BootloaderProductId)
            {
                bool restart = _loader.Command(command, value);
                if (command == 0x3A && _loader.State == 3) _updateState = 1;
                if (!restart) return;
                _loader.Reset();
                if (_loader.Application != null) Reenumerate(ApplicationProductId, 17, 3);
                else Reenumerate(BootloaderProductId, 17, 3);
                return;
            }

            if (command == 0x20) Reenumerate(BootloaderProductId, 17, 3);
            else if (command == 0x2C && _updateState == 1) _updateState = 2;
            else if (command >= 33 && command <= 37) _abs[command] = value;
        }

        protected override byte[] NextStreamedReport()
        {
            var report = new byte[InputReportLength];
            if (ProductId == BootloaderProductId)
            {
                report[1] = 0xB0;
                report[2] = _loader.State;
                for (int i = 0; i < 4; i++) report[3 + i] = (byte)(_loader.Received >> (8 * i));
                report[7] = 1;
                report[8] = _bootloaderMajor;
                report[9] = _bootloaderSerial;
                report[10] = (byte)(_loader.Application != null ? 1 : 0);
                report[11] = _loader.Application != null ? _updateState : (byte)0;
                return report;
            }

            report[1] = _marker;
            report[2] = 5;
            report[3] = 1;
            report[4] = _loader.Application[ManifestVersionOffset];
            report[5] = _loader.Application[ManifestVersionOffset + 1];
            report[6] = _updateState;
            return report;
        }
    }
}
