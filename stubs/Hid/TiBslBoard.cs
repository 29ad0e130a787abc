/*
 * Stand-in for the controller's TI USB BSL (0x2047:0x0200) on the stub HID bus, for the Linux tests
 * only, written from Device/BslUsbConnection.cs and Device/M2FirmwareUpdater.cs. It keeps the
 * controller's memory: each report 3F len payload is one command. A password other than the vector
 * table 0xFFE0..0xFFFF mass-erases main Flash and answers PasswordError; the right one unlocks.
 * Fast writes clear Flash bits (RAM takes the bytes as they are), segment erase sets a segment to
 * 0xFF (Info memory only with its lock toggled off), the CRC is CRC-CCITT over the memory. Until
 * a RAM BSL runs only password, fast write and load PC are known. Load PC into RAM starts the RAM
 * BSL (the board enumerates again, locked); into Flash it starts the application: the board leaves
 * the bus and the application board, if any, comes back.
 */
using System;

namespace Stubs.Hid
{
    internal sealed class TiBslBoard : StubBoard
    {
        private const uint FlashStart = 0x4400;
        private const uint FlashEnd = 0x243FF;
        private const uint InfoStart = 0x1800;
        private const uint RamStart = 0x2400;

        private readonly StubBoard _application;
        private readonly long _damagedAddress;
        private readonly byte[] _memory = new byte[FlashEnd + 1];
        private bool _unlocked;
        private bool _ramBslRunning;
        private bool _infoLocked = true;

        /// <summary>
        /// The application board is plugged again when the application starts. A damaged Flash
        /// cell keeps reading 0x00, whatever is erased or written.
        /// </summary>
        public TiBslBoard(StubBoard application = null, long damagedAddress = -1)
            : base(0x2047, 0x0200, 64, 64)
        {
            _application = application;
            _damagedAddress = damagedAddress;
            // The old firmware: any bytes but an erased vector table, and some settings in Info.
            for (uint address = FlashStart; address <= FlashEnd; ++address) _memory[address] = (byte)(address * 7 + 3);
            for (uint address = InfoStart; address < InfoStart + 0x200; ++address) _memory[address] = 0x5A;
            Damage();
        }

        /// <summary>The address the controller last started at, or -1.</summary>
        public long StartedAt { get; private set; } = -1;

        public byte[] Read(uint address, int length)
        {
            lock (Lock)
            {
                var data = new byte[length];
                Buffer.BlockCopy(_memory, (int)address, data, 0, length);
                return data;
            }
        }

        /// <summary>The application board asks for its bootloader: it leaves the bus and this board comes up.</summary>
        internal void Enter()
        {
            StubDeviceList bus = _application.Bus;
            _application.Unplug();
            lock (Lock)
            {
                _unlocked = false;
                _ramBslRunning = false;
            }
            bus.Plug(this);
        }

        protected override void OnOutputReport(byte[] report)
        {
            if (report[0] != 0x3F || report[1] == 0) return;
            var command = new byte[report[1]];
            Buffer.BlockCopy(report, 2, command, 0, command.Length);
            byte opcode = command[0];
            uint address = command.Length >= 4 ? (uint)(command[1] | (command[2] << 8) | (command[3] << 16)) : 0;

            if (opcode == 0x11)
            {
                _unlocked = true;
                for (int index = 0; index < 32; ++index)
                    if (command[1 + index] != _memory[0xFFE0 + index]) _unlocked = false;
                if (!_unlocked) Erase(FlashStart, FlashEnd);
                Answer(_unlocked ? 0 : 5);
            }
            else if (opcode == 0x1B)
            {
                if (!_unlocked) return;
                for (int index = 4; index < command.Length; ++index, ++address)
                    _memory[address] = address >= RamStart && address < FlashStart ? command[index] : (byte)(_memory[address] & command[index]);
                Damage();
            }
            else if (opcode == 0x17)
            {
                if (!_unlocked) return;
                StartedAt = address;
                _unlocked = false;
                if (address >= RamStart && address < FlashStart)
                {
                    _ramBslRunning = true;
                    Reenumerate(ProductId, InputReportLength, OutputReportLength);
                    return;
                }
                Unplug();
                if (_application != null) Bus.Plug(_application);
            }
            else if (!_ramBslRunning || (opcode != 0x12 && opcode != 0x13 && opcode != 0x16))
                Answer(7);
            else if (!_unlocked)
                Answer(4);
            else if (opcode == 0x13)
            {
                _infoLocked = !_infoLocked;
                Answer(0);
            }
            else if (opcode == 0x12)
            {
                bool info = address >= InfoStart && address < InfoStart + 0x200;
                if (info && _infoLocked)
                {
                    Answer(2);
                    return;
                }
                uint size = info ? 0x80u : 0x200u;
                uint start = address & ~(size - 1);
                Erase(start, start + size - 1);
                Answer(0);
            }
            else
            {
                int length = command[4] | (command[5] << 8);
                ushort crc = 0xFFFF;
                for (uint at = address; at < address + length; ++at)
                {
                    crc ^= (ushort)(_memory[at] << 8);
                    for (int bit = 0; bit < 8; ++bit) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
                Send(new byte[] { 0x3F, 3, 0x3A, (byte)crc, (byte)(crc >> 8) });
            }
        }

        private void Answer(int message)
        {
            Send(new byte[] { 0x3F, 2, 0x3B, (byte)message });
        }

        private void Erase(uint first, uint last)
        {
            for (uint address = first; address <= last; ++address) _memory[address] = 0xFF;
            Damage();
        }

        private void Damage()
        {
            if (_damagedAddress >= 0) _memory[_damagedAddress] = 0;
        }
    }
}
