/*
 * Polls Assetto Corsa's physics shared memory every 30 ms from a thread-pool timer and turns
 * brake, speed, per-wheel slip and ABS level into events. Start and Stop create and dispose the
 * timer. Each poll opens the read-only view if it is not open, reads raw floats at fixed byte
 * offsets, raises speed and brake on every tick, and raises ABS only when it changes. The map, the
 * view and the last published flags are shared between timer callbacks and Stop under one lock.
 * When an open or a read fails, listeners get one zeroed, ABS-off update and the map is closed so
 * the next tick opens it again.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace IxnoRia
{
    internal sealed class AssettoCorsaReader : ISimTelemetryReader, IDisposable
    {
        /// <summary>
        /// The page is opened by name with read rights only, so the game must have created it
        /// first; until then every poll's open attempt throws and Poll's catch absorbs it.
        /// </summary>
        private const string MemoryMapName = "Local\\acpmf_physics";
        private const string ProcessName = "acs";

        // SPageFilePhysics layout from Assetto Corsa's public shared memory API.
        private const int BrakeOffset = 8;
        /// <summary>
        /// These are byte positions of 4-byte floats in the page: brake at 8, speed at 28, and the
        /// four wheel slips at 56, 60, 64 and 68.
        /// </summary>
        private const int SpeedKmhOffset = 28;
        private const int WheelSlipOffset = 56;
        private const int WheelCount = 4;
        /// <summary>
        /// This float is treated as an ABS level, not an on/off flag, so Poll reports ABS active
        /// only when speed, brake and wheel slip also pass their gates.
        /// </summary>
        private const int AbsLevelOffset = 252;

        /// <summary>
        /// All four gates must pass. For example, level 1, 80 km/h, brake 0.50 and highest slip
        /// 1.20 reports active, while the same input at 15 km/h or with slip 1.05 reports inactive.
        /// </summary>
        private const float SlipThreshold = 1.10f;
        private const float MinimumReliableSpeedKmh = 20.0f;
        private const float MinimumBrakeInput = 0.03f;

        /// <summary>
        /// Timer callbacks can overlap when a poll takes longer than 30 ms, so this lock serialises
        /// them with each other and with Start and Stop.
        /// </summary>
        private readonly object _sync = new object();

        private MemoryMappedFile _memoryMap;
        private MemoryMappedViewAccessor _accessor;
        private Timer _pollTimer;
        /// <summary>
        /// Holds the last ABS value sent so that only changes are raised; _hadTelemetry records
        /// that a successful read has been published since the last reset.
        /// </summary>
        private bool _lastAbsActive;
        private bool _hadTelemetry;

        public string SimName
        {
            get { return "Assetto Corsa"; }
        }

        public event Action<bool> AbsActiveChanged;
        public event Action<float> SpeedChanged;
        public event Action<float> BrakeChanged;

        /// <summary>
        /// Any failure while listing processes counts as not running, and each returned Process is
        /// disposed in finally because each one holds an OS handle.
        /// </summary>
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
                if (_pollTimer != null)
                {
                    return;
                }

                ResetState();
                // Due time 0 runs the first poll at once, then every 30 ms on a thread-pool
                // thread; a second Start while the timer exists does nothing.
                _pollTimer = new Timer(Poll, null, 0, 30);
            }
        }

        public void Stop()
        {
            Timer pollTimer;

            lock (_sync)
            {
                // The timer is swapped out under the lock but disposed outside it, so a callback
                // already waiting on the lock is not held up; a callback that runs after this sees
                // a null timer and returns.
                pollTimer = _pollTimer;
                _pollTimer = null;
            }

            if (pollTimer != null)
            {
                pollTimer.Dispose();
            }

            lock (_sync)
            {
                // The map is closed only under the lock, so no poll can be reading the view while
                // it is disposed. Stop raises no disconnect events; it only clears the flags.
                CloseMemoryMap();
                ResetState();
            }
        }

        private void Poll(object state)
        {
            lock (_sync)
            {
                if (_pollTimer == null)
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

                    // Brake arrives as 0..1 and is clamped to that range; it is published below as
                    // a percentage, so 0.42 becomes 42.
                    float brake = Clamp(_accessor.ReadSingle(BrakeOffset), 0.0f, 1.0f);
                    float speedKmh = ClampNonNegative(_accessor.ReadSingle(SpeedKmhOffset));
                    float absLevel = ClampNonNegative(_accessor.ReadSingle(AbsLevelOffset));
                    float maximumWheelSlip = ReadMaximumWheelSlip();
                    bool absActive =
                        absLevel > 0.01f &&
                        speedKmh > MinimumReliableSpeedKmh &&
                        brake > MinimumBrakeInput &&
                        maximumWheelSlip > SlipThreshold;

                    _hadTelemetry = true;

                    // Handlers run on the timer thread while _sync is still held. The delegate is
                    // copied first so an unsubscribe between the null test and the call cannot
                    // null it.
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
                    // Any open or read failure ends up here, for example OpenExisting not finding
                    // the map once the game has exited; closing the map lets the next tick open a
                    // fresh one.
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

        private float ReadMaximumWheelSlip()
        {
            float maximum = 0.0f;

            for (int index = 0; index < WheelCount; index++)
            {
                // Negative, NaN and infinite slips count as 0, so if no wheel has a valid value
                // the maximum stays 0 and fails the 1.10 gate.
                float wheelSlip = ClampNonNegative(
                    _accessor.ReadSingle(WheelSlipOffset + (index * 4))
                );

                if (wheelSlip > maximum)
                {
                    maximum = wheelSlip;
                }
            }

            return maximum;
        }

        private void PublishAbsState(bool active)
        {
            // Only transitions are published; repeated true or false readings every 30 ms raise
            // nothing.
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
            // The first failure clears both flags, so later failed polls while the game stays
            // closed return here instead of sending zeros every tick. ABS false goes out before
            // the zeroed speed and brake.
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
            // Non-finite input returns the minimum, so even a +Infinity brake reads as 0, not 1.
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
