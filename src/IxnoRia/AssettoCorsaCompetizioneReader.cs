/*
 * Reads Assetto Corsa Competizione's physics shared memory on a background thread paced by a
 * PreciseTicker at 2 ms, and publishes brake, speed and an ABS flag. The byte offsets are not
 * hard-coded; they are taken once from the nested SPageFilePhysics struct with Marshal.OffsetOf,
 * so the struct's field order sets the position of every read. Start creates the ticker and the
 * thread, and PollLoop calls Poll on each tick. Poll opens the read-only view if needed, raises
 * speed and brake on every tick, and raises ABS only on change. Stop and Poll share one lock. A
 * failed open or read sends a single zeroed, ABS-off update and closes the map so the next tick
 * retries.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxnoRia
{
    internal sealed class AssettoCorsaCompetizioneReader : ISimTelemetryReader, IDisposable
    {
        /// <summary>
        /// The name matches the one AssettoCorsaReader opens; the two readers differ in which
        /// processes IsSimRunning looks for.
        /// </summary>
        private const string MemoryMapName = "Local\\acpmf_physics";

        // SPageFilePhysics (packetId is the first field, so offsets match AC1).
        private static readonly int BrakeOffset = (int)Marshal.OffsetOf(typeof(SPageFilePhysics), "brake");
        /// <summary>
        /// These offsets are computed when the type is initialised. In the struct, packetId, gas,
        /// brake, fuel, gear, rpm and steerAngle are 4 bytes each, so brake sits at 8 and speedKmh
        /// at 28. Each string must match a field name exactly, or OffsetOf throws and type
        /// initialisation fails.
        /// </summary>
        private static readonly int SpeedKmhOffset = (int)Marshal.OffsetOf(typeof(SPageFilePhysics), "speedKmh");
        /// <summary>
        /// abs works out to 252. speedKmh ends at 32; the two 3-float arrays reach 56; nine 4-float
        /// arrays add 144 to reach 200; six floats reach 224; carDamage's five floats reach 244;
        /// two ints reach 252.
        /// </summary>
        private static readonly int AbsOffset = (int)Marshal.OffsetOf(typeof(SPageFilePhysics), "abs");
        private const float AbsActiveThreshold = 0.5f;
        /// <summary>
        /// This is the shortest interval of the three readers, aiming at about 500 reads a second.
        /// </summary>
        private const int PollIntervalMilliseconds = 2;

        /// <summary>
        /// Either name counts as the game running; names are checked in order and the first match
        /// ends the search.
        /// </summary>
        private static readonly string[] ProcessNames = new string[]
        {
            "AC2-Win64-Shipping",
            "acc"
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
            get { return "Assetto Corsa Competizione"; }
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
                _pollThread.Name = "Assetto Corsa Competizione telemetry";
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

            // Disposal runs under the lock so it cannot overlap a Poll that is still reading the
            // view.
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

                    // Brake is clamped to 0..1 and then sent as a percentage, so 0.6 becomes 60.
                    float brake = Clamp(_accessor.ReadSingle(BrakeOffset), 0.0f, 1.0f);
                    float speedKmh = ClampNonNegative(_accessor.ReadSingle(SpeedKmhOffset));
                    // Above 0.5 is active: 1.0 gives true, 0.0 gives false, and a NaN read gives
                    // false because NaN is never greater.
                    bool absActive = _accessor.ReadSingle(AbsOffset) > AbsActiveThreshold;

                    _hadTelemetry = true;

                    // Handlers run on the poll thread while _sync is held. The delegate is copied
                    // first so an unsubscribe between the null test and the call cannot null it.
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
            // Only transitions are published; a steady ABS state every 2 ms raises nothing.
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
            // NaN and infinities fall to the minimum, so a non-finite brake reads as 0, not 1.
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

        /// <summary>
        /// AC/ACC SPageFilePhysics shared memory structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct SPageFilePhysics
        {
            /// <summary>
            /// The struct is used only by the OffsetOf calls above and is never instantiated. With
            /// Pack 4 and every field 4 bytes wide there is no padding, so each offset is the
            /// running sum of the sizes before it; packetId takes bytes 0 to 3.
            /// </summary>
            public int packetId;
            public float gas;
            public float brake;
            public float fuel;
            public int gear;
            public int rpm;
            public float steerAngle;
            public float speedKmh;

            /// <summary>
            /// ByValArray with SizeConst lays the floats out inline, so this field takes 12 bytes
            /// and moves every later field by that much.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] velocity;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] accG;

            /// <summary>
            /// wheelSlip starts at 56, the same offset AssettoCorsaReader hard-codes for its slip
            /// read.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] wheelSlip;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] wheelLoad;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] wheelPressure;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] wheelAngularSpeed;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] tyreWear;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] tyreDirtyLevel;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] tyreCoreTemp;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] camberRAD;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] suspensionTravel;

            public float drs;
            public float tc;
            public float heading;
            public float pitch;
            public float roll;
            public float cgHeight;

            /// <summary>
            /// This array has five floats, not four. Changing any count, type or order before abs
            /// shifts AbsOffset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public float[] carDamage;

            public int numberOfTyresOut;
            public int pitLimiterOn;
            /// <summary>
            /// Poll reads this float as the ABS flag, at offset 252.
            /// </summary>
            public float abs;
            /// <summary>
            /// Every field from here on comes after the ones Poll reads, so editing them moves no
            /// offset this reader uses.
            /// </summary>
            public float kersCharge;
            public float kersInput;
            public int autoshifterOn;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public float[] rideHeight;

            public float turboBoost;
            public float ballast;
            public float airDensity;
            public float airTemp;
            public float roadTemp;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] localAngularVel;

            public float finalFF;
            public float performanceMeter;
            public int engineBrake;
            public int ersRecoveryLevel;
            public int ersPowerLevel;
            public int ersHeatCharging;
            public int ersIsCharging;
            public float kersCurrentKJ;
            public int drsAvailable;
            public int drsEnabled;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] brakeTemp;

            public float clutch;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] tyreTempI;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] tyreTempM;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] tyreTempO;

            public int isAIControlled;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public float[] tyreContactPoint;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public float[] tyreContactNormal;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public float[] tyreContactHeading;

            public float brakeBias;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] localVelocity;

            public int p2pActivation;
            public int p2pStatus;
            public float currentMaxRpm;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] mz;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] fx;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] fy;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] slipRatio;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] slipAngle;

            public int tcInAction;
            public int absInAction;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] suspensionDamage;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] tyreTemp;

            public float waterTemp;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] brakePressure;

            public int frontBrakeCompound;
            public int rearBrakeCompound;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] padLife;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[] discLife;

            public int ignitionOn;
            public int starterEngineOn;
            public int isEngineRunning;
            public float kerbVibration;
            public float slipVibrations;
            public float gVibrations;
            public float absVibrations;
        }
    }
}
