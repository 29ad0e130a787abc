/*
 * Tests HandbrakeDevice against HandbrakeBoard under both protocols. A modern board shows axis and
 * LED edits while the session is still open. On a legacy board, edits survive a reopen only when
 * command 6 follows them, as the second test shows across three separate opens. The third test
 * checks that TryOpen returns null for a modern board of model 2 and for a legacy board reporting
 * firmware 15003. Each board sits on its own fresh StubDeviceList, installed as the static
 * HidDeviceConnection.DeviceList.
 */
using System;
using IxnoRia.Device;
using Stubs.Hid;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("HID bus")]
    public sealed class HandbrakeTests
    {
        [Fact]
        public void ModernBoardShowsItsLeverAndSettingsAndTakesLedEdits()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new HandbrakeBoard());
            // On the modern protocol, position 40000 reads back unchanged through GetAxisValue(1).
            board.Position = 40000;
            string status;
            using (var device = HandbrakeDevice.TryOpen(out status))
            {
                Assert.True(device != null, status);
                Assert.True(device.UsesModernProtocol);
                ChronoTests.WaitUntil(() => device.GetAxisValue(1) == 40000);
                byte start, end, c1, c2, c3, c4, filter;
                Assert.True(device.TryGetSettings(1, out start, out end, out c1, out c2, out c3, out c4, out filter));
                // A fresh board reports start 0, end 0 and filter 1.
                Assert.Equal(new byte[] { 0, 0, 1 }, new[] { start, end, filter });
                bool enabled;
                byte brightness, red, green, blue;
                Assert.True(device.TryGetLedSettings(out enabled, out brightness, out red, out green, out blue));
                // The LED starts enabled, at brightness 50, red 255 and green 0; blue is not
                // checked.
                Assert.Equal(new byte[] { 1, 50, 255, 0 }, new[] { (byte)(enabled ? 1 : 0), brightness, red, green });

                // As the waits below prove, command 34 sets red, command 35 sets green and command
                // 4 sets the end value.
                Assert.True(device.SendAxisCommand(1, 34, 10));
                Assert.True(device.SendAxisCommand(1, 35, 20));
                Assert.True(device.SendAxisCommand(1, 4, 15));
                ChronoTests.WaitUntil(() => device.TryGetLedSettings(out enabled, out brightness, out red, out green, out blue) && red == 10 && green == 20);
                ChronoTests.WaitUntil(() => device.TryGetSettings(1, out start, out end, out c1, out c2, out c3, out c4, out filter) && end == 15);
            }
        }

        [Fact]
        public void LegacyBoardGetsLedAndDeadZonesOnlyWithSave()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new HandbrakeBoard(legacy: true));
            // On the legacy board, position 32767 reads back as 65535, whereas the modern board's
            // 40000 came back unchanged.
            board.Position = 32767;
            string status;
            byte start, end, c1, c2, c3, c4, filter, brightness, red, green, blue;
            bool enabled;
            using (var device = HandbrakeDevice.TryOpen(out status))
            {
                Assert.True(device != null, status);
                Assert.False(device.UsesModernProtocol);
                ChronoTests.WaitUntil(() => device.GetAxisValue(1) == 65535);
                Assert.True(device.TryGetSettings(1, out start, out end, out c1, out c2, out c3, out c4, out filter));
                Assert.Equal(new byte[] { 0, 0, 1 }, new[] { start, end, filter });
                Assert.True(device.TryGetLedSettings(out enabled, out brightness, out red, out green, out blue));
                Assert.True(enabled);
                Assert.Equal(255, red);
                Assert.Equal(50, brightness);

                Assert.True(device.SendAxisCommand(1, 3, 10));
                Assert.True(device.SendAxisCommand(1, 34, 0));
                Assert.True(device.SendAxisCommand(1, 32, 0));
                device.TryGetSettings(1, out start, out end, out c1, out c2, out c3, out c4, out filter);
                // Within the session that made the edit, start already reads 10.
                Assert.Equal(10, start);
            }
            using (var device = HandbrakeDevice.TryOpen(out status))
            {
                Assert.True(device != null, status);
                device.TryGetSettings(1, out start, out end, out c1, out c2, out c3, out c4, out filter);
                device.TryGetLedSettings(out enabled, out brightness, out red, out green, out blue);
                // After reopening without command 6, start is back to 0 and the LED is still on
                // and red, so the first session's edits were lost.
                Assert.Equal(0, start);
                Assert.True(enabled);
                Assert.Equal(255, red);

                Assert.True(device.SendAxisCommand(1, 3, 10));
                Assert.True(device.SendAxisCommand(1, 34, 0));
                Assert.True(device.SendAxisCommand(1, 32, 0));
                // The only difference from the first session is command 6; after it, the third
                // open sees start 10, the LED off and red 0.
                Assert.True(device.SendAxisCommand(1, 6, 0));
            }
            using (var device = HandbrakeDevice.TryOpen(out status))
            {
                Assert.True(device != null, status);
                device.TryGetSettings(1, out start, out end, out c1, out c2, out c3, out c4, out filter);
                device.TryGetLedSettings(out enabled, out brightness, out red, out green, out blue);
                Assert.Equal(10, start);
                Assert.False(enabled);
                Assert.Equal(0, red);
            }
        }

        [Fact]
        public void RefusesWrongModernModelAndOldLegacyFirmware()
        {
            // Each board gets its own bus because TryOpen scans whichever list is installed at the
            // time.
            foreach (var board in new[] { new HandbrakeBoard(model: 2), new HandbrakeBoard(legacy: true, legacyFirmware: 15003) })
            {
                var bus = new StubDeviceList();
                HidDeviceConnection.DeviceList = bus;
                bus.Plug(board);
                string status;
                Assert.Null(HandbrakeDevice.TryOpen(out status));
            }
        }
    }
}
