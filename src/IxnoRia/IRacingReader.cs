/*
 * Reads brake, speed and ABS state from the simulator's shared memory on a background thread and
 * raises events with them. Start creates the thread; each pass waits for the data-ready event or a
 * 30 ms timeout, then Poll opens the mapping if needed, checks the connected flag, resolves
 * variable offsets once, picks the newest buffer and publishes values. All mapping and tracking
 * state is touched under _sync, and the events are raised on the poll thread while that lock is
 * held. Stop signals the thread, joins it and only then closes the handles.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace IxnoRia
{
    /// <summary>
    /// Reads iRacing's telemetry from its shared memory-mapped file.
    /// The header gives the variable count (offset 24), the variable header array offset
    /// (offset 28) and the telemetry buffer count (offset 32); the buffer descriptors start
    /// at offset 48, 16 bytes each, holding a tick count and the buffer offset. The reader
    /// uses the buffer with the highest tick count.
    /// </summary>
    internal sealed class IRacingReader : ISimTelemetryReader, IDisposable
    {
        private const string MemoryMapName = "Local\\IRSDKMemMapFileName";
        private const string ProcessName = "iRacingSim64DX11";

        // Byte layout of the shared memory block. Only what this reader touches is named.
        private const int VariableHeaderSize = 144;
        /// <summary>
        /// Bit 0 of the status word at offset 4 marks a connected session.
        /// </summary>
        private const int ConnectedStatusFlag = 1;

        // Event signalled by iRacing when new telemetry is available, so reads are woken by it
        // rather than by blind polling.
        private const string DataReadyEventName = "Local\\IRSDKDataValidEvent";

        private readonly object _sync = new object();
        private MemoryMappedFile _memoryMap;
        private MemoryMappedViewAccessor _accessor;
        private Thread _pollThread;
        private ManualResetEvent _stopRequested;
        private EventWaitHandle _dataReady;
        /// <summary>
        /// Set after repeated stale event wakes; ResetOffsets leaves it alone, so this instance
        /// does not reopen the event afterwards.
        /// </summary>
        private bool _dataReadyDistrusted;
        private int _staleWakeups;
        /// <summary>
        /// -1 means no tick seen yet, so the first frame read always counts as new.
        /// </summary>
        private int _lastBufferTick = -1;
        /// <summary>
        /// Offsets within a telemetry buffer, -1 until ParseHeader finds them; speed or brake left
        /// at -1 is published as 0.
        /// </summary>
        private int _absOffset = -1;
        private int _speedOffset = -1;
        private int _brakeOffset = -1;
        /// <summary>
        /// Volatile because PollLoop reads it outside the lock while Stop clears it under the lock.
        /// </summary>
        private volatile bool _running;
        private bool _headerParsed;

        // Change tracking: ABS listeners are only notified on a real flip; _hadTelemetry gates
        // the disconnect-zeroing so an iRacing running with the player out of session doesn't
        // keep pushing zeros.
        private bool _lastAbsActive;
        private bool _hadTelemetry;

        public string SimName => "iRacing";

        public event Action<bool> AbsActiveChanged;
        public event Action<float> SpeedChanged;
        public event Action<float> BrakeChanged;

        /// <summary>
        /// Any process with this name counts as running; an enumeration failure reads as not
        /// running, and every Process handle is disposed.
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
                    foreach (var p in processes) p.Dispose();
                }
            }
        }

        public void Start()
        {
            lock (_sync)
            {
                // A second Start while the thread exists does nothing; a fresh start resets
                // offsets so the header is parsed again.
                if (_pollThread != null) return;

                ResetOffsets();
                _stopRequested = new ManualResetEvent(false);
                _running = true;
                _pollThread = new Thread(PollLoop)
                {
                    IsBackground = true,
                    Name = "iRacing telemetry"
                };
                _pollThread.Start();
            }
        }

        /// <summary>
        /// Safe to call twice: the second call finds no thread to join and no handles to close. The
        /// join waits at most 1 second.
        /// </summary>
        public void Stop()
        {
            Thread threadToJoin;
            lock (_sync)
            {
                threadToJoin = _pollThread;
                _pollThread = null;
                _running = false;
                // Wake any wait still in flight - the data-ready event, or the blind-poll
                // delay; the loop re-checks _running and exits.
                var stopRequested = _stopRequested;
                if (stopRequested != null) stopRequested.Set();
            }

            if (threadToJoin != null)
            {
                threadToJoin.Join(1000);
            }

            // Tear down the IPC handles only after the poll thread has exited, under the same
            // lock, in case it was mid-read. A normal stop/start cycle reopens iRacing's
            // current mapping and signal next time.
            lock (_sync)
            {
                CloseMemoryMap();
                CloseDataReadyEvent();
                if (_stopRequested != null)
                {
                    _stopRequested.Dispose();
                    _stopRequested = null;
                }
                ResetOffsets();
            }
        }

        /// <summary>
        /// Each pass waits for iRacing's data-ready signal when it is available
        /// (event-driven - reads ride iRacing's own telemetry rate); otherwise it waits
        /// out the poll interval and polls blind.
        /// </summary>
        private void PollLoop()
        {
            while (_running)
            {
                // The wake reason goes to Poll so that only event wakes count toward distrusting
                // the event.
                var wokenByEvent = WaitForData();
                if (!_running) break;
                Poll(wokenByEvent);
            }
        }

        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(30);

        /// <summary>
        /// True when iRacing's data-ready event signalled the wait; false on a timeout,
        /// a stop request, or when no data-ready event is open.
        /// </summary>
        private bool WaitForData()
        {
            // Grab the handle locally so a concurrent Stop() can null the field and still
            // guarantee the wait wakes; _dataReady is read only by this thread.
            var stopRequested = _stopRequested;
            if (stopRequested == null) return false;

            // The event is looked up again on every pass until it exists, unless it has been
            // distrusted; once open it is kept.
            if (_dataReady == null && !_dataReadyDistrusted
                && EventWaitHandle.TryOpenExisting(DataReadyEventName, out var signal))
            {
                _dataReady = signal;
            }

            if (_dataReady == null)
            {
                stopRequested.WaitOne(PollInterval);
                return false;
            }

            // WaitAny returns 0 for the data-ready event, 1 for the stop request and
            // WaitHandle.WaitTimeout on timeout, so only the first yields true.
            return WaitHandle.WaitAny(new WaitHandle[] { _dataReady, stopRequested }, PollInterval) == 0;
        }

        private void Poll(bool wokenByEvent)
        {
            // Single critical section per pass - reads + state updates are tiny values so holding
            // the lock briefly is cheaper than juggling two locks. Stop() waits for us to exit
            // before closing the memory map.
            lock (_sync)
            {
                if (!_running) return;

                try
                {
                    OpenMemoryMapIfNeeded();
                    if (_accessor == null) return;

                    var status = _accessor.ReadInt32(4);
                    if ((status & ConnectedStatusFlag) == 0)
                    {
                        // Clearing _headerParsed makes the next connected pass resolve the
                        // variable offsets again.
                        PublishDisconnectedState();
                        _headerParsed = false;
                        return;
                    }

                    // If the ABS variable is not found, nothing is published and the header is
                    // tried again on the next pass.
                    if (!_headerParsed && !ParseHeader()) return;

                    var bufferOffset = FindLatestTelemetryBuffer(out var latestTick);
                    if (bufferOffset < 0) return;

                    // A wake with the tick unchanged means the buffer we're about to read
                    // is the same frame the previous pass already published.
                    NoteWakeup(wokenByEvent, latestTick);

                    // Speed is multiplied by 3.6, so 25 is published as 90, and brake by 100, so
                    // 0.42 is published as 42. Speed and brake go out on every pass; ABS only when
                    // it flips.
                    var abs = _accessor.ReadByte(bufferOffset + _absOffset) != 0;
                    var speed = _speedOffset >= 0 ? _accessor.ReadSingle(bufferOffset + _speedOffset) * 3.6f : 0f;
                    var brake = _brakeOffset >= 0 ? _accessor.ReadSingle(bufferOffset + _brakeOffset) * 100f : 0f;

                    _hadTelemetry = true;
                    SpeedChanged?.Invoke(speed);
                    BrakeChanged?.Invoke(brake);
                    PublishAbsState(abs);
                }
                catch
                {
                    // Any failure, including a missing mapping when the simulator is closed,
                    // publishes the disconnected state once and drops the mapping and offsets so
                    // the next pass starts from scratch.
                    PublishDisconnectedState();
                    CloseMemoryMap();
                    ResetOffsets();
                }
            }
        }

        private void OpenMemoryMapIfNeeded()
        {
            if (_memoryMap != null) return;

            // OpenExisting throws when no mapping exists; Poll's catch handles it and the open is
            // retried next pass. A view size of 0 maps the whole file.
            _memoryMap = MemoryMappedFile.OpenExisting(
                MemoryMapName,
                MemoryMappedFileRights.Read);
            _accessor = _memoryMap.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _headerParsed = false;
        }

        /// <summary>
        /// Resolves the three variable offsets once from the variable header array, so
        /// there is no per-poll name matching. Fails when the ABS variable is missing.
        /// </summary>
        private bool ParseHeader()
        {
            // Each 144-byte variable entry holds its buffer offset at +4 and a 32-byte NUL-padded
            // ASCII name at +16. Names match exactly and case-sensitively; if a name repeats, the
            // last entry wins.
            var headerCount = _accessor.ReadInt32(24);       // numVars
            var headerArrayOffset = _accessor.ReadInt32(28); // varHeaderOffset

            var absOffset = -1;
            var speedOffset = -1;
            var brakeOffset = -1;

            for (var index = 0; index < headerCount; index++)
            {
                var entryOffset = headerArrayOffset + (index * VariableHeaderSize);
                var offsetInBuffer = _accessor.ReadInt32(entryOffset + 4);

                var nameBytes = new byte[32];
                _accessor.ReadArray(entryOffset + 16, nameBytes, 0, nameBytes.Length);
                var name = System.Text.Encoding.ASCII.GetString(nameBytes).TrimEnd('\0');

                if (name == "BrakeABSactive") absOffset = offsetInBuffer;
                else if (name == "Speed") speedOffset = offsetInBuffer;
                else if (name == "Brake") brakeOffset = offsetInBuffer;
            }

            if (absOffset < 0) return false;

            _absOffset = absOffset;
            _speedOffset = speedOffset;
            _brakeOffset = brakeOffset;
            _headerParsed = true;
            return true;
        }

        /// <summary>
        /// StaleWakeupsBeforeDistrust consecutive event wakes with an unchanged tick mean
        /// the data-ready event cannot be relied on; it is then closed and the reader
        /// falls back to polling.
        /// </summary>
        private void NoteWakeup(bool wokenByEvent, int latestTick)
        {
            // Any new tick resets the counter. A same-tick pass after a timeout neither counts nor
            // resets, so only 200 event wakes in a row without a new tick close the event.
            if (latestTick != _lastBufferTick)
            {
                _lastBufferTick = latestTick;
                _staleWakeups = 0;
                return;
            }

            if (!wokenByEvent) return;

            if (++_staleWakeups < StaleWakeupsBeforeDistrust) return;

            _dataReadyDistrusted = true;
            CloseDataReadyEvent();
        }

        private const int StaleWakeupsBeforeDistrust = 200;

        private void CloseDataReadyEvent()
        {
            if (_dataReady == null) return;
            _dataReady.Dispose();
            _dataReady = null;
        }

        /// <summary>
        /// iRacing rotates several telemetry buffers, each with a tick count. The newest
        /// frame is in the buffer with the highest tick count.
        /// </summary>
        private int FindLatestTelemetryBuffer(out int latestTick)
        {
            // Descriptors sit at 48 + 16 * i with the tick at +0 and the buffer offset at +4.
            // Ticks 1200, 1201 and 1199 select the second buffer; on equal ticks the first wins,
            // and with no buffers -1 makes Poll skip the pass.
            var bufferCount = _accessor.ReadInt32(32); // numBuf
            var latestBufferOffset = -1;
            latestTick = -1;

            for (var buffer = 0; buffer < bufferCount; buffer++)
            {
                var entryOffset = 48 + (buffer * 16);
                var tickCount = _accessor.ReadInt32(entryOffset);
                var bufferOffset = _accessor.ReadInt32(entryOffset + 4);

                if (tickCount > latestTick)
                {
                    latestTick = tickCount;
                    latestBufferOffset = bufferOffset;
                }
            }

            return latestBufferOffset;
        }

        private void PublishAbsState(bool active)
        {
            if (active == _lastAbsActive) return;
            _lastAbsActive = active;
            AbsActiveChanged?.Invoke(active);
        }

        /// <summary>
        /// Acts only when telemetry has been published or ABS was last reported active, so repeated
        /// disconnected passes raise nothing after the first.
        /// </summary>
        private void PublishDisconnectedState()
        {
            // Game window closed or session ended: force ABS off and zero the gauges once.
            // The _hadTelemetry flag prevents a zero feed while iRacing is running but not
            // yet in a session.
            if (!_hadTelemetry && !_lastAbsActive) return;

            _hadTelemetry = false;
            PublishAbsState(false);
            SpeedChanged?.Invoke(0f);
            BrakeChanged?.Invoke(0f);
        }

        /// <summary>
        /// Also clears the change tracking, so after a reset the first active ABS reading raises an
        /// event and a disconnect publishes nothing until new telemetry arrives.
        /// </summary>
        private void ResetOffsets()
        {
            _lastBufferTick = -1;
            _staleWakeups = 0;
            _absOffset = -1;
            _speedOffset = -1;
            _brakeOffset = -1;
            _headerParsed = false;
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

        /// <summary>
        /// Dispose only stops the reader; Start can create a new thread afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
