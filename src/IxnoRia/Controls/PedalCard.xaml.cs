/*
 * Drives one pedal-axis card. It shows live position and brake load, and turns user edits to dead
 * zones, curve points, filter stage and calibration into byte commands for the axis in AxisIndex.
 * The host calls Configure and ApplyDeviceCapabilities, then keeps feeding UpdateTelemetry,
 * UpdateBrakeForce and ApplySettings. Settings read from the device are pushed into the controls
 * while _loadingSettings is set, so the change handlers do not send them back. User edits go out
 * through Send, and each finished drag adds a save command. The cached values use -1 to mean
 * nothing is shown, and they are cleared when capabilities change or the device disconnects.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxnoRia.Models;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;

namespace IxnoRia.Controls;

internal partial class PedalCard : UserControl
{
    /// <summary>
    /// Each byte is sent with AxisIndex as the command argument of CommandSender. Curve points use
    /// CommandSetCurvePointBase plus the point index, so point index 2 goes out as command 18.
    /// </summary>
    private const byte CommandStartCalibration = 1;
    private const byte CommandFinishCalibration = 2;
    private const byte CommandSetStartDeadZone = 3;
    private const byte CommandSetEndDeadZone = 4;
    private const byte CommandSave = 6;
    private const byte CommandSetFilter = 7;
    private const byte CommandSetCurvePointBase = 16;
    private const byte CommandResetCurve = 20;

    private bool _isExpanded;
    private bool _isCardHovered;
    /// <summary>
    /// Set while this code changes the controls itself, so CurvePointChanged, FilterChanged and
    /// DeadZoneChanged do not send commands.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// While set, UpdateTelemetry leaves the position text at "-" and the calibrate button acts as
    /// Finish.
    /// </summary>
    private bool _calibrationInProgress;
    private bool _brakeForceAvailable;
    private bool _supportsForceDiagnostics;

    public int AxisIndex { get; private set; }
    public string CardKey { get; private set; }
    public bool ShowsBrakeLoad { get; private set; }

    /// <summary>
    /// Takes the axis index, command and value, and reports whether sending succeeded. Calibration
    /// and curve-reset UI only change on true.
    /// </summary>
    public Func<int, byte, byte, bool>? CommandSender { private get; set; }

    public event Action<PedalCard>? ToggleRequested;
    public event Action<PedalCard>? ForceCalibrationRequested;

    public PedalCard()
    {
        InitializeComponent();
        DeadZoneSelector.ValuesChanged += DeadZoneChanged;
        // ValuesChanged sends the dead-zone commands on every step of a drag. The save command
        // goes out once, when the drag ends.
        DeadZoneSelector.DragCompleted += (_, _) => SaveSettings();
        Curve.PointChanged += CurvePointChanged;
        Curve.DragCompleted += (_, _) => SaveSettings();
        IsEnabledChanged += (_, _) => UpdateControlAvailability();
        // Until capabilities arrive, the selector shows the four named stages, 0 to 3.
        ConfigureFilterSelector(false, 3);
    }

    public void Configure(string cardKey, string nameResourceKey, int axisIndex, bool showsBrakeLoad)
    {
        CardKey = cardKey;
        AxisIndex = axisIndex;
        ShowsBrakeLoad = showsBrakeLoad;
        PedalName.SetResourceReference(TextBlock.TextProperty, nameResourceKey);
        LoadText.Visibility = showsBrakeLoad ? Visibility.Visible : Visibility.Collapsed;
        MaximumLoadText.Visibility = showsBrakeLoad ? Visibility.Visible : Visibility.Collapsed;
        ResetBrakeForceDisplay();
    }

    public void SetDisplayName(string nameResourceKey) => PedalName.SetResourceReference(TextBlock.TextProperty, nameResourceKey);

    public void ApplyDeviceCapabilities(DeviceCapabilities capabilities)
    {
        // Only axis 1 can show brake load or force diagnostics. This replaces whatever
        // showsBrakeLoad Configure received.
        var showBrakeDisplay = AxisIndex == 1 && capabilities.SupportsBrakeLoad;
        _supportsForceDiagnostics = AxisIndex == 1 && capabilities.SupportsBrakeForceDiagnostics;
        ShowsBrakeLoad = showBrakeDisplay;
        LoadText.Visibility = showBrakeDisplay ? Visibility.Visible : Visibility.Collapsed;
        MaximumLoadText.Visibility = showBrakeDisplay ? Visibility.Visible : Visibility.Collapsed;
        ForceCalibrationButton.Visibility = _supportsForceDiagnostics ? Visibility.Visible : Visibility.Collapsed;
        ResetBrakeForceDisplay();
        ConfigureFilterSelector(capabilities.UsesNumericFilterStages, capabilities.MaximumFilterStage);
        // The filter selector was just rebuilt at index 0. Clearing the settings key makes the
        // next ApplySettings restore the real selection even if the device bytes are unchanged.
        ResetCachedState();
    }

    private int _maximumFilterStage = 3;

    private void ConfigureFilterSelector(bool numeric, int maximumStage)
    {
        // Clearing Items and setting SelectedIndex raise SelectionChanged. The flag keeps
        // FilterChanged from sending stage 0 to the device.
        _loadingSettings = true;
        try
        {
            // A negative maximum becomes 0, which leaves only the OFF entry.
            _maximumFilterStage = Math.Max(0, maximumStage);
            FilterSelector.Items.Clear();
            if (numeric)
            {
                FilterSelector.Items.Add(new ComboBoxItem { Content = "OFF" });
                for (var stage = 1; stage <= _maximumFilterStage; stage++)
                {
                    FilterSelector.Items.Add(new ComboBoxItem { Content = stage.ToString(CultureInfo.InvariantCulture) });
                }
            }
            else
            {
                // Named mode has at most four entries, so the list holds min(maximumStage, 3) + 1
                // items.
                var keys = new[] { "FilterOff", "FilterLight", "FilterBalanced", "FilterSmooth" };
                for (var stage = 0; stage <= _maximumFilterStage && stage < keys.Length; stage++)
                {
                    var item = new ComboBoxItem();
                    item.SetResourceReference(ContentControl.ContentProperty, keys[stage]);
                    FilterSelector.Items.Add(item);
                }
            }
            FilterSelector.SelectedIndex = 0;
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    /// <summary>
    /// -1 can never equal a packed settings key, a percentage in tenths (0 to 1000) or a ushort
    /// load, so the first update after a reset always writes.
    /// </summary>
    private long _displayedSettings = -1;
    private int _displayedTenths = -1;
    private int _displayedForceDeciKg = -1;
    private int _displayedFullOutputDeciKg = -1;

    public void SetExpanded(bool expanded, bool animate = true)
    {
        _isExpanded = expanded;
        UpdateFrameBorder();
        // 130 matches the collapsed Height set in the XAML.
        var target = expanded ? 294d : 130d;
        var contentOpacity = expanded ? 1d : 0d;
        var arrowAngle = expanded ? 180d : 0d;
        if (!animate)
        {
            // Running or held animations would override the local values, so they are removed
            // before the values are assigned.
            BeginAnimation(HeightProperty, null);
            ExpandedContent.BeginAnimation(OpacityProperty, null);
            ArrowRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            Height = target;
            ExpandedContent.Opacity = contentOpacity;
            ArrowRotation.Angle = arrowAngle;
            return;
        }

        var duration = TimeSpan.FromMilliseconds(155);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        BeginAnimation(HeightProperty, new DoubleAnimation(target, duration) { EasingFunction = ease });
        // Content fades over 130 ms when expanding but only 80 ms when collapsing, so it is gone
        // before the card finishes shrinking.
        ExpandedContent.BeginAnimation(OpacityProperty, new DoubleAnimation(contentOpacity, TimeSpan.FromMilliseconds(expanded ? 130 : 80)));
        ArrowRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(arrowAngle, duration) { EasingFunction = ease });
    }

    public void SetConnected(bool connected)
    {
        CalibrateButton.IsEnabled = connected;
        ResetCurveButton.IsEnabled = connected;
        FilterSelector.IsEnabled = connected;
        DeadZoneSelector.IsEnabled = connected;
        Curve.IsEnabled = connected;
        ForceCalibrationButton.IsEnabled = connected && _supportsForceDiagnostics;
        if (!connected)
        {
            // There is no device to send Finish to, so calibration state is dropped locally and
            // the button goes back to Calibrate.
            _calibrationInProgress = false;
            StopCalibrationIndicator();
            CalibrateButton.SetResourceReference(ContentControl.ContentProperty, "Calibrate");
            ResetBrakeForceDisplay();
        }
    }

    public void ResetCachedState()
    {
        // Filter items and calibration state are left alone here.
        _displayedSettings = -1;
        _displayedTenths = -1;
        ResetBrakeForceDisplay();
    }

    internal void RefreshTheme()
    {
        UpdateFrameBorder();
        DeadZoneSelector.InvalidateVisual();
        Curve.RefreshTheme();
    }

    public void UpdateTelemetry(ushort value, ushort curveInput)
    {
        // The fill scales to the track width. For example, 32768 on the 270-wide track gives about
        // 135.
        PositionFill.Width = PositionTrack.Width * value / 65535.0;
        // Position in tenths of a percent, from 0 to 1000. For example, 32768 gives
        // round(500.0076) = 500, which shows as "50.0%".
        var tenths = (int)Math.Round(value * 1000.0 / 65535.0);
        if (!_calibrationInProgress && tenths != _displayedTenths)
        {
            _displayedTenths = tenths;
            PositionText.Text = (tenths / 10.0).ToString("F1", CultureInfo.CurrentCulture) + "%";
        }
        // The curve marker uses the separate curveInput value, scaled to 0 to 100.
        Curve.InputPercent = curveInput * 100.0 / 65535.0;
    }

    public void UpdateBrakeForce(ushort currentDeciKg, ushort fullOutputDeciKg, bool available)
    {
        if (!ShowsBrakeLoad) return;
        if (!available)
        {
            // The display resets only on the change from available to unavailable, not on every
            // poll.
            if (_brakeForceAvailable) ResetBrakeForceDisplay();
            return;
        }

        _brakeForceAvailable = true;
        if (_displayedForceDeciKg != currentDeciKg)
        {
            _displayedForceDeciKg = currentDeciKg;
            // Deci-kilograms become kilograms with one decimal, so 123 shows as "12.3 kg". The
            // full-output text below uses no decimals, so 1234 shows as "123 kg".
            LoadText.Text = (currentDeciKg / 10.0).ToString("F1", CultureInfo.CurrentCulture) + " kg";
        }
        if (_displayedFullOutputDeciKg != fullOutputDeciKg)
        {
            _displayedFullOutputDeciKg = fullOutputDeciKg;
            MaximumLoadText.Text = (fullOutputDeciKg / 10.0).ToString("F0", CultureInfo.CurrentCulture) + " kg";
        }
    }

    public void ApplySettings(byte start, byte end, byte p1, byte p2, byte p3, byte p4, byte filter)
    {
        // Packs the seven bytes into bits 0 to 55, one byte each. Repeated polls with identical
        // settings return at the next line without touching the controls.
        var key = (long)start | ((long)end << 8) | ((long)p1 << 16) | ((long)p2 << 24) | ((long)p3 << 32) | ((long)p4 << 40) | ((long)filter << 48);
        if (key == _displayedSettings) return;
        _displayedSettings = key;
        _loadingSettings = true;
        try
        {
            // Widening to 0 to 100 first means the new start is never applied while the old upper
            // value is still in place.
            DeadZoneSelector.LowerValue = 0;
            DeadZoneSelector.UpperValue = 100;
            DeadZoneSelector.LowerValue = start;
            // The end dead zone is measured down from 100, so end 5 puts the upper thumb at 95.
            DeadZoneSelector.UpperValue = 100 - end;
            Curve.SetValues(p1, p2, p3, p4);
            // A device stage above the configured maximum selects the last allowed index.
            FilterSelector.SelectedIndex = Math.Min(_maximumFilterStage, filter);
            // Labels are refreshed here whether or not ValuesChanged fired for these assignments.
            UpdateDeadZoneLabels();
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    private void ExpandClicked(object sender, RoutedEventArgs e)
    {
        ToggleRequested?.Invoke(this);
    }

    private void CardFrameMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _isCardHovered = true;
        UpdateFrameBorder();
    }

    private void CardFrameMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _isCardHovered = false;
        UpdateFrameBorder();
    }

    private void CardFrameMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks that land on a button, combo box, range selector or curve keep their own
        // behaviour. A click anywhere else on the card toggles it.
        if (IsInteractiveSource(e.OriginalSource as DependencyObject)) return;
        ToggleRequested?.Invoke(this);
        e.Handled = true;
    }

    private bool IsInteractiveSource(DependencyObject? source)
    {
        // Walks the visual parents from the clicked element up to, but not including, CardFrame.
        for (var item = source; item is not null && !ReferenceEquals(item, CardFrame); item = VisualTreeHelper.GetParent(item))
        {
            if (item is ButtonBase or ComboBox or RangeSelector or ResponseCurveControl) return true;
        }
        return false;
    }

    private void UpdateFrameBorder()
    {
        // Hover takes precedence over the expanded or collapsed border brush.
        if (_isCardHovered)
        {
            CardFrame.SetResourceReference(Border.BorderBrushProperty, "CardHoverBorderBrush");
            return;
        }
        CardFrame.SetResourceReference(Border.BorderBrushProperty, _isExpanded ? "CardBorderBrush" : "CollapsedCardBorderBrush");
    }

    private void CalibrateClicked(object sender, RoutedEventArgs e)
    {
        if (!_calibrationInProgress)
        {
            // A failed send leaves the card exactly as it was, so the UI never shows a calibration
            // the device did not accept.
            if (!Send(CommandStartCalibration, 0)) return;
            _calibrationInProgress = true;
            StartCalibrationIndicator();
            CalibrateButton.SetResourceReference(ContentControl.ContentProperty, "Finish");
            return;
        }
        if (!Send(CommandFinishCalibration, 0)) return;
        _calibrationInProgress = false;
        StopCalibrationIndicator();
        CalibrateButton.SetResourceReference(ContentControl.ContentProperty, "Calibrate");
    }

    private void StartCalibrationIndicator()
    {
        PositionText.Text = "-";
        PositionFill.Visibility = Visibility.Collapsed;
        CalibrationSegment.Visibility = Visibility.Visible;
        // Matches the segment's XAML width. The segment starts fully left of the track and slides
        // to 270, the track width, where the clipping canvas hides it, repeating forever.
        const double segmentWidth = 144;
        var animation = new DoubleAnimation
        {
            From = -segmentWidth,
            To = 270,
            Duration = TimeSpan.FromMilliseconds(950),
            RepeatBehavior = RepeatBehavior.Forever
        };
        CalibrationSegment.BeginAnimation(Canvas.LeftProperty, animation);
    }

    private void StopCalibrationIndicator()
    {
        CalibrationSegment.BeginAnimation(Canvas.LeftProperty, null);
        CalibrationSegment.Visibility = Visibility.Collapsed;
        PositionFill.Visibility = Visibility.Visible;
        // Forces the next telemetry update to rewrite the position text in place of "-".
        _displayedTenths = -1;
    }

    private void ResetCurveClicked(object sender, RoutedEventArgs e)
    {
        // The local curve returns to 20, 40, 60, 80 only after the device accepts the reset. The
        // flag keeps those four assignments from each sending a point command.
        if (!Send(CommandResetCurve, 0)) return;
        _loadingSettings = true;
        Curve.SetValues(20, 40, 60, 80);
        _loadingSettings = false;
    }

    private void ForceCalibrationClicked(object sender, RoutedEventArgs e)
    {
        ForceCalibrationRequested?.Invoke(this);
    }

    private void CurvePointChanged(int index, int value)
    {
        // For example, point 1 moved to 55 sends command 17 with value 55.
        if (!_loadingSettings) Send((byte)(CommandSetCurvePointBase + index), (byte)value);
    }

    private void FilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selected index is sent as the filter stage. Index -1, seen while Items are cleared,
        // is skipped.
        if (!_loadingSettings && FilterSelector.SelectedIndex >= 0) Send(CommandSetFilter, (byte)FilterSelector.SelectedIndex);
    }

    private void DeadZoneChanged(object sender, EventArgs e)
    {
        UpdateDeadZoneLabels();
        // Labels follow the thumbs even during loading, but commands are only sent for user
        // changes.
        if (_loadingSettings) return;
        Send(CommandSetStartDeadZone, (byte)DeadZoneSelector.LowerValue);
        // For example, an upper thumb at 92 sends an end dead zone of 8. Neither send's result is
        // checked.
        Send(CommandSetEndDeadZone, (byte)(100 - DeadZoneSelector.UpperValue));
    }

    private void UpdateDeadZoneLabels()
    {
        FromValue.Text = DeadZoneSelector.LowerValue + "%";
        ToValue.Text = DeadZoneSelector.UpperValue + "%";
    }

    private void ResetBrakeForceDisplay()
    {
        _brakeForceAvailable = false;
        _displayedForceDeciKg = -1;
        _displayedFullOutputDeciKg = -1;
        LoadText.Text = "- kg";
        MaximumLoadText.Text = "- kg";
    }

    private void SaveSettings() => Send(CommandSave, 0);
    /// <summary>
    /// Returns false when no sender is set.
    /// </summary>
    private bool Send(byte command, byte value) => CommandSender is not null && CommandSender(AxisIndex, command, value);
    private void UpdateControlAvailability() { }
}
