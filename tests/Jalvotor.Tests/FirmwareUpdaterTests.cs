/*
 * Tests FirmwareUpdater for two boards on the stub HID bus. CHRONO images go through
 * ValidateBinary and ProgramAsync; ABS Link images go through ValidateAbsLinkBinary and
 * ProgramAbsLinkAsync. Each programming test first uses EnterBootloader to restart the running
 * application as its bootloader, then programs a temp file from WriteTemp and checks what the
 * board stored and whether it is still in its bootloader. ChronoImage and AbsLinkImage build
 * images that pass validation, and the theory tests overwrite single words with Put so that each
 * case breaks one rule. Every temp file is deleted in a finally block.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxnoRia.Device;
using Stubs.Hid;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("HID bus")]
    public sealed class FirmwareUpdaterTests
    {
        [Fact]
        public async Task ChronoImageIsWrittenVerifiedAndRestarted()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new ChronoBoard());
            var image = ChronoImage(3000);
            string path = WriteTemp(image), error;
            try
            {
                Assert.True(FirmwareUpdater.ValidateBinary(path, out error), error);
                EnterBootloader(ChronoPedalsDevice.TryOpen(out error));

                var result = await FirmwareUpdater.ProgramAsync(path, null, CancellationToken.None);

                Assert.True(result.Succeeded, result.Message + " " + result.Log);
                // The board's stored application must equal the file byte for byte, and the
                // restarted application must then open normally.
                Assert.Equal(image, board.Application);
                using (var restarted = ChronoPedalsDevice.TryOpen(out error))
                {
                    Assert.True(restarted != null, error);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task AbsLinkImageIsWrittenVerifiedStartedAndConfirmed()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            // The board starts with a 2.0 image, and the file carries 3.7 with a minimum
            // bootloader of 1.2.
            var board = bus.Plug(new AbsLinkBoard(AbsLinkImage(2, 0, 1, 1)));
            var image = AbsLinkImage(3, 7, 1, 2);
            string path = WriteTemp(image), error;
            try
            {
                Assert.True(FirmwareUpdater.ValidateAbsLinkBinary(path, out error), error);
                EnterBootloader(AbsLinkDevice.TryOpen(out error));

                var result = await FirmwareUpdater.ProgramAbsLinkAsync(path, null, CancellationToken.None);

                Assert.True(result.Succeeded, result.Message + " " + result.Log);
                Assert.Equal(image, board.Application);
                // A successful ABS Link run leaves the image stored, the board's UpdateState at 2
                // and the board out of its bootloader.
                Assert.Equal(2, board.UpdateState);
                Assert.False(board.InBootloader);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData((int)LoaderFault.ProgrammingError)]
        [InlineData((int)LoaderFault.BadCell)]
        public async Task BootloaderErrorOrFailedCrcGivesFailedResult(int fault)
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new ChronoBoard(fault: (LoaderFault)fault));
            var image = ChronoImage(1000);
            // In both cases of the theory the image carries 0xFF at StubFlashLoader.FaultOffset,
            // alongside the fault the board is built with.
            image[StubFlashLoader.FaultOffset] = 0xFF;
            string path = WriteTemp(image), error;
            try
            {
                EnterBootloader(ChronoPedalsDevice.TryOpen(out error));

                var result = await FirmwareUpdater.ProgramAsync(path, null, CancellationToken.None);

                Assert.False(result.Succeeded);
                // After either fault the result is a failure and the board is still in its
                // bootloader.
                Assert.True(board.InBootloader);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task AbsLinkBootloaderOlderThanTheImageMinimumIsRefusedBeforeErase()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var installed = AbsLinkImage(2, 0, 1, 1);
            // This bootloader is 1.1, below the 1.2 minimum named by the file's manifest bytes
            // (minimumMajor 1, minimumSerial 2).
            var board = bus.Plug(new AbsLinkBoard(installed, bootloaderMajor: 1, bootloaderSerial: 1));
            string path = WriteTemp(AbsLinkImage(3, 7, 1, 2)), error;
            try
            {
                EnterBootloader(AbsLinkDevice.TryOpen(out error));

                var result = await FirmwareUpdater.ProgramAbsLinkAsync(path, null, CancellationToken.None);

                Assert.False(result.Succeeded);
                // The message names the required "1.2", and the installed 2.0 image is left
                // untouched.
                Assert.Contains("1.2", result.Message);
                Assert.Equal(installed, board.Application);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("stack pointer above SRAM")]
        [InlineData("even reset vector")]
        [InlineData("reset vector in the settings page")]
        [InlineData("larger than 190 KB")]
        public void ValidateBinaryRefusesWrongImages(string fault)
        {
            // 190 * 1024 + 1 = 194561 bytes is one byte over 190 KB; 64 bytes is enough room for
            // the two vector words the other cases patch.
            var image = ChronoImage(fault == "larger than 190 KB" ? 190 * 1024 + 1 : 64);
            // 0x20008000 sits 0x10 above the 0x20007FF0 that ChronoImage uses.
            if (fault == "stack pointer above SRAM") Put(image, 0, 0x20008000);
            // 0x08010200 has bit 0 clear; the valid vector 0x08010201 has it set.
            if (fault == "even reset vector") Put(image, 4, 0x08010200);
            // 0x0803F801 is odd, but it lies in the region the case name calls the settings page.
            if (fault == "reset vector in the settings page") Put(image, 4, 0x0803F801);
            string path = WriteTemp(image), error;
            try
            {
                Assert.False(FirmwareUpdater.ValidateBinary(path, out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("shorter than the manifest")]
        [InlineData("unaligned stack pointer")]
        [InlineData("magic without its complement")]
        [InlineData("other model")]
        [InlineData("firmware major 0")]
        [InlineData("minimum bootloader 1.0")]
        public void ValidateAbsLinkBinaryRefusesWrongImages(string fault)
        {
            // Major 0 and minimum bootloader 1.0 are produced through the builder's arguments;
            // every other case patches a valid 3.7 image that needs bootloader 1.1.
            var image = AbsLinkImage(fault == "firmware major 0" ? (byte)0 : (byte)3, 7, 1, fault == "minimum bootloader 1.0" ? (byte)0 : (byte)1);
            // The manifest spans 0x10C to 0x10C + 19 = 0x11F, so an image of length 0x11F loses
            // exactly its last manifest byte.
            if (fault == "shorter than the manifest") Array.Resize(ref image, 0x11F);
            // 0x20004FF4 is 4 below the builder's 0x20004FF8, so it is a multiple of 4 but not of
            // 8.
            if (fault == "unaligned stack pointer") Put(image, 0, 0x20004FF4);
            // Zeroes the word just after the magic, where the builder stored the magic's bitwise
            // complement.
            if (fault == "magic without its complement") Put(image, 0x10C + 4, 0);
            // Byte 14 of the manifest is the third byte of the word 0x00050001 (bytes 01 00 05 00
            // on a little-endian machine), so this changes 5 to 4.
            if (fault == "other model") image[0x10C + 14] = 4;
            string path = WriteTemp(image), error;
            try
            {
                Assert.False(FirmwareUpdater.ValidateAbsLinkBinary(path, out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>A CHRONO image: vector table for 0x08010000, then pseudo-random code bytes.</summary>
        internal static byte[] ChronoImage(int length)
        {
            // Seeding Random with the length makes the image deterministic for a given size, so
            // two calls with the same length produce equal arrays.
            var image = new byte[length];
            new Random(length).NextBytes(image);
            // The stack pointer and the odd reset vector overwrite the first eight random bytes.
            Put(image, 0, 0x20007FF0);
            Put(image, 4, 0x08010201);
            return image;
        }

        /// <summary>An ABS Link image for 0x08004000 whose manifest names the version and minimum bootloader.</summary>
        internal static byte[] AbsLinkImage(byte major, byte serial, byte minimumMajor, byte minimumSerial)
        {
            // Seeded with major * 256 + serial, so 3.7 gives seed 775. At 0x10C follows a 20-byte
            // manifest: the magic, its complement, load address 0x08004000, the word 0x00050001,
            // then the version bytes and the minimum bootloader bytes.
            var image = new byte[2048];
            new Random(major * 256 + serial).NextBytes(image);
            Put(image, 0, 0x20004FF8);
            Put(image, 4, 0x08004101);
            Put(image, 0x10C, 0x4C534241);
            Put(image, 0x10C + 4, ~0x4C534241u);
            Put(image, 0x10C + 8, 0x08004000);
            Put(image, 0x10C + 12, 0x00050001);
            image[0x10C + 16] = major;
            image[0x10C + 17] = serial;
            image[0x10C + 18] = minimumMajor;
            image[0x10C + 19] = minimumSerial;
            return image;
        }

        /// <summary>Asks the running application to restart as its bootloader, as the update dialog does.</summary>
        private static void EnterBootloader(IJalvotorPedalsDevice application)
        {
            // The application must have opened; the using block disposes it right after the
            // request, whatever the request returned.
            Assert.NotNull(application);
            using (application)
            {
                Assert.True(application.RequestFirmwareBootloader());
            }
        }

        private static void Put(byte[] data, int offset, uint value)
        {
            // BitConverter writes the four bytes in the machine's byte order, overwriting
            // data[offset] through data[offset + 3].
            BitConverter.GetBytes(value).CopyTo(data, offset);
        }

        private static string WriteTemp(byte[] data)
        {
            // A GUID in the name keeps repeated or concurrent runs from colliding in the temp
            // folder.
            var path = Path.Combine(Path.GetTempPath(), "jalvotor-fw-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
