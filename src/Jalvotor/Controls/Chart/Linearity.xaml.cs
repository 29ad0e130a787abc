using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Jalvotor.Controls.Chart
{
    public partial class Linearity : UserControl
    {
        // ---------------------------
        // Dependency Properties
        // ---------------------------

        /// <summary>
        /// Tension applied to the interpolating spline curve.
        ///
        /// Range: 0.0 .. 1.0
        /// 0.0 = sharpest bend, press gets heavy quickly. (more like onoff)
        /// 1.0 = smoothest transition, more gradual onset. (more analog feel)
        ///
        /// Higher values give a smoother, more gradual transition between points.
        /// Lower values make the curve react more sharply to pressure changes.
        /// </summary>
        public static readonly DependencyProperty TensionProperty =
            DependencyProperty.Register(
                nameof(Tension),
                typeof(double),
                typeof(Linearity),
                new PropertyMetadata(
                    DefaultTension,
                    OnAnyChanged));

        /// <summary>
        /// Gets or sets the spline tension value.
        /// </summary>
        public double Tension
        {
            get => (double)GetValue(TensionProperty);
            // Only writes through this wrapper are clamped; bindings, styles and direct SetValue
            // skip it, so every reader clamps Tension again.
            set => SetValue(TensionProperty, Clamp01(value));
        }

        /// <summary>Editable control point at X = 0.2.</summary>
        public static readonly DependencyProperty P2Property =
            DependencyProperty.Register(
                nameof(P2),
                typeof(double),
                typeof(Linearity),
                new PropertyMetadata(
                    0.20,
                    OnAnyChanged));

        /// <summary>Gets or sets editable control point P2 (X = 0.2).</summary>
        public double P2
        {
            get => (double)GetValue(P2Property);
            // As with Tension, bindings and SetValue skip this clamp, so GetYs clamps P2..P5 again
            // before drawing.
            set => SetValue(P2Property, Clamp01(value));
        }

        /// <summary>Editable control point at X = 0.4.</summary>
        public static readonly DependencyProperty P3Property =
            DependencyProperty.Register(
                nameof(P3),
                typeof(double),
                typeof(Linearity),
                new PropertyMetadata(
                    0.40,
                    OnAnyChanged));

        /// <summary>Gets or sets editable control point P3 (X = 0.4).</summary>
        public double P3
        {
            get => (double)GetValue(P3Property);
            set => SetValue(P3Property, Clamp01(value));
        }

        /// <summary>Editable control point at X = 0.6.</summary>
        public static readonly DependencyProperty P4Property =
            DependencyProperty.Register(
                nameof(P4),
                typeof(double),
                typeof(Linearity),
                new PropertyMetadata(
                    0.60,
                    OnAnyChanged));

        /// <summary>Gets or sets editable control point P4 (X = 0.6).</summary>
        public double P4
        {
            get => (double)GetValue(P4Property);
            set => SetValue(P4Property, Clamp01(value));
        }

        /// <summary>Editable control point at X = 0.8.</summary>
        public static readonly DependencyProperty P5Property =
            DependencyProperty.Register(
                nameof(P5),
                typeof(double),
                typeof(Linearity),
                new PropertyMetadata(
                    0.80,
                    OnAnyChanged));

        /// <summary>Gets or sets editable control point P5 (X = 0.8).</summary>
        public double P5
        {
            get => (double)GetValue(P5Property);
            set => SetValue(P5Property, Clamp01(value));
        }

        /// <summary>
        /// Packed representation of P2..P5 as bytes [P2,P3,P4,P5].
        ///
        /// Mapping: byte / 255 = normalized 0..1.
        /// Null or length != 4 is ignored safely.
        /// </summary>
        public static readonly DependencyProperty ActivePointsBytesProperty =
            DependencyProperty.Register(
                nameof(ActivePointsBytes),
                typeof(byte[]),
                typeof(Linearity),
                new PropertyMetadata(new byte[] { 51, 102, 153, 204 }, OnActivePointsBytesChanged));

        /// <summary>Gets or sets the packed [P2,P3,P4,P5] bytes.</summary>
        public byte[] ActivePointsBytes
        {
            get => (byte[])GetValue(ActivePointsBytesProperty);
            set
            {
                // SetValue already runs OnActivePointsBytesChanged, which applies the bytes to
                // P2..P5 and redraws.
                SetValue(ActivePointsBytesProperty, value);
                // Reapplying the same bytes gives the same doubles, so P2..P5 raise no further
                // change here.
                ApplyActivePointsBytesToPValues(ActivePointsBytes);
                Redraw();
            }
        }

        /// <summary>
        /// Current raw input value (0..32767) used to determine the fill amount.
        /// Bound externally — this control does not capture real input.
        /// </summary>
        public static readonly DependencyProperty CurrentInputRawProperty =
            DependencyProperty.Register(
                nameof(CurrentInputRaw),
                typeof(int),
                typeof(Linearity),
                new PropertyMetadata(0, OnAnyChanged));

        /// <summary>Gets or sets the current raw input value (0..32767).</summary>
        public int CurrentInputRaw
        {
            get => (int)GetValue(CurrentInputRawProperty);
            set => SetValue(CurrentInputRawProperty, ClampRaw(value));
        }

        /// <summary>Editable points rendering radius in pixels.</summary>
        public static readonly DependencyProperty PointRadiusProperty =
            DependencyProperty.Register(
                nameof(PointRadius),
                typeof(double),
                typeof(Linearity),
                new PropertyMetadata(
                    DefaultPointRadius,
                    OnAnyChanged));

        /// <summary>Gets or sets the rendered point radius in pixels.</summary>
        public double PointRadius
        {
            get => (double)GetValue(PointRadiusProperty);
            set => SetValue(PointRadiusProperty, value);
        }

        /// <summary>
        /// When true, the interior background is filled with a dark neutral color.
        /// When false, the interior remains transparent.
        /// </summary>
        public static readonly DependencyProperty IsDarkThemeProperty =
            DependencyProperty.Register(
                nameof(IsDarkTheme),
                typeof(bool),
                typeof(Linearity),
                new PropertyMetadata(false, OnAnyChanged));

        /// <summary>Gets or sets a value indicating whether dark theme background is enabled.</summary>
        public bool IsDarkTheme
        {
            get => (bool)GetValue(IsDarkThemeProperty);
            set => SetValue(IsDarkThemeProperty, value);
        }

        /// <summary>
        /// Routed event raised when the curve shape changes (for example, when editable points are dragged)
        /// and the host should save/export the updated P2..P5 values.
        /// </summary>
        public static readonly RoutedEvent CurveChangedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(CurveChanged),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(Linearity));

        /// <summary>Occurs when the curve shape changes and should be exported.</summary>
        public event RoutedEventHandler CurveChanged
        {
            add => AddHandler(CurveChangedEvent, value);
            remove => RemoveHandler(CurveChangedEvent, value);
        }

        // ---------------------------
        // Constants / Defaults
        // ---------------------------

        /// <summary>Default curve tension value.</summary>
        private const double DefaultTension = 0.99;

        /// <summary>Raw pressure maximum for this device.</summary>
        private const int PedalMaxValue = 32767;

        /// <summary>Grid / inactive point color.</summary>
        private static readonly Color NeutralGrayColor = Color.FromRgb(180, 180, 180);

        /// <summary>Active curve stroke color.</summary>
        private static readonly Color AccentBlueColor = Color.FromRgb(0, 125, 215);

        /// <summary>Fill color.</summary>
        private static readonly Color FillGreenColor = Color.FromRgb(65, 175, 80);

        /// <summary>Default dark-theme interior background.</summary>
        private static readonly Color DarkBackgroundColor = Color.FromRgb(24, 24, 24);

        /// <summary>Grid opacity.</summary>
        private const double GridOpacity = 0.20;

        /// <summary>Dashed guide opacity.</summary>
        private const double GuideOpacity = 0.50;

        /// <summary>Fill opacity.</summary>
        private const double ProgressFillOpacity = 1.0;

        /// <summary>Default rendered point radius.</summary>
        private const double DefaultPointRadius = 4.0;

        /// <summary>Default active curve stroke thickness.</summary>
        private const double CurveStrokeThickness = 1.0;

        /// <summary>
        /// Fixed X positions for the six control points:
        /// P1 (0,0), P2, P3, P4, P5, P6 (1,1).
        /// </summary>
        private static readonly double[] Xs = { 0.0, 0.2, 0.4, 0.6, 0.8, 1.0 };

        /// <summary>Dash pattern for guide lines.</summary>
        private static readonly DoubleCollection GuideDashArray = new DoubleCollection { 4, 4 };

        /// <summary>
        /// Read by both DrawCurve and DrawPoints; UpdateEnabledState swaps it to gray while the
        /// control is disabled.
        /// </summary>
        private Brush _curveStroke = new SolidColorBrush(AccentBlueColor);

        /// <summary>
        /// Set while values are copied between P2..P5 and ActivePointsBytes, so neither change
        /// callback echoes the other.
        /// </summary>
        private bool _syncingActiveBytes;

        // ---------------------------
        // Editable point mouse state
        // ---------------------------

        /// <summary>Index of the point currently being dragged (1..4), or -1.</summary>
        private int _dragIndex = -1;

        /// <summary>True while the user is dragging a point.</summary>
        private bool _dragging;

        /// <summary>
        /// Snapshot of all four values at mouse-down; mouse-up compares against it to decide
        /// whether CurveChanged is raised.
        /// </summary>
        private double _dragStartP2;
        private double _dragStartP3;
        private double _dragStartP4;
        private double _dragStartP5;

        /// <summary>
        /// Initializes the control and performs the initial render.
        /// </summary>
        public Linearity()
        {
            InitializeComponent();

            // Pixel snapping works with the half-pixel offsets used for grid and guide lines to
            // keep 1px lines sharp.
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            // Only changes are reported, so a control that stays enabled keeps the blue stroke
            // from the field initializer.
            IsEnabledChanged += ControlIsEnabledChanged;

            // Ensure P-values share the same packed-byte representation.
            ApplyActivePointsBytesToPValues(ActivePointsBytes);

            // The default bytes 51, 102, 153 and 204 divided by 255 give exactly 0.2, 0.4, 0.6 and
            // 0.8, the P defaults, so the call above raises no change and this first draw is
            // needed.
            Redraw();
        }

        /// <summary>
        /// Called when P2..P5, tension, size, current input, or theme changes.
        /// Synchronizes ActivePointsBytes.
        /// </summary>
        private static void OnAnyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (Linearity)d;

            // When P-values change, keep packed bytes synchronized (unless we are syncing).
            if (!c._syncingActiveBytes &&
                (ReferenceEquals(e.Property, P2Property) ||
                 ReferenceEquals(e.Property, P3Property) ||
                 ReferenceEquals(e.Property, P4Property) ||
                 ReferenceEquals(e.Property, P5Property)))
            {
                // Skipped while bytes are being applied, so the caller's array stays the stored
                // value instead of being replaced by copies that mix new and old P values.
                c.UpdateActivePointsBytesFromPValues();
            }

            // Every change, including each CurrentInputRaw update, clears and rebuilds all child
            // elements.
            c.Redraw();
        }

        /// <summary>
        /// Called when ActivePointsBytes changes intentionally.
        /// Applies to P2..P5 and redraws.
        /// </summary>
        private static void OnActivePointsBytesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (Linearity)d;

            // If the change is caused by internal sync, do not echo it back.
            if (c._syncingActiveBytes)
            {
                return;
            }

            // Must be set before the P writes below; each write would otherwise rebuild
            // ActivePointsBytes through OnAnyChanged.
            c._syncingActiveBytes = true;
            try
            {
                c.ApplyActivePointsBytesToPValues(e.NewValue as byte[]);
            }
            finally
            {
                c._syncingActiveBytes = false;
            }

            // Each P write above already redrew; this call also covers a null or short array that
            // changed nothing.
            c.Redraw();
        }

        /// <summary>
        /// Applies packed [P2,P3,P4,P5] bytes into P2..P5 dependency properties.
        /// </summary>
        private void ApplyActivePointsBytesToPValues(byte[] bytes)
        {
            // Arrays longer than four are accepted and only their first four bytes are used; null
            // or shorter arrays leave P2..P5 unchanged.
            if (bytes == null || bytes.Length < 4)
            {
                return;
            }

            // Worked: byte 51 gives 51 / 255 = 0.2, byte 128 gives about 0.502.
            P2 = ByteTo01(bytes[0]);
            P3 = ByteTo01(bytes[1]);
            P4 = ByteTo01(bytes[2]);
            P5 = ByteTo01(bytes[3]);
        }

        /// <summary>
        /// Updates ActivePointsBytes from P2..P5.
        /// </summary>
        private void UpdateActivePointsBytesFromPValues()
        {
            _syncingActiveBytes = true;
            try
            {
                var bytes = new byte[4];
                // Quantizes to steps of 1/255, about 0.0039. P2..P5 keep full precision, so the
                // packed bytes can differ from a dragged value by up to half a step.
                bytes[0] = ToByte(P2);
                bytes[1] = ToByte(P3);
                bytes[2] = ToByte(P4);
                bytes[3] = ToByte(P5);
                // A new array every time, so the property change always fires; the flag keeps
                // OnActivePointsBytesChanged from applying it back.
                SetValue(ActivePointsBytesProperty, bytes);
            }
            finally
            {
                _syncingActiveBytes = false;
            }
        }

        /// <summary>Redraws whenever the control is resized.</summary>
        private void Surface_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Redraw();
        }

        /// <summary>
        /// Handles mouse-down events on the surface, enabling point dragging.
        /// </summary>
        private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(Surface);

            // Searches the markers from the last Redraw; a click elsewhere leaves _dragIndex at -1
            // and the event unhandled.
            _dragIndex = HitTest(p);
            if (_dragIndex != -1)
            {
                _dragging = true;
                // Capture goes to Surface, not the marker, because every P change redraws and
                // replaces the marker ellipses; it also keeps moves outside the control arriving.
                Surface.CaptureMouse();

                _dragStartP2 = P2;
                _dragStartP3 = P3;
                _dragStartP4 = P4;
                _dragStartP5 = P5;

                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles mouse movement during drag, updating point Y values.
        /// </summary>
        private void Surface_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }

            // Recomputed on each move, so a resize during a drag still maps the pointer correctly.
            var r = GetInnerRect();
            var p = e.GetPosition(Surface);

            // Convert mouse Y to normalized Y (0..1), where 1 is top.
            double y = (r.Bottom - p.Y) / r.Height;
            // Worked: inner top 2 and height 196 (bottom 198) with mouse Y 100 gives 98 / 196 =
            // 0.5. Dragging beyond the frame pins the value at 0 or 1.
            y = Clamp01(y);

            // Only Y changes and X stays fixed. Points may cross, so P3 can lie below P2 and the
            // curve need not rise.
            switch (_dragIndex)
            {
                case 1:
                    P2 = y;
                    break;
                case 2:
                    P3 = y;
                    break;
                case 3:
                    P4 = y;
                    break;
                case 4:
                    P5 = y;
                    break;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Ends the interactivity on mouse up and raises CurveChanged when values changed.
        /// </summary>
        private void Surface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                Surface.ReleaseMouseCapture();

                // CurveChanged fires once per drag, on release rather than on each move, and not
                // when the point ends where it started.
                if (HasActivePointsChangedSinceDragStart())
                {
                    RaiseEvent(new RoutedEventArgs(CurveChangedEvent));
                }

                _dragIndex = -1;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Capture taken away mid-drag, for example by switching windows, ends the drag as a
        /// release would. Mouse up clears _dragging before it releases capture, so a drag ends
        /// only once.
        /// </summary>
        private void Surface_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }

            _dragging = false;
            if (HasActivePointsChangedSinceDragStart())
            {
                RaiseEvent(new RoutedEventArgs(CurveChangedEvent));
            }
            _dragIndex = -1;
        }

        /// <summary>Returns true when P2..P5 differ from their drag-start values.</summary>
        private bool HasActivePointsChangedSinceDragStart()
        {
            // The 1e-9 tolerance ignores floating-point noise; all four values are compared even
            // though only one is dragged.
            return
                Math.Abs(P2 - _dragStartP2) > 0.000000001 ||
                Math.Abs(P3 - _dragStartP3) > 0.000000001 ||
                Math.Abs(P4 - _dragStartP4) > 0.000000001 ||
                Math.Abs(P5 - _dragStartP5) > 0.000000001;
        }

        // ---------------------------
        // Drawing
        // ---------------------------

        /// <summary>
        /// Clears and redraws all visuals: background, grid, guides, curve, points, fill.
        /// </summary>
        private void Redraw()
        {
            // Skips drawing until InitializeComponent has assigned Surface.
            if (Surface == null)
            {
                return;
            }

            // Child order is drawing order, and HitTest reads the marker ellipses back from this
            // collection.
            Surface.Children.Clear();

            var r = GetInnerRect();

            DrawInnerBackground(r);

            // 0/25/50/75/100% Y lines
            DrawGrid5Horizontal(r);

            // Dashed guides
            DrawGuidesDashed(r);

            // Frame + diagonal
            DrawFrame(r);
            DrawDiagonal(r);

            // Fill + curve + points
            DrawFill(r);
            // Added after the fill so the stroke stays visible over it; the points come last so
            // the markers cover the curve.
            DrawCurve(r);
            DrawPoints(r);
        }

        /// <summary>
        /// Calculates the inner drawing rectangle. 
        /// The border is deducted by 2x 1px border thickness.
        /// </summary>
        private Rect GetInnerRect()
        {
            // Before layout ActualWidth is 0. The floor of 1 keeps the rect non-empty and keeps
            // the division by Height in MouseMove non-zero.
            var w = Math.Max(1.0, Surface.ActualWidth);
            var h = Math.Max(1.0, Surface.ActualHeight);

            // Reserve a 1px border on each side; use a 2px inset to keep geometry inside.
            const double insetPx = 2.0;
            // Worked: a 200x100 surface gives Rect(2, 2, 196, 96). Max(1, ...) matters because
            // Rect throws on a negative width or height.
            return new Rect(
                insetPx,
                insetPx,
                Math.Max(1.0, w - 2*insetPx),
                Math.Max(1.0, h - 2*insetPx));
        }

        /// <summary>
        /// Draws a filled rectangle behind the interior when IsDarkTheme is enabled.
        /// </summary>
        private void DrawInnerBackground(Rect r)
        {
            if (!IsDarkTheme)
            {
                return;
            }

            var bg = new Rectangle
            {
                Width = r.Width,
                Height = r.Height,
                Fill = new SolidColorBrush(DarkBackgroundColor),
                Stroke = null,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(bg, r.Left);
            Canvas.SetTop(bg, r.Top);

            Surface.Children.Add(bg);
        }

        /// <summary>
        /// Draws the horizontal grid lines at 0/25/50/75/100% Y, spanning the full interior width.
        /// </summary>
        private void DrawGrid5Horizontal(Rect r)
        {
            // Horizontal grid lines only (0, 25, 50, 75, 100)
            for (int i = 0; i < 5; i++)
            {
                double y01 = i / 4.0;

                // Rounding and then adding 0.5 centres the 1px line on a device pixel. Worked: top
                // 2, height 96 and i = 1 give 2 + 24 = 26, drawn at 26.5.
                double yPx = Math.Round(r.Top + y01 * r.Height) + 0.5;

                // Full interior width
                AddLine(r.Left, yPx, r.Right, yPx, NeutralGrayColor, GridOpacity, false);
            }
        }

        /// <summary>
        /// Draws dashed interior guides at X = 0.2, 0.4, 0.6, and 0.8.
        /// </summary>
        private void DrawGuidesDashed(Rect r)
        {
            // Interior guides at 0.2, 0.4, 0.6, 0.8
            for (int i = 1; i < Xs.Length - 1; i++)
            {
                // The loop skips X = 0 and 1, which lie on the frame. Worked: left 2, width 196
                // and X 0.2 give 41.2, snapped to 41.5.
                double x = r.Left + Xs[i] * r.Width;

                // Snap x to half-pixel for crisp dashed vertical line
                x = Math.Round(x) + 0.5;

                AddLine(x, r.Top, x, r.Bottom, NeutralGrayColor, GuideOpacity, true);
            }
        }

        /// <summary>
        /// Draws the rectangle frame representing the graph bounds.
        /// </summary>
        private void DrawFrame(Rect r)
        {
            var rect = new Rectangle
            {
                Width = r.Width,
                Height = r.Height,
                Stroke = new SolidColorBrush(NeutralGrayColor),
                StrokeThickness = 1.0,
                Fill = Brushes.Transparent,
                Opacity = 1.0,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(rect, r.Left);
            Canvas.SetTop(rect, r.Top);

            Surface.Children.Add(rect);
        }

        /// <summary>
        /// Draws the identity diagonal (P1 to P6).
        /// </summary>
        private void DrawDiagonal(Rect r)
        {
            // Draw identity line from bottom-left to top-right with low opacity
            AddLine(r.Left, r.Bottom, r.Right, r.Top, NeutralGrayColor, 0.25, false);
        }

        /// <summary>
        /// Fills the area under the estimated spline curve up to CurrentInputRaw.
        /// </summary>
        private void DrawFill(Rect r)
        {
            // x01 is the normalized raw input value, used to determine where to fill up to.
            // It does NOT represent a direct output, just the max fill threshold.
            double x01 = RawTo01(CurrentInputRaw);

            // An input of 0 draws no fill. Worked: raw 16384 gives 16384 / 32767 ≈ 0.50002 of the
            // width.
            if (x01 <= 0.0)
            {
                return;
            }

            var brush = new SolidColorBrush(FillGreenColor);
            brush.Opacity = ProgressFillOpacity;

            var path = new Path
            {
                Fill = brush,
                Stroke = null,
                Data = BuildFillGeometry(r, x01),
                IsHitTestVisible = false
            };

            Surface.Children.Add(path);
        }

        /// <summary>
        /// Renders the computed curve as a smooth path.
        /// </summary>
        private void DrawCurve(Rect r)
        {
            var path = new Path
            {
                Stroke = _curveStroke,
                StrokeThickness = CurveStrokeThickness,
                Data = BuildSmoothCurveGeometry(r),
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };

            // The path data is already snapped/clamped in BuildSmoothCurveGeometry.
            Surface.Children.Add(path);
        }

        /// <summary>
        /// Renders point markers at each control point position.
        /// </summary>
        private void DrawPoints(Rect r)
        {
            double[] ys = GetYs();

            var inactive = new SolidColorBrush(NeutralGrayColor);
            var active = _curveStroke;

            for (int i = 0; i < Xs.Length; i++)
            {
                // Indices 0 and 5 are the fixed corners (0,0) and (1,1); only 1..4 are
                // hit-testable and draggable.
                bool isFixed = (i == 0 || i == Xs.Length - 1);
                bool editable = (i >= 1 && i <= Xs.Length - 2);

                var p = ToCanvas(Xs[i], ys[i], r);

                var ellipse = new Ellipse
                {
                    Width = PointRadius * 2.0,
                    Height = PointRadius * 2.0,
                    Fill = isFixed ? inactive : active,
                    Stroke = isFixed ? inactive : active,
                    StrokeThickness = 1.0,
                    Opacity = 1.0,
                    Tag = i, // editable indices: 1..4
                    IsHitTestVisible = editable // only editable are hit-testable
                };

                if (editable)
                {
                    ellipse.Cursor = System.Windows.Input.Cursors.SizeNS;
                }

                // Offset by the radius so the ellipse is centred on the point; HitTest adds the
                // radius back to recover the centre.
                Canvas.SetLeft(ellipse, p.X - PointRadius);
                Canvas.SetTop(ellipse, p.Y - PointRadius);

                Surface.Children.Add(ellipse);
            }
        }

        // ---------------------------
        // Hit testing (editable points)
        // ---------------------------

        /// <summary>
        /// Determines if a point on the surface corresponds to one of the editable ellipse points.
        /// Returns 1..4 when P2..P5 is hit, otherwise -1.
        /// </summary>
        private int HitTest(Point p)
        {
            // When markers overlap, the first match in child order wins.
            foreach (var child in Surface.Children)
            {
                if (!(child is Ellipse e))
                {
                    continue;
                }

                if (!(e.Tag is int idx))
                {
                    continue;
                }

                if (idx < 1 || idx > 4)
                {
                    continue;
                }

                double left = Canvas.GetLeft(e) + PointRadius;
                double top = Canvas.GetTop(e) + PointRadius;

                double dx = p.X - left;
                double dy = p.Y - top;

                // Accepts points within radius × √2 of the centre, about 5.7 px at the default
                // radius of 4, slightly wider than the drawn marker.
                if ((dx * dx + dy * dy) <= (PointRadius * PointRadius * 2.0))
                {
                    return idx;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the six normalized Y values: [0, P2, P3, P4, P5, 1].
        /// </summary>
        private double[] GetYs()
        {
            // Clamped again because SetValue and bindings skip the property setters.
            return new[]
            {
                0.0,
                Clamp01(P2),
                Clamp01(P3),
                Clamp01(P4),
                Clamp01(P5),
                1.0
            };
        }

        // ---------------------------
        // Geometry
        // ---------------------------

        /// <summary>
        /// Builds a smooth interpolating curve geometry through the 6 points using a spline-like approach.
        /// </summary>
        private Geometry BuildSmoothCurveGeometry(Rect r)
        {
            var ys = GetYs();

            var pts = new Point[Xs.Length];
            for (int i = 0; i < Xs.Length; i++)
            {
                pts[i] = ToCanvas(Xs[i], ys[i], r);
            }

            if (pts.Length < 2)
            {
                return Geometry.Empty;
            }

            // At 1, tension / 6 gives the standard uniform Catmull-Rom handles. At 0 both handles
            // sit on the segment ends and each segment is a straight line.
            double tension = Clamp01(Tension);

            var fig = new PathFigure
            {
                StartPoint = pts[0],
                IsClosed = false,
                IsFilled = false
            };

            for (int i = 0; i < pts.Length - 1; i++)
            {
                // At the ends the missing neighbour is replaced by the end point itself, so the
                // first and last tangents use only one neighbour.
                var p0 = pts[Math.Max(i - 1, 0)];
                var p1 = pts[i];
                var p2 = pts[i + 1];
                var p3 = pts[Math.Min(i + 2, pts.Length - 1)];

                // Catmull-Rom to Bezier (uniform)
                var c1 = new Point(
                    p1.X + (p2.X - p0.X) * (tension / 6.0),
                    p1.Y + (p2.Y - p0.Y) * (tension / 6.0));

                var c2 = new Point(
                    p2.X - (p3.X - p1.X) * (tension / 6.0),
                    p2.Y - (p3.Y - p1.Y) * (tension / 6.0));

                // Constrain to inner bounds to prevent any over/under swing outside edge rows/columns.
                c1 = ClampToRect(c1, r);
                // Clamping to r in canvas space matches EvaluateSmooth01 clamping to the unit
                // square, because ToCanvas maps that square onto r. This keeps the fill edge on
                // the drawn curve.
                c2 = ClampToRect(c2, r);

                // Catmull-Rom does not produce monotonic curves between points, however this clamp prevents visual overshoot outside the inner frame.

                fig.Segments.Add(new BezierSegment(c1, c2, p2, true));
            }

            return new PathGeometry(new[] { fig });
        }

        /// <summary>
        /// Builds a filled geometry from (0,0) to the curve up to x01, and then returns to the baseline.
        /// </summary>
        private Geometry BuildFillGeometry(Rect r, double x01)
        {
            x01 = Clamp01(x01);
            if (x01 <= 0.0)
            {
                return Geometry.Empty;
            }

            // Bottom-left
            var bottomLeft = new Point(r.Left, r.Bottom);

            // Start at (0,0) -> canvas
            var p0 = ToCanvas(0.0, 0.0, r);

            // We'll evaluate the "estimate" curve by sampling intermediate X values.
            // Implementation: build a coarse polyline by sampling the spline at several x positions.
            // This keeps behavior stable without depending on exact Bezier evaluation.

            const int steps = 160;

            var fillGeometry = new StreamGeometry();
            using (var ctx = fillGeometry.Open())
            {
                // The figure starts at the bottom-left corner, which is also where curve point
                // (0,0) maps, so the next LineTo has zero length.
                ctx.BeginFigure(bottomLeft, true, true);

                // Start at baseline-left.
                ctx.LineTo(p0, false, false);

                // Sample across x from 0..x01.
                for (int s = 1; s <= steps; s++)
                {
                    // Worked: at full input each step is 1/160 of the width, about 1.2 px on a 196
                    // px rect; smaller inputs are sampled more densely.
                    double xs = (x01 * (s / (double)steps));
                    // Uses the same segment math as the stroke, so the top of the fill follows the
                    // drawn curve to within the sampling error.
                    double ys = EvaluateSmooth01(xs);
                    var pt = ToCanvas(xs, ys, r);
                    ctx.LineTo(pt, false, true);
                }

                // Close down to baseline at x01 and back to start.
                var pEnd = ToCanvas(x01, 0.0, r);
                // The closed figure adds the baseline edge from here back to the bottom-left
                // start.
                ctx.LineTo(pEnd, false, false);
            }

            return fillGeometry;
        }

        /// <summary>
        /// Evaluates the smooth curve estimate at x01 using the same interpolation method
        /// as the interactive spline renderer:
        /// - Catmull-Rom -> Bezier control points
        /// - 1/6 tension scaling
        /// - segment bounds clamp
        /// - cubic Bezier evaluation per segment
        ///
        /// x01 is clamped to [0..1].  
        /// Returns a normalized clamped result [0..1].
        /// </summary>
        private double EvaluateSmooth01(double x01)
        {
            // Sanitize everything
            x01 = Clamp01(x01);
            if (x01 <= 0.0)
            {
                return 0.0;
            }

            if (x01 >= 1.0)
            {
                return 1.0;
            }

            var ys = GetYs();

            // X positions per point are deterministic (0.0,0.2,0.4,0.6,0.8,1.0)
            // Find the segment [Xs[i] .. Xs[i+1]] that contains x01
            int seg = 0;
            for (int i = 0; i < Xs.Length - 1; i++)
            {
                // A value on a boundary, such as 0.4, matches the lower segment at t = 1; the
                // result equals the start of the next segment.
                if (x01 >= Xs[i] && x01 <= Xs[i + 1])
                {
                    seg = i;
                    break;
                }
            }

            // Control points for Catmull-Rom -> Bezier follow around seg
            var p0 = new Point(Xs[Math.Max(seg - 1, 0)], ys[Math.Max(seg - 1, 0)]);
            var p1 = new Point(Xs[seg], ys[seg]);
            var p2 = new Point(Xs[seg + 1], ys[seg + 1]);
            var p3 = new Point(Xs[Math.Min(seg + 2, Xs.Length - 1)], ys[Math.Min(seg + 2, ys.Length - 1)]);

            // Tension scaling for Catmull-Rom equivalence
            double k = Clamp01(Tension) / 6.0;

            // Bezier control points influenced by adjacent points
            var c1 = new Point(
                p1.X + (p2.X - p0.X) * k,
                p1.Y + (p2.Y - p0.Y) * k);

            var c2 = new Point(
                p2.X - (p3.X - p1.X) * k,
                p2.Y - (p3.Y - p1.Y) * k);

            // Mirror interactive path: clamp control points into unit rect.
            c1 = new Point(Clamp01(c1.X), Clamp01(c1.Y));
            c2 = new Point(Clamp01(c2.X), Clamp01(c2.Y));

            // Solve cubic Bezier parameter t such that Bx(t) = x01
            // using bounded binary search (guards NaN safety)

            double lo = 0.0;
            double hi = 1.0;

            // Bisection needs Bx to be non-decreasing in t. With X spacing 0.2 and k at most 1/6,
            // each handle lies at most about 0.067 from its own end, so p1.X ≤ c1.X ≤ c2.X ≤ p2.X
            // holds. Twenty halvings narrow t to about 1e-6.
            for (int iter = 0; iter < 20; iter++)
            {
                double mid = (lo + hi) * 0.5;
                double bx = CubicBezier(p1.X, c1.X, c2.X, p2.X, mid);

                if (bx < x01)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            double t = (lo + hi) * 0.5;

            // Return Y(t) normalized, hard-clamped
            double y = CubicBezier(p1.Y, c1.Y, c2.Y, p2.Y, t);
            return Clamp01(y);
        }

        /// <summary>Evaluates a cubic Bézier at normalized parameter t.</summary>
        private static double CubicBezier(double p0, double c1, double c2, double p3, double t)
        {
            double mt = 1.0 - t;
            return
                (mt * mt * mt) * p0 +
                (3.0 * mt * mt * t) * c1 +
                (3.0 * mt * t * t) * c2 +
                (t * t * t) * p3;
        }

        // ---------------------------
        // Utility
        // ---------------------------

        /// <summary>
        /// Converts normalized coordinates (0..1 in x and y) to canvas coordinates inside r.
        /// </summary>
        private static Point ToCanvas(double x01, double y01, Rect r)
        {
            // Y is flipped: normalized 0 maps to r.Bottom and 1 maps to r.Top.
            return new Point(
                r.Left + x01 * r.Width,
                r.Bottom - y01 * r.Height);
        }

        /// <summary>Clamps a value to [0,1].</summary>
        private static double Clamp01(double v)
        {
            if (v < 0.0)
            {
                return 0.0;
            }

            if (v > 1.0)
            {
                return 1.0;
            }

            return v;
        }

        /// <summary>Clamps a raw value to [0,PedalMaxValue].</summary>
        private static int ClampRaw(int v)
        {
            if (v < 0)
            {
                return 0;
            }

            if (v > PedalMaxValue)
            {
                return PedalMaxValue;
            }

            return v;
        }

        /// <summary>Maps raw (0..32767) to normalized (0..1).</summary>
        private static double RawTo01(int raw)
        {
            // Worked: 32767 maps to 1.0 and 16384 to about 0.50002. The clamp covers raw values
            // that bypassed ClampRaw through SetValue.
            return Clamp01((double)raw / PedalMaxValue);
        }

        /// <summary>Clamps a point to the bounds of a rectangle.</summary>
        private static Point ClampToRect(Point p, Rect r)
        {
            double x = p.X;
            if (x < r.Left)
            {
                x = r.Left;
            }

            if (x > r.Right)
            {
                x = r.Right;
            }

            double y = p.Y;
            if (y < r.Top)
            {
                y = r.Top;
            }

            if (y > r.Bottom)
            {
                y = r.Bottom;
            }

            return new Point(x, y);
        }

        /// <summary>Adds a line to the surface for grids/guides/frames.</summary>
        private void AddLine(double x1, double y1, double x2, double y2, Color color, double opacity, bool dashed)
        {
            var brush = new SolidColorBrush(color);
            brush.Opacity = opacity;

            var ln = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = brush,
                StrokeThickness = 1.0,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };

            if (dashed)
            {
                ln.StrokeDashArray = GuideDashArray;
            }

            Surface.Children.Add(ln);
        }

        /// <summary>Maps a byte (0..255) to normalized (0..1).</summary>
        private static double ByteTo01(byte b)
        {
            return b / 255.0;
        }

        /// <summary>Maps a normalized value (0..1) to byte (0..255).</summary>
        private static byte ToByte(double v01)
        {
            v01 = Clamp01(v01);
            // Math.Round rounds halves to even, so 0.5 × 255 = 127.5 becomes 128. Converting byte
            // / 255 back always returns the same byte.
            int i = (int)Math.Round(v01 * 255.0);
            if (i < 0)
            {
                i = 0;
            }

            if (i > 255)
            {
                i = 255;
            }

            return (byte)i;
        }

        /// <summary>Forces a redraw when the enabled state changes.</summary>
        private void ControlIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateEnabledState();
        }

        /// <summary>Applies the enabled/disabled appearance (hit-test + active stroke brush).</summary>
        private void UpdateEnabledState()
        {
            bool enabled = IsEnabled;

            var inactive = new SolidColorBrush(NeutralGrayColor);
            var active = new SolidColorBrush(AccentBlueColor);

            // Disabling blocks all mouse input to the control, so no drag can start while it is
            // disabled.
            IsHitTestVisible = enabled;

            // Applies to: curve stroke, edit point stroke/fill
            _curveStroke = enabled ? active : inactive;

            // Needed because _curveStroke is only read while drawing.
            Redraw();
        }
    }
}
