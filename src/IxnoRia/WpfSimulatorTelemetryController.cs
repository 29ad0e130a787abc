/*
 * Watches the listed simulators and drives the ABS vibration output from the one that runs. Once
 * started, a thread-pool timer asks the readers every second, in list order, whether their
 * simulator runs; the first one found is started and named, and the one started before is
 * stopped, as it is when no simulator runs any more. The started reader's events arrive on its
 * own thread while it holds its lock: they update the raw ABS flag, speed and brake under _sync
 * and decide whether output is wanted (OutputEnabled, a named simulator, ABS active, and brake and
 * speed at or above AbsSettings' minimums). Only a change of that decision is posted to the
 * dispatcher, which sends the commands on the UI thread, so no reader waits on a board write:
 * turning on sends frequency, variance and intensity from AbsSettings and then active 1, turning
 * off sends active 0. While output is on, active 1 is sent again every 100 ms (the interval of the
 * ABS card's test), because the board stops vibrating when it is not renewed; a failed re-send
 * stops the re-sending and leaves output off, as a failed turn-on does. ResetOutput turns output
 * off and forgets the decision, so the next reader update decides again and a newly chosen board
 * receives the full sequence.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace IxnoRia
{
    internal sealed class WpfSimulatorTelemetryController : IDisposable
    {
        private const int WatchIntervalMilliseconds = 1000;
        private const int KeepAliveMilliseconds = 100;

        private readonly Dispatcher _dispatcher;
        private readonly Func<byte, byte, bool> _sendAbsCommand;
        private readonly AbsSettings _settings;
        private readonly ISimTelemetryReader[] _readers;
        /// <summary>
        /// Guards the started reader, the readings and the output decision; reader events take it
        /// on their own threads, and AbsStateChanged is raised under it so edges keep their order.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Serialises simulator checks with each other and with Dispose; reader Start and Stop run
        /// only under this lock, never under _sync, because a reader raises its events while
        /// holding its own lock.
        /// </summary>
        private readonly object _watchSync = new object();

        private readonly DispatcherTimer _keepAliveTimer;
        private Timer _watchTimer;
        private bool _disposed;
        private ISimTelemetryReader _activeReader;
        private volatile string _simulatorName;
        private volatile bool _rawAbsActive;
        private float _speedKmh;
        private float _brakePercent;
        private bool _outputEnabled;
        private bool _outputWanted;
        private bool _applyPending;
        /// <summary>
        /// What was last sent to the board; written only on the UI thread.
        /// </summary>
        private volatile bool _outputActive;

        public WpfSimulatorTelemetryController(Dispatcher dispatcher, Func<byte, byte, bool> sendAbsCommand, AbsSettings settings, ISimTelemetryReader[] readers)
        {
            _dispatcher = dispatcher;
            _sendAbsCommand = sendAbsCommand;
            _settings = settings;
            _readers = readers;
            _keepAliveTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(KeepAliveMilliseconds) };
            _keepAliveTimer.Tick += KeepAliveTick;

            foreach (ISimTelemetryReader reader in _readers)
            {
                // Each handler knows its reader, so events from a reader that is no longer the
                // started one are ignored.
                ISimTelemetryReader source = reader;
                source.AbsActiveChanged += active => ReaderAbsActiveChanged(source, active);
                source.SpeedChanged += speedKmh => ReaderSpeedChanged(source, speedKmh);
                source.BrakeChanged += brakePercent => ReaderBrakeChanged(source, brakePercent);
            }
        }

        /// <summary>
        /// Raised with a Stopwatch timestamp on every change of RawAbsActive, on the reader's or
        /// the watch timer's thread.
        /// </summary>
        public event Action<long, bool> AbsStateChanged;
        /// <summary>
        /// Raised on the UI thread after the commands that turn output on or off were sent, and
        /// with false when a re-send of active 1 fails.
        /// </summary>
        public event Action<bool> OutputStateChanged;

        /// <summary>
        /// Name of the started simulator, or null while none runs.
        /// </summary>
        public string SimulatorName
        {
            get { return _simulatorName; }
        }

        public bool IsOutputActive
        {
            get { return _outputActive; }
        }

        /// <summary>
        /// The started reader's ABS flag, before the output gates.
        /// </summary>
        public bool RawAbsActive
        {
            get { return _rawAbsActive; }
        }

        public bool OutputEnabled
        {
            get
            {
                lock (_sync)
                {
                    return _outputEnabled;
                }
            }
            set
            {
                lock (_sync)
                {
                    _outputEnabled = value;
                    UpdateOutputWanted();
                }
            }
        }

        public void Start()
        {
            lock (_watchSync)
            {
                if (_disposed || _watchTimer != null)
                {
                    return;
                }

                _watchTimer = new Timer(WatchSimulators, null, 0, WatchIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Called on the UI thread. Sends active 0 if output is on, and forgets the decision so the
        /// next reader update sends the full sequence again. Does nothing after Dispose.
        /// </summary>
        public void ResetOutput()
        {
            lock (_sync)
            {
                _outputWanted = false;
            }

            SetOutput(false);
        }

        private void WatchSimulators(object state)
        {
            // A check still running (process lookups, or a reader's Stop waiting for its thread)
            // makes this tick skip, as does a Dispose in progress.
            if (!Monitor.TryEnter(_watchSync))
            {
                return;
            }

            try
            {
                if (_disposed)
                {
                    return;
                }

                ISimTelemetryReader running = null;

                foreach (ISimTelemetryReader reader in _readers)
                {
                    if (reader.IsSimRunning())
                    {
                        running = reader;
                        break;
                    }
                }

                if (!ReferenceEquals(running, _activeReader))
                {
                    SwitchReader(running);
                }
            }
            finally
            {
                Monitor.Exit(_watchSync);
            }
        }

        /// <summary>
        /// Callers hold _watchSync. The old reader is forgotten before it is stopped, so its last
        /// events change nothing, and the new one is named before it starts.
        /// </summary>
        private void SwitchReader(ISimTelemetryReader next)
        {
            ISimTelemetryReader previous = _activeReader;

            lock (_sync)
            {
                _activeReader = null;
                _simulatorName = null;
                _speedKmh = 0.0f;
                _brakePercent = 0.0f;

                if (_rawAbsActive)
                {
                    _rawAbsActive = false;
                    RaiseAbsStateChanged(false);
                }

                UpdateOutputWanted();
            }

            if (previous != null)
            {
                previous.Stop();
            }

            if (next != null)
            {
                lock (_sync)
                {
                    _activeReader = next;
                    _simulatorName = next.SimName;
                }

                next.Start();
            }
        }

        private void ReaderAbsActiveChanged(ISimTelemetryReader source, bool active)
        {
            lock (_sync)
            {
                if (!ReferenceEquals(source, _activeReader) || active == _rawAbsActive)
                {
                    return;
                }

                _rawAbsActive = active;
                RaiseAbsStateChanged(active);
                UpdateOutputWanted();
            }
        }

        private void ReaderSpeedChanged(ISimTelemetryReader source, float speedKmh)
        {
            lock (_sync)
            {
                if (!ReferenceEquals(source, _activeReader))
                {
                    return;
                }

                _speedKmh = speedKmh;
                UpdateOutputWanted();
            }
        }

        private void ReaderBrakeChanged(ISimTelemetryReader source, float brakePercent)
        {
            lock (_sync)
            {
                if (!ReferenceEquals(source, _activeReader))
                {
                    return;
                }

                _brakePercent = brakePercent;
                UpdateOutputWanted();
            }
        }

        private void RaiseAbsStateChanged(bool active)
        {
            Action<long, bool> handler = AbsStateChanged;
            if (handler != null)
            {
                handler(Stopwatch.GetTimestamp(), active);
            }
        }

        /// <summary>
        /// Callers hold _sync. Posts at most one ApplyOutput at a time; it reads the decision when
        /// it runs, so quick flips in between coalesce.
        /// </summary>
        private void UpdateOutputWanted()
        {
            bool wanted =
                _outputEnabled &&
                !string.IsNullOrEmpty(_simulatorName) &&
                _rawAbsActive &&
                _brakePercent >= _settings.MinimumBrakePercent &&
                _speedKmh >= _settings.MinimumSpeedKmh;

            if (wanted == _outputWanted)
            {
                return;
            }

            _outputWanted = wanted;

            if (_applyPending)
            {
                return;
            }

            _applyPending = true;
            _dispatcher.BeginInvoke(new Action(ApplyOutput));
        }

        private void ApplyOutput()
        {
            bool wanted;

            lock (_sync)
            {
                _applyPending = false;
                wanted = _outputWanted;
            }

            SetOutput(wanted);
        }

        /// <summary>
        /// UI thread only. A failed send while turning on leaves output off; it is tried again
        /// when the decision changes or ResetOutput is called.
        /// </summary>
        private void SetOutput(bool active)
        {
            if (active == _outputActive)
            {
                return;
            }

            if (active)
            {
                if (!_sendAbsCommand(AbsProtocol.Frequency, (byte)_settings.FrequencyHz) ||
                    !_sendAbsCommand(AbsProtocol.Variance, (byte)_settings.FrequencyVarianceHz) ||
                    !_sendAbsCommand(AbsProtocol.Intensity, (byte)_settings.IntensityPercent) ||
                    !_sendAbsCommand(AbsProtocol.Active, 1))
                {
                    return;
                }
            }
            else
            {
                _sendAbsCommand(AbsProtocol.Active, 0);
            }

            OutputChanged(active);
        }

        /// <summary>
        /// UI thread only. Renews active 1 while output is on; a failed send turns output off.
        /// </summary>
        private void KeepAliveTick(object sender, EventArgs e)
        {
            if (_outputActive && !_sendAbsCommand(AbsProtocol.Active, 1))
            {
                OutputChanged(false);
            }
        }

        private void OutputChanged(bool active)
        {
            _outputActive = active;
            _keepAliveTimer.IsEnabled = active;

            Action<bool> handler = OutputStateChanged;
            if (handler != null)
            {
                handler(active);
            }
        }

        /// <summary>
        /// Called on the UI thread. Stops the watch and the started reader, disposes the readers
        /// and turns output off.
        /// </summary>
        public void Dispose()
        {
            lock (_watchSync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                if (_watchTimer != null)
                {
                    _watchTimer.Dispose();
                    _watchTimer = null;
                }

                SwitchReader(null);
            }

            foreach (ISimTelemetryReader reader in _readers)
            {
                reader.Dispose();
            }

            ResetOutput();
        }
    }
}
