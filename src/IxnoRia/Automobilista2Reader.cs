/*
 * Reads Automobilista 2's shared memory on a background thread paced by a PreciseTicker at 5 ms,
 * and publishes brake, speed and the anti-lock flag. Start creates the ticker and the thread, and
 * PollLoop calls Poll on each tick. Poll opens the read-only view if needed; while the game state
 * says a session is being driven it raises speed and brake on every tick and ABS only on change,
 * and in menus or loading screens it sends one zeroed, ABS-off update. Stop and Poll share one
 * lock. A failed open or read sends the same single update and closes the map so the next tick
 * retries.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace IxnoRia
{
    internal sealed class Automobilista2Reader : ISimTelemetryReader, IDisposable
    {
        private const string MemoryMapName = "$pcars2$";

        // Shared memory layout published by the game (the pcars2 shared-memory format).
        private const int GameStateOffset = 8;
        /// <summary>
        /// mGameState value for a session being driven; other values are menus, pause or loading.
        /// </summary>
        private const uint GameStatePlaying = 2;
        /// <summary>
        /// Speed is a float in metres per second, brake a float 0..1, and the anti-lock flag one
        /// bool byte.
        /// </summary>
        private const int SpeedOffset = 6848;
        private const int BrakeOffset = 6860;
        private const int AntiLockActiveOffset = 6888;
        private const float MetresPerSecondToKmh = 3.6f;
        private const int PollIntervalMilliseconds = 5;

        /// <summary>
        /// Either name counts as the game running; names are checked in order and the first match
        /// ends the search.
        /// </summary>
        private static readonly string[] ProcessNames = new string[]
        {
            "AMS2AVX",
            "AMS2"
        };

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
            get { return "Automobilista 2"; }
        }

        public event Action<bool> AbsActiveChanged;
        public event Action<float> SpeedChanged;
        public event Action<float> BrakeChanged;

        public bool IsSimRunning()
        {
            for (int index = 0; index < ProcessNames.Length; index++)
            {
                if (IsProcessRunning(ProcessNames[index]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each lookup fails quietly: an exception returns false, and every returned Process is
        /// disposed in finally.
        /// </summary>
        private static bool IsProcessRunning(string name)
        {
            Process[] processes = null;

            try
            {
                processes = Process.GetProcessesByName(name);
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
                // The ticker and _running are set before the thread starts, so PollLoop finds a
                // ticker and does not exit on its first test.
                _ticker = new PreciseTicker(PollIntervalMilliseconds);
                _running = true;
                _pollThread = new Thread(PollLoop);
                _pollThread.IsBackground = true;
                _pollThread.Name = "Automobilista 2 telemetry";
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

            // The ticker is stopped outside the lock and before the join. The join is capped at
            // 1000 ms, after which Stop disposes the ticker and closes the map either way.
            if (ticker != null)
            {
                ticker.Stop();
            }

            if (pollThread != null)
            {
                pollThread.Join(1000);
            }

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
            // The ticker is captured once, so the loop keeps using this instance after Stop sets
            // the field to null.
            PreciseTicker ticker = _ticker;

            if (ticker == null)
            {
                return;
            }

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
                // under the lock stops that poll from reopening the map after Stop has closed it.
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

                    if (_accessor.ReadUInt32(GameStateOffset) != GameStatePlaying)
                    {
                        // The map stays open; the values in it are not live until play resumes.
                        PublishDisconnectedState();
                        return;
                    }

                    // Brake is clamped to 0..1 and then sent as a percentage, so 0.6 becomes 60;
                    // speed is converted to km/h, so 25 m/s becomes 90.
                    float brake = Clamp(_accessor.ReadSingle(BrakeOffset), 0.0f, 1.0f);
                    float speedKmh = ClampNonNegative(_accessor.ReadSingle(SpeedOffset) * MetresPerSecondToKmh);
                    bool absActive = _accessor.ReadByte(AntiLockActiveOffset) != 0;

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

                    PublishAbsState(absActive);
                }
                catch
                {
                    // If the map does not exist, OpenExisting throws and control lands here. The
                    // disconnect update is sent only once, and closing the map lets the next tick
                    // try a fresh open.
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
            // Offset 0 with size 0 maps the view over the whole page from its start.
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
            // or menu ticks stay silent.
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
