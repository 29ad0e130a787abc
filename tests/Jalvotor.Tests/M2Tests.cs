/*
 * Tests open pedal devices through a stub HID bus. Each test builds a StubDeviceList, installs it
 * as HidDeviceConnection.DeviceList, plugs in a simulated M2Board with chosen axis values, and
 * then calls M2PedalsDevice.TryOpen. The first two tests cover the modern and legacy protocols:
 * reading axes, the firmware version and per-axis settings, and sending edits. The third checks
 * that an unsuitable board makes TryOpen return null. DeviceList is a static slot, so the class
 * joins the "HID bus" collection to keep these tests from running alongside each other.
 */
using System;
using System.Threading;
using IxnoRia.Device;
using Stubs.Hid;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("HID bus")]
    public sealed class M2Tests
    {
        [Fact]
        public void ModernBoardShowsItsAxesAndSettingsAndTakesAnEdit()
        {
            var bus = new StubDeviceList();
            // The bus is static and global, so it must be installed before TryOpen looks for a
            // board.
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new M2Board());
            board.Axes[1] = 30000;
            string status;
            using (var device = M2PedalsDevice.TryOpen(out status))
            {
                // Passing status as the message makes a failed open report its reason.
                Assert.True(device != null, status);
                Assert.True(device.UsesModernProtocol);
                // Axis values arrive asynchronously, so the test polls rather than reading once.
                ChronoTests.WaitUntil(() => device.GetAxisValue(1) == 30000);
                string version;
                Assert.True(device.TryGetFirmwareVersion(out version));
                Assert.Equal("1.4.2.07", version);

                byte start, end, c1, c2, c3, c4, filter;
                Assert.True(device.TryGetSettings(2, out start, out end, out c1, out c2, out c3, out c4, out filter));
                // These are the stub's defaults: no dead zones, curve points 20/40/60/80 and
                // filter 1.
                Assert.Equal(new byte[] { 0, 0, 20, 40, 60, 80, 1 }, new[] { start, end, c1, c2, c3, c4, filter });

                // The wait below shows command 3 setting start and command 17 setting c2, both on
                // axis 2.
                Assert.True(device.SendAxisCommand(2, 3, 10));
                Assert.True(device.SendAxisCommand(2, 17, 55));
                // On a modern board the edits show up without any save; the read is retried until
                // both have landed.
                ChronoTests.WaitUntil(() => device.TryGetSettings(2, out start, out end, out c1, out c2, out c3, out c4, out filter) && start == 10 && c2 == 55);
            }
        }

        [Fact]
        public void LegacyBoardKeepsDeadZonesLocalUntilSaved()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new M2Board(legacy: true));
            board.Axes[0] = 16000;
            // The legacy raw value 32767 is read back below as 65535, which is the full 16-bit
            // range.
            board.Axes[1] = 32767;
            string status;
            using (var device = M2PedalsDevice.TryOpen(out status))
            {
                Assert.True(device != null, status);
                Assert.False(device.UsesModernProtocol);
                ChronoTests.WaitUntil(() => device.GetAxisValue(1) == 65535);
                byte start, end, c1, c2, c3, c4, filter;
                Assert.True(device.TryGetSettings(0, out start, out end, out c1, out c2, out c3, out c4, out filter));
                Assert.Equal(new byte[] { 0, 0, 20, 40, 60, 80, 1 }, new[] { start, end, c1, c2, c3, c4, filter });
                // Baseline taken before any dead-zone edit, to compare against after the edit and
                // after the save.
                ushort curveInput = device.GetCurveInput(0);

                // The board maps the pedal through its stored dead zones: only a save moves it.
                Assert.True(device.SendAxisCommand(0, 3, 10));
                device.TryGetSettings(0, out start, out end, out c1, out c2, out c3, out c4, out filter);
                Assert.Equal(10, start);
                // The pause gives a wrongly applied edit time to reach the curve input before the
                // comparison.
                Thread.Sleep(50);
                Assert.Equal(curveInput, device.GetCurveInput(0));

                // Command 6 is the save; the raised start dead zone then pulls axis 0's curve
                // input down by more than 1000.
                Assert.True(device.SendAxisCommand(0, 6, 0));
                ChronoTests.WaitUntil(() => device.GetCurveInput(0) < curveInput - 1000);
                Assert.True(device.TryGetSettings(0, out start, out end, out c1, out c2, out c3, out c4, out filter));
                Assert.Equal(10, start);
            }
        }

        [Fact]
        public void RefusesWrongModernModelOrVersionAndOldLegacyFirmware()
        {
            // Each board gets its own fresh bus, so TryOpen sees only that one board and must
            // refuse it.
            foreach (var board in new[] { new M2Board(model: 3), new M2Board(protocolVersion: 6), new M2Board(legacy: true, legacyFirmware: 26150) })
            {
                var bus = new StubDeviceList();
                HidDeviceConnection.DeviceList = bus;
                bus.Plug(board);
                string status;
                Assert.Null(M2PedalsDevice.TryOpen(out status));
            }
        }
    }
}
