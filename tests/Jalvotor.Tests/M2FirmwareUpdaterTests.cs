/*
 * Tests M2FirmwareUpdater, which programs TI-TXT files through an M2 board's bootloader. A full
 * run writes the body at 0x4400 and the reset vector at 0xFFFE, leaves 0x1800–0x197F reading 0xFF,
 * starts at 0x4400 and lets the application reopen. A bootloader built to damage an address
 * produces a failed result whose log names the section start. ValidateTiTxt refuses data that
 * starts at 0x4300 and a reset vector of 0x2400. WriteTiTxt builds each file from two sections.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IxnoRia.Device;
using Stubs.Hid;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("HID bus")]
    public sealed class M2FirmwareUpdaterTests
    {
        // 2 KiB of application at 0x4400 with the migration marker at 0x443C, reset vector 0x4400.
        private static readonly byte[] Body = Enumerable.Range(0, 2048).Select(i => (byte)(i * 13 + 1)).ToArray();
        /// <summary>
        /// Stored at 0xFFFE, these two bytes form the little-endian reset vector 0x4400.
        /// </summary>
        private static readonly byte[] Vectors = { 0x00, 0x44 };

        static M2FirmwareUpdaterTests()
        {
            // Body offset 0x3C lands at address 0x4400 + 0x3C = 0x443C.
            Encoding.ASCII.GetBytes("LB2M").CopyTo(Body, 0x3C);
        }

        [Fact]
        public void M2ImageIsWrittenVerifiedAndStarted()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new M2Board());
            string path = WriteTiTxt(0x4400, Body, 0xFFFE, Vectors);
            try
            {
                string status;
                bool modern;
                using (var device = M2PedalsDevice.TryOpen(out status))
                {
                    Assert.True(device != null, status);
                    // The protocol flag is captured before the device is disposed, and it is
                    // passed to ProgramAsync.
                    modern = device.UsesModernProtocol;
                    Assert.True(device.RequestFirmwareBootloader());
                }

                // .Result blocks the test thread until programming finishes.
                var result = M2FirmwareUpdater.ProgramAsync(path, null, null, CancellationToken.None, modern).Result;

                Assert.True(result.Succeeded, result.Message + result.Log);
                Assert.Equal(Body, board.Bootloader.Read(0x4400, Body.Length));
                Assert.Equal(Vectors, board.Bootloader.Read(0xFFFE, 2));
                // All 0x180 bytes from 0x1800 must read 0xFF after the run.
                Assert.All(board.Bootloader.Read(0x1800, 0x180), value => Assert.Equal(0xFF, value));
                Assert.Equal(0x4400, board.Bootloader.StartedAt);
                // Once started, the bootloader is no longer on USB and the application opens
                // again.
                Assert.False(BslUsbConnection.IsPresent());
                using (var restarted = M2PedalsDevice.TryOpen(out status))
                    Assert.True(restarted != null, status);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ChecksumMismatchEndsInFailedResult()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            // Only the bootloader is on the bus. Address 0x4500 lies inside the section that
            // starts at 0x4400, which is the address the log reports.
            var bsl = bus.Plug(new TiBslBoard(damagedAddress: 0x4500));
            string path = WriteTiTxt(0x4400, Body, 0xFFFE, Vectors);
            try
            {
                var result = M2FirmwareUpdater.ProgramAsync(path, null, null, CancellationToken.None, true).Result;

                Assert.False(result.Succeeded);
                Assert.Contains("Checksum mismatch at 0x04400", result.Log);
                // After the failure the bootloader is started at 0x2504 rather than 0x4400, and it
                // remains present on USB.
                Assert.Equal(0x2504, bsl.StartedAt);
                Assert.True(BslUsbConnection.IsPresent());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ValidateTiTxtRefusesDataOutsideApplicationFlashAndALowResetVector()
        {
            string error;
            // This file puts the body at 0x4300, below 0x4400; the second file keeps 0x4400 but
            // has the reset vector bytes 0x00 0x24, that is 0x2400.
            string outside = WriteTiTxt(0x4300, Body, 0xFFFE, Vectors);
            string lowVector = WriteTiTxt(0x4400, Body, 0xFFFE, new byte[] { 0x00, 0x24 });
            try
            {
                Assert.False(M2FirmwareUpdater.ValidateTiTxt(outside, out error));
                Assert.Contains("outside the expected range", error);
                Assert.False(M2FirmwareUpdater.ValidateTiTxt(lowVector, out error));
                Assert.Contains("reset vector is outside", error);
            }
            finally
            {
                File.Delete(outside);
                File.Delete(lowVector);
            }
        }

        private static string WriteTiTxt(uint address, byte[] data, uint vectorAddress, byte[] vectors)
        {
            var text = new StringBuilder();
            foreach (var section in new[] { Tuple.Create(address, data), Tuple.Create(vectorAddress, vectors) })
            {
                // Each section begins with "@" and its address in at least four hex digits,
                // followed by lines of up to 16 space-separated hex bytes; "q" ends the file.
                text.AppendLine("@" + section.Item1.ToString("X4"));
                for (int offset = 0; offset < section.Item2.Length; offset += 16)
                    text.AppendLine(string.Join(" ", section.Item2.Skip(offset).Take(16).Select(value => value.ToString("X2"))));
            }
            text.AppendLine("q");
            // GetTempFileName creates an empty file, which WriteAllText then overwrites.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text.ToString());
            return path;
        }
    }
}
