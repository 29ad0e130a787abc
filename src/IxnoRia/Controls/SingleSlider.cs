/*
 * Draws a single-value slider between Minimum and Maximum, and sets Value from mouse presses and
 * drags. Value is a dependency property coerced into that range, and its change callback raises
 * ValueChanged for every effective change. DragCompleted fires once when a drag ends. ValueToX and
 * SetFromX both leave 4 units at each end, so the 8-unit handle stays inside the width, and edges
 * are snapped using the control's DPI scale.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IxnoRia.Ui;

namespace IxnoRia.Controls;

internal sealed class SingleSlider : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(int), typeof(SingleSlider),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender,
                OnValueChanged, CoerceValue));

    /// <summary>
    /// A change of either limit coerces Value again, so it stays within the new range.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(SingleSlider),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(SingleSlider),
            new FrameworkPropertyMetadata(100, FrameworkPropertyMetadataOptions.AffectsRender, OnRangeChanged));

    /// <summary>
    /// True from a left press until the next mouse up or the loss of capture. It decides whether
    /// moves set Value and whether release raises DragCompleted.
    /// </summary>
    private bool _dragging;

    public event EventHandler? ValueChanged;
    public event EventHandler? DragCompleted;

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int Minimum
    {
        get => (int)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int Maximum
    {
        get => (int)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public SingleSlider()
    {
        Height = SingleSliderLayout.DefaultHeight;
        Cursor = Cursors.Arrow;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var dpi = VisualTreeHelper.GetDpi(this);
        // The 5-unit track is centred, with its top and bottom snapped separately; the Math.Max
        // below keeps it at least one device pixel tall.
        var rawTop = (ActualHeight - SingleSliderLayout.TrackHeight) / 2;
        var lineTop = SnapToPixel(rawTop, dpi.DpiScaleY);
        var lineBottom = SnapToPixel(rawTop + SingleSliderLayout.TrackHeight, dpi.DpiScaleY);
        var handle = GetHandleRect(dpi);
        var centerX = handle.Left + handle.Width / 2;
        var background = TryFindResource("TrackBrush") as Brush ?? Brushes.Gainsboro;
        var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;

        dc.DrawRectangle(background, null,
            new Rect(0, lineTop, ActualWidth, Math.Max(1.0 / dpi.DpiScaleY, lineBottom - lineTop)));
        // The accent fill runs from the left edge to the centre of the handle.
        dc.DrawRectangle(accent, null,
            new Rect(0, lineTop, Math.Max(0, centerX), Math.Max(1.0 / dpi.DpiScaleY, lineBottom - lineTop)));
        dc.DrawRoundedRectangle(accent, null, handle, SingleSliderLayout.HandleCornerRadius, SingleSliderLayout.HandleCornerRadius);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (!IsEnabled || e.ChangedButton != MouseButton.Left) return;
        _dragging = true;
        Cursor = Cursors.SizeWE;
        CaptureMouse();
        // A press moves the value straight to the pointer; no grab offset is kept.
        SetFromX(e.GetPosition(this).X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        if (_dragging)
        {
            Cursor = Cursors.SizeWE;
            SetFromX(position.X);
            return;
        }

        Cursor = GetHandleRect(VisualTreeHelper.GetDpi(this)).Contains(position)
            ? Cursors.SizeWE
            : Cursors.Arrow;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        // Capture is released on every mouse up, but DragCompleted follows only a drag that this
        // control started.
        var shouldComplete = _dragging;
        _dragging = false;
        ReleaseMouseCapture();
        Cursor = GetHandleRect(VisualTreeHelper.GetDpi(this)).Contains(e.GetPosition(this))
            ? Cursors.SizeWE
            : Cursors.Arrow;
        if (!shouldComplete) return;
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Capture taken away mid-drag, for example by switching windows, ends the drag as a release
    /// would. A mouse up clears _dragging before it releases capture, so it completes only once.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (!_dragging) return;
        _dragging = false;
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (!_dragging)
            Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// With ActualWidth 108, Minimum 0, Maximum 100 and Value 25, this gives 4 + 100 × 0.25 = 29.
    /// Math.Max(1, …) stops an equal Minimum and Maximum from causing a division by zero.
    /// </summary>
    private double ValueToX(int value)
    {
        var trackWidth = Math.Max(0, ActualWidth - SingleSliderLayout.HandleWidth);
        return 4 + trackWidth * (value - Minimum) / Math.Max(1, Maximum - Minimum);
    }

    /// <summary>
    /// The handle is 8 units wide, centred on the value position, and spans the full height. Each
    /// edge is rounded to device pixels, and the handle is never thinner than one pixel.
    /// </summary>
    private Rect GetHandleRect(DpiScale dpi)
    {
        var rawCenter = ValueToX(Value);
        var left = SnapToPixel(rawCenter - 4, dpi.DpiScaleX);
        var right = SnapToPixel(rawCenter + 4, dpi.DpiScaleX);
        var top = SnapToPixel(ActualHeight, dpi.DpiScaleY);
        return new Rect(left, 0, Math.Max(1.0 / dpi.DpiScaleX, right - left), Math.Max(1.0 / dpi.DpiScaleY, top));
    }

    /// <summary>
    /// At scale 1.25, 10.3 becomes 12.875, which rounds to 13 and returns 10.4.
    /// </summary>
    private static double SnapToPixel(double value, double scale) =>
        Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;

    /// <summary>
    /// Inverse of ValueToX. The position is clamped to the track before scaling, so a press in
    /// either margin gives Minimum or Maximum. With ActualWidth 108 and a range of 0..100, x 54
    /// gives (54 − 4) / 100 = 0.5 and Value 50.
    /// </summary>
    private void SetFromX(double x)
    {
        const double margin = 4;
        var trackWidth = Math.Max(1, ActualWidth - margin * 2);
        var normalized = (x - margin) / trackWidth;
        Value = (int)Math.Round(Minimum + Math.Max(0, Math.Min(1, normalized)) * (Maximum - Minimum));
    }

    /// <summary>
    /// Runs on every set, including the sets made by SetFromX.
    /// </summary>
    private static object CoerceValue(DependencyObject d, object value)
    {
        var control = (SingleSlider)d;
        return Math.Max(control.Minimum, Math.Min(control.Maximum, (int)value));
    }

    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        d.CoerceValue(ValueProperty);

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (SingleSlider)d;
        control.ValueChanged?.Invoke(control, EventArgs.Empty);
    }
}
