/*
 * Exercises ChronoPedalsDevice against a ChronoBoard on the stub HID bus. It covers raw and scaled
 * axis values, brake force, firmware version, ABS status and per-axis settings, then setting, ABS
 * and reset commands. It also covers refusing a board with model id 2 and losing the connection
 * when a board is unplugged. WaitUntil, which the other device tests reuse, polls for up to two
 * seconds because values show up some time after the call that causes them. Settings flattens
 * TryGetSettings into a single array so it can be compared in one assert.
 */
using System;
using System.Threading;
using IxnoRia.Device;
using Stubs.Hid;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("HID bus")]
    public sealed class ChronoTests
    {
        [Fact]
        public void OpensShowsLiveAxesAndSettingsAndSendsEdits()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var board = bus.Plug(new ChronoBoard());
            board.AbsPower = true;
            // Press(1, 30000) puts axis 1 at raw 30000, the value the first wait expects to read
            // back.
            board.Press(1, 30000);

            string status;
            using (var device = ChronoPedalsDevice.TryOpen(out status))
            {
                Assert.True(device != null, status);
                int samples = 0;
                // The handler counts with Interlocked, and the final check reads the count with
                // Volatile.Read, so increments made on whatever thread raises the event are seen.
                device.TelemetrySampleReceived += (ticks, throttle, brake, clutch) => Interlocked.Increment(ref samples);
                ushort raw;
                WaitUntil(() => device.TryGetRawAxisValue(1, out raw) && raw == 30000);
                Assert.Equal(30000, device.GetAxisValue(1));
                ushort current, full;
                Assert.True(device.TryGetBrakeForce(out current, out full));
                // In this state the board reports 750 as the current brake force; the full value
                // is not checked.
                Assert.Equal(750, current);
                string version;
                Assert.True(device.TryGetFirmwareVersion(out version));
                Assert.Equal("1.4.2.07", version);
                bool power, shaker;
                Assert.True(device.TryGetAbsStatus(out power, out shaker));
                Assert.True(power);
                Assert.False(shaker);
                // Axis 1 starts as start 0, end 0, curve points 20, 40, 60, 80 and filter 0, in
                // TryGetSettings order.
                Assert.Equal(new byte[] { 0, 0, 20, 40, 60, 80, 0 }, Settings(device, 1));

                Assert.True(device.SendAxisCommand(1, 3, 10));
                Assert.True(device.SendAxisCommand(1, 17, 55));
                // As this wait proves, command 3 changes start (index 0) and command 17 changes
                // the second curve byte (index 3).
                WaitUntil(() => Settings(device, 1)[0] == 10 && Settings(device, 1)[3] == 55);
                Assert.True(device.SendAbsCommand(35, 70));
                Assert.Equal(70, board.AbsValue(35));
                Assert.True(device.ResetAllPedals());
                // ResetAllPedals brings start back to 0, undoing the command 3 edit.
                WaitUntil(() => Settings(device, 1)[0] == 0);
                Assert.True(Volatile.Read(ref samples) > 0);
            }
        }

        [Fact]
        public void WrongModelIsRefusedAndVanishedBoardDisconnects()
        {
            var bus = new StubDeviceList();
            HidDeviceConnection.DeviceList = bus;
            var other = bus.Plug(new ChronoBoard(modelId: 2));
            string status;
            // A board with modelId 2 is refused with null; unplugging it leaves the next board
            // alone on the bus.
            Assert.Null(ChronoPedalsDevice.TryOpen(out status));
            other.Unplug();

            var board = bus.Plug(new ChronoBoard());
            using (var device = ChronoPedalsDevice.TryOpen(out status))
            {
                Assert.NotNull(device);
                board.Unplug();
                // The device notices the unplug by itself, and afterwards a command returns false
                // instead of throwing.
                WaitUntil(() => !device.IsConnected);
                Assert.False(device.SendAxisCommand(0, 3, 5));
            }
        }

        /// <summary>
        /// Polls every 5 ms until the deadline, then evaluates the condition once more inside an
        /// assert, so a timeout fails the test and a state reached right at the deadline still
        /// passes.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(2);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(5);
            Assert.True(condition());
        }

        /// <summary>
        /// Returns start, end, c1–c4 and filter in that order, and asserts that the read succeeded.
        /// </summary>
        private static byte[] Settings(IJalvotorPedalsDevice device, int axis)
        {
            byte start, end, c1, c2, c3, c4, filter;
            Assert.True(device.TryGetSettings(axis, out start, out end, out c1, out c2, out c3, out c4, out filter));
            return new[] { start, end, c1, c2, c3, c4, filter };
        }
    }
}
