/*
 * Paces a reader's poll thread at a fixed interval of a few milliseconds. Ticks fall on a
 * Stopwatch schedule (start plus n intervals); a waiter that falls more than one interval behind
 * starts a fresh schedule from now instead of receiving a burst of late ticks. While the ticker
 * lives it raises the system timer resolution to 1 ms, without which waits of 2 or 5 ms would
 * round up to the default timer period. Stop wakes a waiting WaitForTick, which then returns
 * false, as does every later call; Dispose also restores the timer resolution.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxnoRia
{
    internal sealed class PreciseTicker : IDisposable
    {
        private const uint TimerResolutionMilliseconds = 1;

        private readonly long _intervalTicks;
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);
        private readonly bool _timerResolutionRaised;
        private long _nextTick;
        private volatile bool _stopped;
        private bool _disposed;

        public PreciseTicker(int milliseconds)
        {
            _intervalTicks = Math.Max(1, (Stopwatch.Frequency * milliseconds) / 1000);
            _nextTick = Stopwatch.GetTimestamp() + _intervalTicks;
            _timerResolutionRaised = timeBeginPeriod(TimerResolutionMilliseconds) == 0;
        }

        /// <summary>
        /// Blocks until the next tick and returns true, or returns false once Stop or Dispose has
        /// been called. Meant for one waiting thread.
        /// </summary>
        public bool WaitForTick()
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                long next = _nextTick;

                if (now - next > _intervalTicks)
                {
                    next = now;
                }

                while (!_stopped)
                {
                    long remaining = next - Stopwatch.GetTimestamp();

                    if (remaining <= 0)
                    {
                        _nextTick = next + _intervalTicks;
                        return true;
                    }

                    // Rounded up to whole milliseconds so the wait never spins with a zero timeout.
                    int waitMilliseconds = (int)(((remaining * 1000) + Stopwatch.Frequency - 1) / Stopwatch.Frequency);

                    if (_stopRequested.WaitOne(waitMilliseconds))
                    {
                        return false;
                    }
                }

                return false;
            }
            catch
            {
                // A wait on the event after Dispose throws ObjectDisposedException; it counts as
                // stopped.
                return false;
            }
        }

        public void Stop()
        {
            _stopped = true;

            try
            {
                _stopRequested.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            Stop();

            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_timerResolutionRaised)
            {
                timeEndPeriod(TimerResolutionMilliseconds);
            }

            _stopRequested.Dispose();
        }

        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);

        [DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint period);
    }
}
