/*
 * Keeps a bounded history of pedal readings and ABS on/off changes and paints it as a scrolling
 * chart anchored at the right edge, at 30 device-independent pixels per second. AddPedalSample and
 * AddAbsTransition write into two ring buffers under _sync. UpdateFrame supplies the current
 * timestamp and live values. OnRender copies the visible part of the rings into reusable lists,
 * then draws shading, traces, the lamp and the meters. Connecting clears the rings and turns on
 * sample intake; a disconnect or StopCollecting turns it off. Each paint records what it drew, so
 * UpdateFrame can skip invalidating when nothing visible would change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxnoRia.Ui;

namespace IxnoRia.Controls
{
    // Pedal and ABS graph rendered from retained bucketed history. Frames that
    // would look the same as the last rendered one skip the repaint.
    internal sealed class LiveTelemetryGraph : FrameworkElement
    {
        /// <summary>
        /// Ring size for trace columns. At one column per 1/30 s this holds at least about 136
        /// seconds; after that the oldest columns are overwritten.
        /// </summary>
        private const int ColumnCapacity = 4096;
        private const int TransitionCapacity = 512;
        /// <summary>
        /// One column bucket in Stopwatch ticks: a thirtieth of a second, which is one pixel at the
        /// 30 px per second used by TimeToX. For example, a 10 MHz Stopwatch gives 333333 ticks.
        /// The value is clamped to 1 so the bucket division can never divide by zero.
        /// </summary>
        private static readonly long TicksPerColumn =
            Math.Max(1, (long)(Stopwatch.Frequency / TelemetryGraphLayout.PixelsPerSecond));
        /// <summary>
        /// Guards both rings, their indices, _lastValueChangeTicks and the ABS dedupe state against
        /// producer calls. The live-value and rendered-state fields are not guarded by it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly TraceColumn[] _columns = new TraceColumn[ColumnCapacity];
        private readonly AbsTransition[] _transitions = new AbsTransition[TransitionCapacity];
        /// <summary>
        /// Per-paint copies of the rings, taken under the lock so that drawing runs without holding
        /// it. Each copy clears and refills them.
        /// </summary>
        private readonly List<TraceColumn> _columnSnapshot =
            new List<TraceColumn>(ColumnCapacity);
        private readonly List<AbsTransition> _transitionSnapshot =
            new List<AbsTransition>(TransitionCapacity);
        /// <summary>
        /// Scratch list for one trace; DrawTrace rebuilds it for each axis.
        /// </summary>
        private readonly List<Point> _tracePoints = new List<Point>(ColumnCapacity);
        /// <summary>
        /// Rasterized lamp images keyed by source image, valid only for _lampDpi.
        /// </summary>
        private readonly Dictionary<ImageSource, BitmapSource> _lampBitmaps =
            new Dictionary<ImageSource, BitmapSource>();
        /// <summary>
        /// _columnNext is the slot for the next new column. _columnCount is capped at
        /// ColumnCapacity, so the oldest column sits at _columnNext - _columnCount, modulo the
        /// capacity.
        /// </summary>
        private int _columnNext;
        private int _columnCount;
        private int _transitionNext;
        private int _transitionCount;
        /// <summary>
        /// True only while connected; producer calls return early otherwise.
        /// </summary>
        private bool _acceptSamples;
        /// <summary>
        /// _hasAbsState and _lastAbsState hold the last recorded ABS state so that repeats are
        /// dropped; ClearLocked resets them.
        /// </summary>
        private bool _hasAbsState;
        private bool _lastAbsState;
        private bool _connected;
        private ushort _throttle;
        private ushort _brake;
        private ushort _clutch;
        private ushort _handbrake;
        private bool _showHandbrake;
        private bool _absActive;
        /// <summary>
        /// Frame timestamp in Stopwatch ticks; TimeToX puts it at the plot's right edge.
        /// </summary>
        private long _renderTicks;

        private Brush _plotBackgroundBrush;
        private Brush _meterTrackBrush;
        private Brush _frameBrush;
        private Brush _throttleBrush;
        private Brush _brakeBrush;
        private Brush _clutchBrush;
        private Brush _handbrakeBrush;
        private Brush _absIntervalBrush;
        private Pen _framePen;
        private Pen _horizontalPen;
        private Pen _throttlePen;
        private Pen _brakePen;
        private Pen _clutchPen;
        private Pen _handbrakePen;
        /// <summary>
        /// Cleared on theme and DPI changes so that EnsureResources rebuilds the brushes and pens
        /// on the next paint.
        /// </summary>
        private bool _resourcesValid;
        private RectangleGeometry _contentClip;
        private Rect _contentClipRect;
        private DpiScale _lampDpi;
        /// <summary>
        /// Tick of the latest sample that differed from the newest stored column.
        /// WouldRepeatRenderedFrame uses it to tell whether a step is still on screen.
        /// </summary>
        private long _lastValueChangeTicks;
        /// <summary>
        /// _hasRenderedFrame and the _rendered* fields record what the last OnRender painted.
        /// </summary>
        private bool _hasRenderedFrame;
        private bool _renderedConnected;
        private bool _renderedAbsActive;
        private ushort _renderedThrottle;
        private ushort _renderedBrake;
        private ushort _renderedClutch;
        private ushort _renderedHandbrake;
        private Rect _renderedPlot;

        internal bool HideAbsData { get; set; }

        public LiveTelemetryGraph()
        {
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
        }

        internal void RefreshTheme()
        {
            _resourcesValid = false;
            InvalidateVisual();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            _resourcesValid = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Stores a reading in the column ring. A reading in the same 1/30 s bucket as the newest
        /// column overwrites it, so each bucket keeps its latest value and time; a reading in a new
        /// bucket is appended. For example, at 333333 ticks per column, samples at 1000000 and
        /// 1100000 both land in bucket 3 and the second replaces the first, while one at 1333333
        /// starts bucket 4.
        /// </summary>
        internal void AddPedalSample(long ticks, ushort throttle, ushort brake,
            ushort clutch, ushort handbrake)
        {
            lock (_sync)
            {
                if (!_acceptSamples)
                    return;

                TraceColumn sample = new TraceColumn
                {
                    Ticks = ticks,
                    Bucket = ticks / TicksPerColumn,
                    Throttle = throttle,
                    Brake = brake,
                    Clutch = clutch,
                    Handbrake = handbrake
                };

                if (_columnCount > 0)
                {
                    // Index of the newest column, one slot back with wraparound. Adding
                    // ColumnCapacity keeps the operand non-negative when _columnNext is 0.
                    int lastIndex = (_columnNext - 1 + ColumnCapacity) % ColumnCapacity;
                    // A change against the newest column counts even inside the same bucket.
                    if (_columns[lastIndex].Throttle != throttle ||
                        _columns[lastIndex].Brake != brake ||
                        _columns[lastIndex].Clutch != clutch ||
                        _columns[lastIndex].Handbrake != handbrake)
                    {
                        _lastValueChangeTicks = ticks;
                    }

                    if (_columns[lastIndex].Bucket == sample.Bucket)
                    {
                        // Latest value is the pixel value for that tick column.
                        _columns[lastIndex] = sample;
                        return;
                    }
                }
                else
                {
                    // The first sample after a clear counts as a change.
                    _lastValueChangeTicks = ticks;
                }

                _columns[_columnNext] = sample;
                _columnNext = (_columnNext + 1) % ColumnCapacity;
                if (_columnCount < ColumnCapacity)
                    _columnCount++;
            }
        }

        /// <summary>
        /// Records an ABS state while collecting. AddAbsTransitionLocked drops a repeat of the last
        /// state.
        /// </summary>
        internal void AddAbsTransition(long ticks, bool active)
        {
            lock (_sync)
            {
                if (!_acceptSamples)
                    return;
                AddAbsTransitionLocked(ticks, active);
            }
        }

        /// <summary>
        /// One ABS edge: the state that holds from Ticks onward.
        /// </summary>
        private struct AbsTransition
        {
            public long Ticks;
            public bool Active;
        }

        /// <summary>
        /// One pixel column. Bucket is Ticks divided by TicksPerColumn, and Ticks is the latest
        /// sample time within that bucket, which sets the x position.
        /// </summary>
        private struct TraceColumn
        {
            public long Ticks;
            public long Bucket;
            public ushort Throttle;
            public ushort Brake;
            public ushort Clutch;
            public ushort Handbrake;
        }

        /// <summary>
        /// Sets the frame time that anchors the right edge and the live values used by the meters
        /// and the trace end points. A change in connection clears history and switches sample
        /// intake. On connect it also records the ABS state at this tick, so shading starts from a
        /// known state. While disconnected, all live values are forced to zero.
        /// </summary>
        internal void UpdateFrame(bool connected, long ticks, ushort throttle, ushort brake,
            ushort clutch, ushort handbrake, bool showHandbrake, bool absActive)
        {
            bool changed = false;
            lock (_sync)
            {
                if (_connected != connected)
                {
                    changed = true;
                    ClearLocked();
                    _connected = connected;
                    _acceptSamples = connected;
                    if (connected)
                    {
                        // ClearLocked reset the dedupe state, so this transition is always
                        // recorded.
                        AddAbsTransitionLocked(ticks, absActive);
                    }
                }
            }

            // Toggling the handbrake changes the plot width, so the recorded frame no longer
            // matches.
            if (_showHandbrake != showHandbrake)
            {
                _showHandbrake = showHandbrake;
                changed = true;
                _hasRenderedFrame = false;
            }

            _renderTicks = ticks;
            _throttle = connected ? throttle : (ushort)0;
            _brake = connected ? brake : (ushort)0;
            _clutch = connected ? clutch : (ushort)0;
            _handbrake = connected ? handbrake : (ushort)0;
            _absActive = connected && absActive;

            // While disconnected nothing scrolls, so a repaint is requested only on a connection
            // or handbrake change.
            if (!connected && !changed)
                return;

            if (!changed && WouldRepeatRenderedFrame())
                return;

            InvalidateVisual();
        }

        /// <summary>
        /// Returns true only when a repaint would give the same picture. That needs the same live
        /// values and plot, and a last value change older than the left edge, so the visible
        /// history is flat. History must also reach past the left edge, so the trace does not start
        /// partway across. The newest column must equal the live values, so the end segment is
        /// level. With ABS shown, no ABS edge may fall inside the window.
        /// </summary>
        private bool WouldRepeatRenderedFrame()
        {
            if (!_hasRenderedFrame || !_connected || !_renderedConnected)
                return false;
            if (_throttle != _renderedThrottle || _brake != _renderedBrake ||
                _clutch != _renderedClutch || _handbrake != _renderedHandbrake ||
                _absActive != _renderedAbsActive)
                return false;

            Rect plot = GetPlotRectangle();
            if (plot != _renderedPlot)
                return false;

            // Left-edge time. For example, a 300 px plot shows 10 s, so this is _renderTicks minus
            // 10 s of ticks.
            long earliest = EarliestVisibleTicks(plot);
            lock (_sync)
            {
                if (_columnCount == 0)
                    return false;
                if (_lastValueChangeTicks >= earliest)
                    return false;
                int oldestIndex = (_columnNext - _columnCount + ColumnCapacity) %
                    ColumnCapacity;
                if (_columns[oldestIndex].Ticks >= earliest)
                    return false;

                int lastIndex = (_columnNext - 1 + ColumnCapacity) % ColumnCapacity;
                if (_columns[lastIndex].Throttle != _throttle ||
                    _columns[lastIndex].Brake != _brake ||
                    _columns[lastIndex].Clutch != _clutch ||
                    _columns[lastIndex].Handbrake != _handbrake)
                    return false;

                // An ABS edge after the left edge would scroll. Edges at or before it only set the
                // starting state, as in DrawAbsIntervals.
                if (!HideAbsData && _transitionCount > 0)
                {
                    int latestTransitionIndex = (_transitionNext - 1 + TransitionCapacity) %
                        TransitionCapacity;
                    if (_transitions[latestTransitionIndex].Ticks > earliest)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stops intake and clears history. It does not invalidate.
        /// </summary>
        internal void StopCollecting()
        {
            lock (_sync)
            {
                _acceptSamples = false;
                _connected = false;
                _absActive = false;
                ClearLocked();
            }
        }

        /// <summary>
        /// Draws the background and grid first. Inside the clip come the ABS shading, the lamp and
        /// the traces; the frame and meters go on top. The visible window is copied out of the
        /// rings once per paint.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Below this size nothing is drawn, and the rendered-state record is left as it was.
            if (ActualWidth < TelemetryGraphLayout.MinimumRenderWidth || ActualHeight < TelemetryGraphLayout.MinimumRenderHeight)
                return;

            EnsureResources();
            Rect plot = GetPlotRectangle();

            drawingContext.DrawRoundedRectangle(_plotBackgroundBrush, null, plot,
                TelemetryGraphLayout.PlotCornerRadius, TelemetryGraphLayout.PlotCornerRadius);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            for (int row = 1; row < 4; row++)
            {
                // Snaps each quarter line to the centre of a device pixel for the one-device-pixel
                // pen. For example, at scale 1.5 a y of 30.2 becomes (floor(45.3) + 0.5) / 1.5 =
                // 30.33.
                double y = (Math.Floor((plot.Top + (plot.Height * row / 4.0)) * dpi.DpiScaleY) + 0.5) /
                    dpi.DpiScaleY;
                drawingContext.DrawLine(_horizontalPen, new Point(plot.Left, y),
                    new Point(plot.Right, y));
            }

            if (_connected)
                CopySnapshots(EarliestVisibleTicks(plot));
            // The clip sits half a pixel inside the frame, so the shading and traces stay within
            // the rounded border drawn after Pop.
            drawingContext.PushClip(GetContentClip(plot));
            if (!HideAbsData)
            {
                if (_connected)
                    DrawAbsIntervals(drawingContext, plot);
                // The lamp is drawn even when disconnected; it then shows the off image because
                // _absActive is false.
                DrawAbsLamp(drawingContext);
            }
            if (_connected)
            {
                DrawTrace(drawingContext, plot, 0, _throttlePen);
                DrawTrace(drawingContext, plot, 1, _brakePen);
                DrawTrace(drawingContext, plot, 2, _clutchPen);
                if (_showHandbrake)
                    DrawTrace(drawingContext, plot, 3, _handbrakePen);
            }
            drawingContext.Pop();
            drawingContext.DrawRoundedRectangle(null, _framePen, plot,
                TelemetryGraphLayout.PlotCornerRadius, TelemetryGraphLayout.PlotCornerRadius);
            // With the handbrake meter shown, the other three meters move 10 px left and the
            // handbrake takes the rightmost slot. This matches the extra rail width in
            // GetPlotRectangle.
            double handbrakeMeterOffset = _showHandbrake ? TelemetryGraphLayout.MeterStep : 0;
            DrawMeter(drawingContext, ActualWidth - TelemetryGraphLayout.ClutchMeterRightOffset - handbrakeMeterOffset,
                plot, _clutch, _clutchBrush, _meterTrackBrush);
            DrawMeter(drawingContext, ActualWidth - TelemetryGraphLayout.BrakeMeterRightOffset - handbrakeMeterOffset,
                plot, _brake, _brakeBrush, _meterTrackBrush);
            DrawMeter(drawingContext, ActualWidth - TelemetryGraphLayout.ThrottleMeterRightOffset - handbrakeMeterOffset,
                plot, _throttle, _throttleBrush, _meterTrackBrush);
            if (_showHandbrake)
                DrawMeter(drawingContext, ActualWidth - TelemetryGraphLayout.HandbrakeMeterRightOffset, plot, _handbrake,
                    _handbrakeBrush, _meterTrackBrush);

            // Records what was painted for WouldRepeatRenderedFrame.
            _hasRenderedFrame = true;
            _renderedConnected = _connected;
            _renderedAbsActive = _absActive;
            _renderedThrottle = _throttle;
            _renderedBrake = _brake;
            _renderedClutch = _clutch;
            _renderedHandbrake = _handbrake;
            _renderedPlot = plot;
        }

        /// <summary>
        /// Each brush comes from its resource key if one is found, otherwise from a frozen fallback
        /// colour.
        /// </summary>
        private void EnsureResources()
        {
            if (_resourcesValid)
                return;

            _plotBackgroundBrush = ResourceBrush("TelemetryGraphBackgroundBrush",
                Color.FromRgb(32, 32, 32));
            _meterTrackBrush = ResourceBrush("TelemetryMeterTrackBrush",
                Color.FromRgb(32, 32, 32));
            _frameBrush = ResourceBrush("GraphFrameBrush", Color.FromRgb(88, 88, 88));
            Brush horizontalBrush = ResourceBrush("TelemetryGraphHorizontalBrush",
                Color.FromRgb(38, 38, 38));
            _throttleBrush = ResourceBrush("PedalGreenBrush", Color.FromRgb(65, 175, 80));
            _brakeBrush = ResourceBrush("TelemetryBrakeBrush", Color.FromRgb(235, 35, 35));
            _clutchBrush = ResourceBrush("TelemetryClutchBrush", Color.FromRgb(0, 137, 232));
            _handbrakeBrush = ResourceBrush("TelemetryHandbrakeBrush",
                Color.FromRgb(100, 50, 190));
            _absIntervalBrush = ResourceBrush("TelemetryAbsIntervalBrush",
                Color.FromArgb(92, 244, 126, 20));
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            _framePen = FrozenPen(new Pen(_frameBrush, 1));
            // One device pixel thick at the current vertical scale.
            _horizontalPen = FrozenPen(new Pen(horizontalBrush, 1 / dpi.DpiScaleY));
            _throttlePen = FrozenPen(TracePen(_throttleBrush));
            _brakePen = FrozenPen(TracePen(_brakeBrush));
            _clutchPen = FrozenPen(TracePen(_clutchBrush));
            _handbrakePen = FrozenPen(TracePen(_handbrakeBrush));
            _resourcesValid = true;
        }

        private static Pen TracePen(Brush brush)
        {
            return new Pen(brush, TelemetryGraphLayout.TraceThickness) { LineJoin = PenLineJoin.Round };
        }

        private static Pen FrozenPen(Pen pen)
        {
            if (pen.CanFreeze)
                pen.Freeze();
            return pen;
        }

        private RectangleGeometry GetContentClip(Rect plot)
        {
            // The inset clip uses a radius of 2.5 and a size of at least 1 in each direction. It
            // is rebuilt and frozen only when the rectangle changes.
            Rect clip = new Rect(plot.Left + 0.5, plot.Top + 0.5,
                Math.Max(1, plot.Width - 1), Math.Max(1, plot.Height - 1));
            if (_contentClip != null && clip == _contentClipRect)
                return _contentClip;

            _contentClipRect = clip;
            _contentClip = new RectangleGeometry(clip, 2.5, 2.5);
            _contentClip.Freeze();
            return _contentClip;
        }

        private Rect GetPlotRectangle()
        {
            // The plot starts at 5.5 so the 1 px frame lands on pixel centres. The right rail is
            // 41 px, or 51 px with the handbrake, and holds the meters 5.5 px past the plot edge.
            double rightRailWidth = TelemetryGraphLayout.PlotRightReserve;
            if (_showHandbrake)
                rightRailWidth += TelemetryGraphLayout.MeterStep;
            return new Rect(TelemetryGraphLayout.PlotLeft, TelemetryGraphLayout.PlotTop,
                Math.Max(30, ActualWidth - rightRailWidth),
                Math.Max(30, ActualHeight - TelemetryGraphLayout.PlotVerticalReserve));
        }

        /// <summary>
        /// Under the lock, copies the columns with Ticks at or after earliest, oldest first,
        /// together with every retained ABS transition. Transitions older than the window still set
        /// the starting state, so they are kept. The backward walk stops at the first older column,
        /// which assumes column times rise along the ring.
        /// </summary>
        private void CopySnapshots(long earliest)
        {
            _columnSnapshot.Clear();
            _transitionSnapshot.Clear();

            lock (_sync)
            {
                int retained = 0;
                for (; retained < _columnCount; retained++)
                {
                    int recentIndex = (_columnNext - 1 - retained + ColumnCapacity) % ColumnCapacity;
                    if (_columns[recentIndex].Ticks < earliest)
                        break;
                }
                int oldestRetained = (_columnNext - retained + ColumnCapacity) % ColumnCapacity;
                for (int retainedIndex = 0; retainedIndex < retained; retainedIndex++)
                    _columnSnapshot.Add(_columns[(oldestRetained + retainedIndex) % ColumnCapacity]);

                int oldestIndex = (_transitionNext - _transitionCount + TransitionCapacity) % TransitionCapacity;
                for (int index = 0; index < _transitionCount; index++)
                    _transitionSnapshot.Add(_transitions[(oldestIndex + index) % TransitionCapacity]);
            }
        }

        private long EarliestVisibleTicks(Rect plot)
        {
            // Plot width in pixels divided by 30 gives the visible span in seconds.
            return _renderTicks - SecondsToTicks(plot.Width / TelemetryGraphLayout.PixelsPerSecond);
        }

        /// <summary>
        /// Walks the transitions oldest first while tracking the ABS state. Edges at or before the
        /// left edge only set the starting state, with the start clamped to the edge. Later
        /// off-to-on edges open an interval, and on-to-off edges close and draw it. Edges after the
        /// frame time end the walk, and an interval still open runs to the frame time. For example,
        /// with a left edge of 100, edges (50 on), (150 off), (200 on) and a frame at 250, the
        /// shaded spans are 100–150 and 200–250.
        /// </summary>
        private void DrawAbsIntervals(DrawingContext drawingContext, Rect plot)
        {
            long earliest = EarliestVisibleTicks(plot);
            bool currentState = false;
            long currentStart = earliest;

            foreach (AbsTransition transition in _transitionSnapshot)
            {
                if (transition.Ticks <= earliest)
                {
                    currentState = transition.Active;
                    currentStart = earliest;
                    continue;
                }
                if (transition.Ticks > _renderTicks)
                    break;

                if (transition.Active)
                {
                    if (!currentState)
                        currentStart = transition.Ticks;
                    currentState = true;
                }
                else if (currentState)
                {
                    DrawInterval(drawingContext, plot, currentStart, transition.Ticks,
                        _absIntervalBrush);
                    currentState = false;
                }
            }

            if (currentState)
                DrawInterval(drawingContext, plot, currentStart, _renderTicks,
                    _absIntervalBrush);
        }

        private void DrawInterval(DrawingContext drawingContext, Rect plot, long startTicks,
            long endTicks, Brush brush)
        {
            double startX = TimeToX(plot, startTicks);
            double endX = TimeToX(plot, endTicks);
            // The x values are ordered and clamped to the plot. A collapsed span is widened to 1
            // px, unless it sits at the right edge.
            double left = Math.Max(plot.Left, Math.Min(startX, endX));
            double right = Math.Min(plot.Right, Math.Max(startX, endX));
            if (right <= left)
                right = Math.Min(plot.Right, left + 1);
            drawingContext.DrawRectangle(brush, null,
                new Rect(left, plot.Top, Math.Max(0, right - left), plot.Height));
        }

        private void DrawAbsLamp(DrawingContext drawingContext)
        {
            // 49×40 lamp placed 12 px from the left and 11 px above the bottom, clamped to 0 at
            // the top.
            Rect lamp = new Rect(TelemetryGraphLayout.LampLeft,
                Math.Max(0, ActualHeight - TelemetryGraphLayout.LampHeight - TelemetryGraphLayout.LampBottom),
                TelemetryGraphLayout.LampWidth, TelemetryGraphLayout.LampHeight);
            drawingContext.DrawImage(GetLampBitmap(_absActive
                ? AbsLampImages.On : AbsLampImages.Off), lamp);
        }

        /// <summary>
        /// Rasterizes each source once at the current DPI and caches the result; a DPI change
        /// empties the cache. The pixel size is the logical size times the scale, rounded up. For
        /// example, 49×40 at scale 1.25 gives 62×50 pixels at 120 DPI, which maps back to 49×40
        /// logical units.
        /// </summary>
        private BitmapSource GetLampBitmap(ImageSource source)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            if (dpi.DpiScaleX != _lampDpi.DpiScaleX || dpi.DpiScaleY != _lampDpi.DpiScaleY)
            {
                _lampBitmaps.Clear();
                _lampDpi = dpi;
            }
            BitmapSource bitmap;
            if (_lampBitmaps.TryGetValue(source, out bitmap))
                return bitmap;

            double logicalWidth = TelemetryGraphLayout.LampWidth;
            double logicalHeight = TelemetryGraphLayout.LampHeight;
            RenderTargetBitmap render = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(logicalWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(logicalHeight * dpi.DpiScaleY)),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
                dc.DrawImage(source, new Rect(0, 0, logicalWidth, logicalHeight));
            render.Render(visual);
            render.Freeze();
            _lampBitmaps[source] = render;
            return render;
        }

        /// <summary>
        /// Builds one polyline from the snapshot columns, skipping any stamped after the frame
        /// time. It ends at the right edge with the live value. Fewer than two points, as with an
        /// empty snapshot, draws nothing.
        /// </summary>
        private void DrawTrace(DrawingContext drawingContext, Rect plot, int axis, Pen pen)
        {
            _tracePoints.Clear();
            for (int index = 0; index < _columnSnapshot.Count; index++)
            {
                TraceColumn column = _columnSnapshot[index];
                if (column.Ticks > _renderTicks)
                    continue;
                AddTracePoint(new Point(TimeToX(plot, column.Ticks),
                    ValueToY(plot, ColumnValue(column, axis))));
            }
            AddTracePoint(new Point(plot.Right, ValueToY(plot, CurrentValue(axis))));

            if (_tracePoints.Count < 2)
                return;

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext sgc = geometry.Open())
            {
                sgc.BeginFigure(_tracePoints[0], false, false);
                for (int pointIndex = 1; pointIndex < _tracePoints.Count; pointIndex++)
                    sgc.LineTo(_tracePoints[pointIndex], true, false);
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Axis 0 is throttle, 1 is brake and 2 is clutch; any other axis reads the handbrake.
        /// </summary>
        private static ushort ColumnValue(TraceColumn column, int axis)
        {
            switch (axis)
            {
                case 0: return column.Throttle;
                case 1: return column.Brake;
                case 2: return column.Clutch;
                default: return column.Handbrake;
            }
        }

        private ushort CurrentValue(int axis)
        {
            switch (axis)
            {
                case 0: return _throttle;
                case 1: return _brake;
                case 2: return _clutch;
                default: return _handbrake;
            }
        }

        /// <summary>
        /// Collapses flat runs: when the last two points already share the new Y, the last point is
        /// moved instead of adding another. For example, Y values 10, 10, 10, 12 end as three
        /// points.
        /// </summary>
        private void AddTracePoint(Point point)
        {
            int pointCount = _tracePoints.Count;
            if (pointCount >= 2)
            {
                Point previous = _tracePoints[pointCount - 1];
                if (previous.Y == point.Y && _tracePoints[pointCount - 2].Y == point.Y)
                {
                    _tracePoints[pointCount - 1] = point;
                    return;
                }
            }
            _tracePoints.Add(point);
        }

        /// <summary>
        /// Draws a 5 px bar: a track from yMin to yMax, and a fill from the bottom proportional to
        /// value/65535. The bottom mark lights at a raw value of 66 or more; the top mark lights
        /// only when IsDisplayedAsFullPress holds.
        /// </summary>
        private void DrawMeter(DrawingContext drawingContext, double centerX, Rect plot,
            ushort value, Brush fill, Brush track)
        {
            double top = plot.Top + TelemetryGraphLayout.MeterTopOffset;
            double bottom = plot.Bottom - TelemetryGraphLayout.MeterBottomOffset;
            double indicatorHalfHeight = 1.5;
            double yMin = top + indicatorHalfHeight + TelemetryGraphLayout.MeterIndicatorGap;
            double yMax = bottom - indicatorHalfHeight - TelemetryGraphLayout.MeterIndicatorGap;
            double range = Math.Max(1, yMax - yMin);
            drawingContext.DrawRoundedRectangle(track, null,
                new Rect(centerX - 2.5, yMin, TelemetryGraphLayout.MeterBarWidth, range),
                TelemetryGraphLayout.MeterCornerRadius, TelemetryGraphLayout.MeterCornerRadius);

            double fillHeight = range * value / 65535.0;
            if (fillHeight > 0)
                drawingContext.DrawRoundedRectangle(fill, null,
                    new Rect(centerX - 2.5, yMax - fillHeight, TelemetryGraphLayout.MeterBarWidth, fillHeight),
                    TelemetryGraphLayout.MeterCornerRadius, TelemetryGraphLayout.MeterCornerRadius);

            Rect bottomMark = new Rect(centerX - 2.5, bottom - 1.5,
                TelemetryGraphLayout.MeterIndicatorWidth, TelemetryGraphLayout.MeterIndicatorHeight);
            Rect topMark = new Rect(centerX - 2.5, top - 1.5,
                TelemetryGraphLayout.MeterIndicatorWidth, TelemetryGraphLayout.MeterIndicatorHeight);
            drawingContext.DrawRoundedRectangle(value >= TelemetryGraphLayout.ActiveThreshold ? fill : track, null,
                bottomMark, TelemetryGraphLayout.MeterCornerRadius, TelemetryGraphLayout.MeterCornerRadius);
            drawingContext.DrawRoundedRectangle(IsDisplayedAsFullPress(value) ? fill : track,
                null, topMark, TelemetryGraphLayout.MeterCornerRadius, TelemetryGraphLayout.MeterCornerRadius);
        }

        /// <summary>
        /// True when the value rounds to 1000 on a 0–1000 scale. For example, 65503 gives 999.51
        /// and rounds up, while 65502 gives 999.496 and rounds to 999.
        /// </summary>
        private static bool IsDisplayedAsFullPress(ushort value)
        {
            return Math.Round(value * 1000.0 / 65535.0) >= 1000.0;
        }

        private double TimeToX(Rect plot, long ticks)
        {
            // Each second before the frame time moves the point 30 px left of the right edge.
            return plot.Right - (TicksToSeconds(_renderTicks - ticks) * TelemetryGraphLayout.PixelsPerSecond);
        }

        /// <summary>
        /// Maps 0 to one pixel below the plot bottom and 65535 to one pixel below the top. With the
        /// 2 px pen, a zero trace falls wholly outside the content clip, so an idle pedal draws no
        /// visible line.
        /// </summary>
        private static double ValueToY(Rect plot, ushort value)
        {
            double lineExcess = 1;
            return plot.Bottom + lineExcess - ((plot.Height * value) / 65535.0);
        }

        private static long SecondsToTicks(double seconds)
        {
            return (long)(seconds * Stopwatch.Frequency);
        }

        private static double TicksToSeconds(long ticks)
        {
            return ticks / (double)Stopwatch.Frequency;
        }

        /// <summary>
        /// A key that is missing or not a Brush gets a frozen solid brush instead.
        /// </summary>
        private Brush ResourceBrush(string key, Color fallback)
        {
            Brush brush = TryFindResource(key) as Brush;
            if (brush != null)
                return brush;
            SolidColorBrush result = new SolidColorBrush(fallback);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Callers hold _sync. A repeated state is dropped; after 512 edges the oldest is
        /// overwritten.
        /// </summary>
        private void AddAbsTransitionLocked(long ticks, bool active)
        {
            if (_hasAbsState && _lastAbsState == active)
                return;

            _hasAbsState = true;
            _lastAbsState = active;
            _transitions[_transitionNext] = new AbsTransition { Ticks = ticks, Active = active };
            _transitionNext = (_transitionNext + 1) % TransitionCapacity;
            if (_transitionCount < TransitionCapacity)
                _transitionCount++;
        }

        /// <summary>
        /// Resets only the indices and counts, which limit what gets read, along with the dedupe
        /// state and the rendered-frame flag. Callers hold _sync.
        /// </summary>
        private void ClearLocked()
        {
            _columnNext = 0;
            _columnCount = 0;
            _transitionNext = 0;
            _transitionCount = 0;
            _hasAbsState = false;
            _lastAbsState = false;
            _lastValueChangeTicks = 0;
            _hasRenderedFrame = false;
        }
    }
}
