/*
 * Draws a horizontal 0–100 range selector with a lower and an upper handle, and lets the user drag
 * either handle with the left mouse button. Both values are dependency properties. Their coercion
 * keeps them at least MinimumGap apart, and their change callback raises ValuesChanged for every
 * change, whether set in code or by dragging. Mouse down picks a handle and captures the mouse,
 * mouse moves feed UpdateDrag, and mouse up ends the drag and raises DragCompleted. Every position
 * passes through ValueToX, which rounds to whole device pixels so the track, fill and handles line
 * up.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IxnoRia.Ui;

namespace IxnoRia.Controls;

internal sealed class RangeSelector : FrameworkElement
{
    /// <summary>
    /// Default 0. CoerceLower keeps it between 0 and UpperValue minus MinimumGap, and AffectsRender
    /// redraws the control on every change.
    /// </summary>
    public static readonly DependencyProperty LowerValueProperty =
        DependencyProperty.Register(nameof(LowerValue), typeof(int), typeof(RangeSelector),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender,
                OnValueChanged, CoerceLower));

    /// <summary>
    /// Default 100. CoerceUpper keeps it between LowerValue plus MinimumGap and 100.
    /// </summary>
    public static readonly DependencyProperty UpperValueProperty =
        DependencyProperty.Register(nameof(UpperValue), typeof(int), typeof(RangeSelector),
            new FrameworkPropertyMetadata(100, FrameworkPropertyMetadataOptions.AffectsRender,
                OnValueChanged, CoerceUpper));

    /// <summary>
    /// A change of the gap coerces both values again, so they stay at least MinimumGap apart.
    /// </summary>
    public static readonly DependencyProperty MinimumGapProperty =
        DependencyProperty.Register(nameof(MinimumGap), typeof(int), typeof(RangeSelector),
            new FrameworkPropertyMetadata(10, FrameworkPropertyMetadataOptions.AffectsRender, OnMinimumGapChanged));

    /// <summary>
    /// Holds 0 while idle, 1 for the lower handle and 2 for the upper handle; every mouse handler
    /// checks it.
    /// </summary>
    private int _draggedHandle;
    /// <summary>
    /// Distance from the grabbed handle's edge to the pointer. It is subtracted on every move so
    /// the handle does not jump under the cursor, and it is 0 when the press missed both handles.
    /// </summary>
    private double _dragAnchorOffsetX;

    public event EventHandler? ValuesChanged;
    public event EventHandler? DragCompleted;

    public int LowerValue
    {
        get => (int)GetValue(LowerValueProperty);
        set => SetValue(LowerValueProperty, value);
    }

    public int UpperValue
    {
        get => (int)GetValue(UpperValueProperty);
        set => SetValue(UpperValueProperty, value);
    }

    public int MinimumGap
    {
        get => (int)GetValue(MinimumGapProperty);
        set => SetValue(MinimumGapProperty, value);
    }

    public RangeSelector()
    {
        Height = 17;
        Focusable = true;
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Centres the 5-unit track in the height; at the default height of 17 this gives round(6)
        // = 6.
        var lineY = Math.Round((ActualHeight - RangeSelectorLayout.TrackHeight) / 2);
        var background = Resource("TrackBrush", Brushes.Gainsboro);
        var accent = Resource("AccentBrush", Brushes.DodgerBlue);
        var lowerX = ValueToX(LowerValue);
        var upperX = ValueToX(UpperValue);

        dc.DrawRectangle(background, null, new Rect(0, lineY, ActualWidth, RangeSelectorLayout.TrackHeight));
        dc.DrawRectangle(accent, null,
            new Rect(lowerX, lineY, Math.Max(0, upperX - lowerX), RangeSelectorLayout.TrackHeight));
        dc.DrawRoundedRectangle(accent, null, GetHandleBounds(1),
            RangeSelectorLayout.HandleCornerRadius, RangeSelectorLayout.HandleCornerRadius);
        dc.DrawRoundedRectangle(accent, null, GetHandleBounds(2),
            RangeSelectorLayout.HandleCornerRadius, RangeSelectorLayout.HandleCornerRadius);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (!IsEnabled || e.ChangedButton != MouseButton.Left) return;

        var position = e.GetPosition(this);
        var handle = HitTestHandle(position);
        var lowerX = ValueToX(LowerValue);
        var upperX = ValueToX(UpperValue);

        if (handle != 0)
        {
            _draggedHandle = handle;
        }
        else
        {
            var lowerDistance = Math.Abs(position.X - lowerX);
            var upperDistance = Math.Abs(position.X - upperX);
            // A press on the bare track moves the nearer handle, and a tie goes to the lower
            // handle.
            _draggedHandle = lowerDistance <= upperDistance ? 1 : 2;
        }

        // When a handle was hit, the grab offset is kept. Pressing at x 63 on a handle drawn from
        // 60 stores 3, so a later move to 103 asks for x 100. A press that misses both handles
        // stores 0, so the chosen handle jumps to the click.
        var handleX = _draggedHandle == 1 ? lowerX : upperX;
        _dragAnchorOffsetX = handle != 0 ? position.X - handleX : 0;

        // Capture keeps move and up events arriving here even when the pointer leaves the control
        // during a drag.
        CaptureMouse();
        Cursor = Cursors.SizeWE;
        UpdateDrag(position.X - _dragAnchorOffsetX);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var position = e.GetPosition(this);

        if (_draggedHandle != 0)
        {
            UpdateDrag(position.X - _dragAnchorOffsetX);
            Cursor = Cursors.SizeWE;
            return;
        }

        Cursor = HitTestHandle(position) != 0 ? Cursors.SizeWE : Cursors.Arrow;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_draggedHandle == 0) return;

        // Clearing the handle before raising DragCompleted means listeners see the control as
        // idle.
        _draggedHandle = 0;
        _dragAnchorOffsetX = 0;
        ReleaseMouseCapture();
        DragCompleted?.Invoke(this, EventArgs.Empty);
        Cursor = HitTestHandle(e.GetPosition(this)) != 0 ? Cursors.SizeWE : Cursors.Arrow;
    }

    /// <summary>
    /// Capture taken away mid-drag, for example by switching windows, ends the drag as a release
    /// would. A mouse up clears the handle before it releases capture, so it completes only once.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_draggedHandle == 0) return;
        _draggedHandle = 0;
        _dragAnchorOffsetX = 0;
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_draggedHandle == 0)
            Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Clamps against the other handle before assigning, in the same way as the coercion, so a drag
    /// past the partner handle stops exactly MinimumGap away from it.
    /// </summary>
    private void UpdateDrag(double x)
    {
        var value = XToValue(x);
        if (_draggedHandle == 1)
            LowerValue = Math.Min(value, UpperValue - MinimumGap);
        else if (_draggedHandle == 2)
            UpperValue = Math.Max(value, LowerValue + MinimumGap);
    }

    /// <summary>
    /// Returns 0, 1 or 2. When both rectangles contain the point, which happens when the handles
    /// are close, the nearer value position wins and a tie goes to the lower handle.
    /// </summary>
    private int HitTestHandle(Point point)
    {
        var lowerRect = GetHandleBounds(1);
        var upperRect = GetHandleBounds(2);
        var hitLower = lowerRect.Contains(point);
        var hitUpper = upperRect.Contains(point);
        if (hitLower && !hitUpper) return 1;
        if (hitUpper && !hitLower) return 2;
        if (!hitLower && !hitUpper) return 0;

        var lowerCenter = ValueToX(LowerValue);
        var upperCenter = ValueToX(UpperValue);
        var lowerDistance = Math.Abs(point.X - lowerCenter);
        var upperDistance = Math.Abs(point.X - upperCenter);
        return lowerDistance <= upperDistance ? 1 : 2;
    }

    /// <summary>
    /// The lower handle extends 8 units to the right of its value position and the upper handle 8
    /// units to the left, so both sit inside the selected span. With ActualWidth 200, values 30 and
    /// 70 give rectangles from 60 to 68 and from 132 to 140.
    /// </summary>
    private Rect GetHandleBounds(int handle)
    {
        var center = handle == 1 ? ValueToX(LowerValue) : ValueToX(UpperValue);
        var rawLeft = handle == 1 ? center : center - RangeSelectorLayout.HandleWidth;
        var left = SnapX(rawLeft);
        var right = SnapX(rawLeft + RangeSelectorLayout.HandleWidth);
        return new Rect(left, 0, Math.Max(0, right - left), RangeSelectorLayout.HandleHeight);
    }

    private double ValueToX(int value) => SnapX(ActualWidth * value / 100.0);

    /// <summary>
    /// Rounds x to whole device pixels: at scale 1.5, x 10.3 becomes 15.45, which rounds to 15 and
    /// returns 10. With no presentation source, or a scale that is not positive, it rounds to whole
    /// units instead.
    /// </summary>
    private double SnapX(double x)
    {
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget == null)
            return Math.Round(x, MidpointRounding.AwayFromZero);

        var scale = source.CompositionTarget.TransformToDevice.M11;
        if (scale <= 0)
            return Math.Round(x, MidpointRounding.AwayFromZero);

        return Math.Round(x * scale, MidpointRounding.AwayFromZero) / scale;
    }

    /// <summary>
    /// Inverse of ValueToX, rounded and clamped to 0..100. The Math.Max(1, …) stops a zero
    /// ActualWidth before layout from causing a division by zero.
    /// </summary>
    private int XToValue(double x) =>
        Math.Max(0, Math.Min(100, (int)Math.Round(x * 100.0 / Math.Max(1, ActualWidth))));

    private Brush Resource(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    private static object CoerceLower(DependencyObject d, object value)
    {
        var control = (RangeSelector)d;
        return Math.Max(0, Math.Min((int)value, control.UpperValue - control.MinimumGap));
    }

    private static object CoerceUpper(DependencyObject d, object value)
    {
        var control = (RangeSelector)d;
        return Math.Min(100, Math.Max((int)value, control.LowerValue + control.MinimumGap));
    }

    /// <summary>
    /// Shared by both values, so listeners get one ValuesChanged for each effective change of
    /// either one.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (RangeSelector)d;
        control.ValuesChanged?.Invoke(control, EventArgs.Empty);
    }

    private static void OnMinimumGapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.CoerceValue(LowerValueProperty);
        d.CoerceValue(UpperValueProperty);
    }
}
