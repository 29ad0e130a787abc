/*
 * Draws an editable response curve that maps an input of 0–100 to an output of 0–100. The curve
 * runs through fixed end points and four adjustable outputs at inputs 20, 40, 60 and 80, and a
 * green area fills under it up to the current input. Drawing is split over three DrawingVisuals:
 * background grid, fill, and foreground curve with dots. They are stacked in that child order so
 * the curve and frame stay above the fill. Point edits and size or theme changes redraw every
 * layer, while InputPercent redraws only the fill.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IxnoRia.Ui;

namespace IxnoRia.Controls;

internal sealed class ResponseCurveControl : FrameworkElement
{
    /// <summary>
    /// Outputs for inputs 20, 40, 60 and 80, each kept within 0..100; the defaults put every point
    /// on the identity diagonal.
    /// </summary>
    private readonly int[] _points = { 20, 40, 60, 80 };
    /// <summary>
    /// Holds -1 while idle, otherwise the index 0..3 of the point being dragged.
    /// </summary>
    private int _draggedPoint = -1;
    private double _inputPercent;
    private readonly DrawingVisual _backgroundVisual = new();
    private readonly DrawingVisual _fillVisual = new();
    private readonly DrawingVisual _foregroundVisual = new();

    public event Action<int, int>? PointChanged;
    public event EventHandler? DragCompleted;

    public double InputPercent
    {
        get => _inputPercent;
        set
        {
            // The value is clamped to 0..100, and a change smaller than 0.001 is ignored so
            // repeated equal readings skip the fill redraw.
            var clamped = Math.Max(0, Math.Min(100, value));
            if (Math.Abs(_inputPercent - clamped) < 0.001) return;
            _inputPercent = clamped;
            RedrawFill();
        }
    }

    public ResponseCurveControl()
    {
        Width = ResponseCurveLayout.DefaultWidth;
        Height = ResponseCurveLayout.DefaultHeight;
        // Clipping is off so the dots of radius 4.5 drawn at the corners can extend past the
        // bounds.
        ClipToBounds = false;
        SnapsToDevicePixels = true;
        AddVisualChild(_backgroundVisual);
        AddVisualChild(_fillVisual);
        AddVisualChild(_foregroundVisual);
    }

    /// <summary>
    /// Must agree with the three AddVisualChild calls; any index other than 0 or 1 returns the
    /// foreground.
    /// </summary>
    protected override int VisualChildrenCount => 3;

    protected override Visual GetVisualChild(int index) => index switch
    {
        0 => _backgroundVisual,
        1 => _fillVisual,
        _ => _foregroundVisual
    };

    /// <summary>
    /// Clamps each value and redraws without raising PointChanged, so callers can load stored
    /// values without having them echoed back.
    /// </summary>
    public void SetValues(int p1, int p2, int p3, int p4)
    {
        _points[0] = Clamp(p1);
        _points[1] = Clamp(p2);
        _points[2] = Clamp(p3);
        _points[3] = Clamp(p4);
        RedrawStatic();
        RedrawFill();
    }

    internal void RefreshTheme()
    {
        RedrawStatic();
        RedrawFill();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        RedrawStatic();
        RedrawFill();
    }

    private void RedrawStatic()
    {
        // Drawing uses a box one unit smaller than the control, offset by half a unit, so one-unit
        // lines fall on pixel centres instead of spreading across two pixels.
        var drawingWidth = Math.Max(1, ActualWidth - 1);
        var drawingHeight = Math.Max(1, ActualHeight - 1);
        var outer = new Rect(0.5, 0.5, drawingWidth, drawingHeight);
        var cardBackground = Resource("CardBackgroundBrush", Brushes.White);
        var verticalGridBrush = Resource("GraphVerticalBrush", Brushes.LightGray);
        var horizontalGridBrush = Resource("GraphHorizontalBrush", Brushes.Gainsboro);
        var frameBrush = Resource("GraphFrameBrush", Brushes.Gray);
        var accentBrush = Resource("AccentBrush", Brushes.DodgerBlue);

        using (var dc = _backgroundVisual.RenderOpen())
        {
            dc.DrawRectangle(cardBackground, null, outer);

            var verticalPen = new Pen(verticalGridBrush, ResponseCurveLayout.GridThickness)
            {
                DashStyle = new DashStyle(new[] { ResponseCurveLayout.DashLength, ResponseCurveLayout.DashGap }, 0)
            };
            var horizontalPen = new Pen(horizontalGridBrush, ResponseCurveLayout.GridThickness);
            // Four dashed vertical lines at fifths of the width line up with inputs 20 to 80, and
            // three solid horizontal lines mark quarters of the output.
            for (var i = 1; i < 5; i++)
            {
                var x = PixelAligned(drawingWidth * i / 5.0);
                dc.DrawLine(verticalPen, new Point(x, 0), new Point(x, drawingHeight));
            }
            for (var i = 1; i < 4; i++)
            {
                var y = PixelAligned(drawingHeight * i / 4.0);
                dc.DrawLine(horizontalPen, new Point(0, y), new Point(drawingWidth, y));
            }

            // Diagonal from bottom-left to top-right marks where output equals input.
            dc.DrawLine(horizontalPen, new Point(0, drawingHeight), new Point(drawingWidth, 0));
        }

        using (var foreground = _foregroundVisual.RenderOpen())
        {
            var curve = new StreamGeometry();
            using (var gc = curve.Open())
            {
                gc.BeginFigure(PointAt(0, drawingWidth, drawingHeight), false, false);
                // Takes at least 230 samples, or one per unit of width, so the polyline looks
                // smooth.
                var steps = Math.Max(230, (int)Math.Ceiling(drawingWidth));
                for (var i = 1; i <= steps; i++)
                    gc.LineTo(PointAt(i * 100.0 / steps, drawingWidth, drawingHeight), true, false);
            }
            curve.Freeze();

            var curvePen = new Pen(accentBrush, ResponseCurveLayout.CurveThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            foreground.DrawGeometry(null, curvePen, curve);
            foreground.DrawEllipse(frameBrush, null, new Point(0.5, drawingHeight + 0.5),
                ResponseCurveLayout.PointRadius, ResponseCurveLayout.PointRadius);
            foreground.DrawEllipse(frameBrush, null, new Point(drawingWidth + 0.5, 0.5),
                ResponseCurveLayout.PointRadius, ResponseCurveLayout.PointRadius);
            for (var i = 0; i < 4; i++)
            {
                // Dots sit on the curve at their inputs, which are the same positions HitTestPoint
                // tests.
                var point = PointAt((i + 1) * 20, drawingWidth, drawingHeight);
                foreground.DrawEllipse(accentBrush, null, point, ResponseCurveLayout.PointRadius, ResponseCurveLayout.PointRadius);
            }
            foreground.DrawRectangle(null, new Pen(frameBrush, ResponseCurveLayout.FrameThickness), outer);
        }
    }

    private void RedrawFill()
    {
        var drawingWidth = Math.Max(1, ActualWidth - 1);
        var drawingHeight = Math.Max(1, ActualHeight - 1);
        var greenBrush = Resource("PedalGreenBrush", Brushes.Green);

        using var dc = _fillVisual.RenderOpen();
        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            // Closed polygon that runs from the bottom-left corner along the curve up to the
            // input, then straight down to the baseline. The segment count grows with the filled
            // width but stays within 2..64: at width 229 and 50 percent, ceil(114.5) = 115 is
            // capped to 64. At 0 percent every point collapses onto the corner, so no area shows.
            gc.BeginFigure(new Point(0, drawingHeight), true, true);
            var segments = Math.Min(64, Math.Max(2, (int)Math.Ceiling(drawingWidth * _inputPercent / 100.0)));
            for (var i = 0; i <= segments; i++)
            {
                var input = _inputPercent * i / segments;
                gc.LineTo(PointAt(input, drawingWidth, drawingHeight), true, false);
            }
            gc.LineTo(new Point(drawingWidth * _inputPercent / 100.0, drawingHeight), true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(greenBrush, null, geometry);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Only a press within the hit radius of a dot starts a drag; any other press is left
        // unhandled.
        if (!IsEnabled || e.ChangedButton != MouseButton.Left) return;
        _draggedPoint = HitTestPoint(e.GetPosition(this));
        if (_draggedPoint >= 0)
        {
            CaptureMouse();
            UpdatePoint(e.GetPosition(this).Y);
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        if (_draggedPoint >= 0)
            UpdatePoint(position.Y);
        Cursor = _draggedPoint >= 0 || HitTestPoint(position) >= 0 ? Cursors.SizeNS : Cursors.Arrow;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (_draggedPoint < 0) return;
        _draggedPoint = -1;
        ReleaseMouseCapture();
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Capture taken away mid-drag, for example by switching windows, ends the drag as a release
    /// would. A mouse up clears the point before it releases capture, so it completes only once.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_draggedPoint < 0) return;
        _draggedPoint = -1;
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    private int HitTestPoint(Point position)
    {
        var width = Math.Max(1, ActualWidth - 1);
        var height = Math.Max(1, ActualHeight - 1);
        for (var i = 0; i < 4; i++)
        {
            var point = PointAt((i + 1) * 20, width, height);
            if ((position - point).LengthSquared <= ResponseCurveLayout.HitRadius * ResponseCurveLayout.HitRadius) return i;
        }
        return -1;
    }

    private void UpdatePoint(double y)
    {
        // Converts y against the full ActualHeight: with height 130, y 65 gives round(65 × 100 /
        // 130) = 50. An unchanged value returns early, so small moves neither redraw nor raise
        // PointChanged.
        var value = Clamp((int)Math.Round((ActualHeight - y) * 100.0 / Math.Max(1, ActualHeight)));
        if (_points[_draggedPoint] == value) return;
        _points[_draggedPoint] = value;
        RedrawStatic();
        RedrawFill();
        PointChanged?.Invoke(_draggedPoint, value);
    }

    private Point PointAt(double input, double width, double height)
    {
        var output = Evaluate(input);
        return new Point(width * input / 100.0, height - height * output / 100.0);
    }

    /// <summary>
    /// Evaluates a uniform Catmull-Rom spline through 0, the four points and 100, with knots 20
    /// input units apart. The segment index and the local position come from input / 20, and at the
    /// ends a mirrored neighbour such as 2·x[0] − x[1] stands in for the missing point. With the
    /// defaults, input 50 gives index 2, local 0.5 and output 0.5 × (80 + 20) = 50. Any overshoot
    /// is clamped to 0..100.
    /// </summary>
    private double Evaluate(double input)
    {
        if (input <= 0) return 0;
        if (input >= 100) return 100;

        var x = new double[] { 0, _points[0], _points[1], _points[2], _points[3], 100 };
        var index = Math.Min(4, (int)(input / 20));
        var local = (input - index * 20) / 20.0;
        var p0 = index == 0 ? 2 * x[0] - x[1] : x[index - 1];
        var p1 = x[index];
        var p2 = x[index + 1];
        var p3 = index >= 4 ? 2 * x[5] - x[4] : x[index + 2];
        var output = 0.5 * (2 * p1 + (-p0 + p2) * local +
                            (2 * p0 - 5 * p1 + 4 * p2 - p3) * local * local +
                            (-p0 + 3 * p1 - 3 * p2 + p3) * local * local * local);
        return Math.Max(0, Math.Min(100, output));
    }

    private Brush Resource(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Floor plus 0.5 places a one-unit line on a pixel centre.
    /// </summary>
    private static double PixelAligned(double value) => Math.Floor(value) + 0.5;
    private static int Clamp(int value) => Math.Max(0, Math.Min(100, value));
}
