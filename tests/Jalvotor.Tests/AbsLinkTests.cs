/*
 * Drives AbsLinkDevice against an AbsLinkBoard plugged into a fresh StubDeviceList, which each
 * test installs as the static HidDeviceConnection.DeviceList. One test opens a board, reads its
 * firmware version and forwards an ABS command. The other checks that a board built with a
 * different marker is refused on later opens while it stays plugged, and accepted again once a
 * scan has found it gone. The "HID bus" collection runs these tests one at a time, since they all
 * replace the same static list.
 */
using IxnoRia.Device;
using Stubs.Hid;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("HID bus")]
    public sealed class AbsLinkTests
    {
        [Fact]
        public void OpensReadsVersionAndForwardsAbsCommands()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new AbsLinkBoard(FirmwareUpdaterTests.AbsLinkImage(3, 7, 1, 1)));

            string status;
            using (var device = AbsLinkDevice.TryOpen(out status))
            {
                Assert.True(device != null, status);
                string version = null;
                // The version is polled rather than read once, and an image built as major 3,
                // serial 7 must read back as "3.7".
                ChronoTests.WaitUntil(() => device.TryGetFirmwareVersion(out version));
                Assert.Equal("3.7", version);
                Assert.True(device.SendAbsCommand(35, 80));
                Assert.Equal(80, board.AbsValue(35));
            }
        }

        [Fact]
        public void WrongMarkerIsRefusedWhileTheFirmwareStaysPlugged()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new AbsLinkBoard(FirmwareUpdaterTests.AbsLinkImage(3, 7, 1, 1), marker: 0xC6));

            string status;
            using (var device = AbsLinkDevice.TryOpen(out status))
            {
                // With the wrong marker TryOpen still hands back a device, since the using block
                // dereferences it, but that device soon reports itself disconnected; the next
                // TryOpen then returns null although the board is still plugged.
                ChronoTests.WaitUntil(() => !device.IsConnected);
            }
            Assert.Null(AbsLinkDevice.TryOpen(out status));

            // A scan that finds the application gone clears the verdict.
            board.Unplug();
            // With the board unplugged the scan finds nothing, and this empty scan is what lets
            // the newly plugged board with the default marker open below.
            Assert.Null(AbsLinkDevice.TryOpen(out status));
            bus.Plug(new AbsLinkBoard(FirmwareUpdaterTests.AbsLinkImage(3, 7, 1, 1)));
            using (var device = AbsLinkDevice.TryOpen(out status))
            {
                Assert.NotNull(device);
            }
        }
    }
}
