/*
 * Reads Assetto Corsa EVO's physics shared memory on a dedicated background thread paced by a
 * PreciseTicker at 5 ms, and publishes brake, speed and an ABS flag. Start creates the ticker and
 * the thread. PollLoop waits on the ticker and calls Poll, which opens the read-only view if
 * needed, reads three floats at fixed offsets, raises speed and brake on every tick, and raises
 * ABS only on change. Stop clears the running flag, stops the ticker, waits up to a second for the
 * thread, then closes the map under the same lock Poll holds. A failed open or read sends one
 * zeroed, ABS-off update and closes the map so the next tick retries.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace IxnoRia
{
    internal sealed class AssettoCorsaEvoReader : ISimTelemetryReader, IDisposable
    {
        private const string MemoryMapName = "Local\\acevo_pmf_physics";
        /// <summary>
        /// IsSimRunning looks for any process with this name; a lookup failure counts as not
        /// running, and every returned Process is disposed.
        /// </summary>
        private const string ProcessName = "AssettoCorsaEVO";

        // SPageFilePhysics layout from Assetto Corsa EVO's PMF shared memory.
        private const int BrakeOffset = 8;
        private const int SpeedKmhOffset = 28;
        /// <summary>
        /// Here the float is read as a flag: above 0.5 is active. So 1.0 reads true, 0.0 reads
        /// false, and NaN reads false because NaN never compares greater.
        /// </summary>
        private const int AbsActiveOffset = 252;
        private const float AbsActiveThreshold = 0.5f;
        /// <summary>
        /// If ticks arrive at this interval, the page is read about 200 times a second.
        /// </summary>
        private const int PollIntervalMilliseconds = 5;

        private readonly object _sync = new object();

        private MemoryMappedFile _memoryMap;
        private MemoryMappedViewAccessor _accessor;
        private Thread _pollThread;
        private PreciseTicker _ticker;
        /// <summary>
        /// The poll thread reads this flag outside the lock in its loop condition, so volatile
        /// makes Stop's write visible without locking.
        /// </summary>
        private volatile bool _running;
        private bool _lastAbsActive;
        private bool _hadTelemetry;

        public string SimName
        {
            get { return "Assetto Corsa EVO"; }
        }

        public event Action<bool> AbsActiveChanged;
        public event Action<float> SpeedChanged;
        public event Action<float> BrakeChanged;

        public bool IsSimRunning()
        {
            Process[] processes = null;

            try
            {
                processes = Process.GetProcessesByName(ProcessName);
                return processes.Length > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (processes != null)
                {
                    foreach (Process process in processes)
                    {
                        process.Dispose();
                    }
                }
            }
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_pollThread != null)
                {
                    return;
                }

                ResetState();
                // The ticker is created and _running set before the thread starts, so PollLoop
                // always finds a ticker and does not exit on its first test.
                _ticker = new PreciseTicker(PollIntervalMilliseconds);
                _running = true;
                _pollThread = new Thread(PollLoop);
                // As a background thread it does not keep the process alive if Stop is never
                // called.
                _pollThread.IsBackground = true;
                _pollThread.Name = "Assetto Corsa EVO telemetry";
                _pollThread.Start();
            }
        }

        public void Stop()
        {
            Thread pollThread;
            PreciseTicker ticker;

            lock (_sync)
            {
                pollThread = _pollThread;
                ticker = _ticker;
                _pollThread = null;
                _running = false;
            }

            // The ticker is stopped outside the lock and before the join. The join waits at most
            // 1000 ms; after that Stop goes on to dispose the ticker and close the map either way.
            if (ticker != null)
            {
                ticker.Stop();
            }

            if (pollThread != null)
            {
                pollThread.Join(1000);
            }

            // Disposal happens under the lock so it cannot overlap a Poll that is still reading
            // the view.
            lock (_sync)
            {
                if (ticker != null)
                {
                    ticker.Dispose();
                }
                _ticker = null;
                CloseMemoryMap();
                ResetState();
            }
        }

        private void PollLoop()
        {
            // The ticker is captured once, so the loop keeps using this instance even after Stop
            // sets the field to null.
            PreciseTicker ticker = _ticker;

            if (ticker == null)
            {
                return;
            }

            // The loop ends as soon as _running is cleared or WaitForTick returns false.
            while (_running && ticker.WaitForTick())
            {
                Poll();
            }
        }

        private void Poll()
        {
            lock (_sync)
            {
                // A tick can pass the loop test just before Stop clears _running. Re-checking
                // under the lock stops that late poll from reopening the map after Stop has closed
                // it.
                if (!_running)
                {
                    return;
                }

                try
                {
                    OpenMemoryMapIfNeeded();

                    if (_accessor == null)
                    {
                        return;
                    }

                    // Brake is clamped to 0..1 and then sent as a percentage, so 0.75 becomes 75.
                    float brake = Clamp(_accessor.ReadSingle(BrakeOffset), 0.0f, 1.0f);
                    float speedKmh = ClampNonNegative(_accessor.ReadSingle(SpeedKmhOffset));
                    bool absActive = _accessor.ReadSingle(AbsActiveOffset) > AbsActiveThreshold;

                    _hadTelemetry = true;

                    Action<float> speedChanged = SpeedChanged;
                    if (speedChanged != null)
                    {
                        speedChanged(speedKmh);
                    }

                    Action<float> brakeChanged = BrakeChanged;
                    if (brakeChanged != null)
                    {
                        brakeChanged(brake * 100.0f);
                    }

                    // ABS is raised after speed and brake, and only when it differs from the last
                    // value sent.
                    PublishAbsState(absActive);
                }
                catch
                {
                    // If the game has not created the map yet, OpenExisting throws and control
                    // lands here. The disconnect update goes out only once, because
                    // PublishDisconnectedState clears _hadTelemetry.
                    PublishDisconnectedState();
                    CloseMemoryMap();
                }
            }
        }

        private void OpenMemoryMapIfNeeded()
        {
            if (_memoryMap != null)
            {
                return;
            }

            _memoryMap = MemoryMappedFile.OpenExisting(MemoryMapName, MemoryMappedFileRights.Read);
            _accessor = _memoryMap.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        }

        private void PublishAbsState(bool active)
        {
            if (active == _lastAbsActive)
            {
                return;
            }

            _lastAbsActive = active;

            Action<bool> handler = AbsActiveChanged;
            if (handler != null)
            {
                handler(active);
            }
        }

        private void PublishDisconnectedState()
        {
            // Returns when nothing has been published since the last reset, so repeated failures
            // while the game is closed stay silent.
            if (!_hadTelemetry && !_lastAbsActive)
            {
                return;
            }

            _hadTelemetry = false;
            PublishAbsState(false);

            Action<float> speedChanged = SpeedChanged;
            if (speedChanged != null)
            {
                speedChanged(0.0f);
            }

            Action<float> brakeChanged = BrakeChanged;
            if (brakeChanged != null)
            {
                brakeChanged(0.0f);
            }
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            // NaN and infinities fall to the minimum, so a non-finite brake value reads as 0.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return minimum;
            }

            if (value < minimum)
            {
                return minimum;
            }

            if (value > maximum)
            {
                return maximum;
            }

            return value;
        }

        private static float ClampNonNegative(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.0f)
            {
                return 0.0f;
            }

            return value;
        }

        private void ResetState()
        {
            _lastAbsActive = false;
            _hadTelemetry = false;
        }

        private void CloseMemoryMap()
        {
            if (_accessor != null)
            {
                _accessor.Dispose();
                _accessor = null;
            }

            if (_memoryMap != null)
            {
                _memoryMap.Dispose();
                _memoryMap = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
