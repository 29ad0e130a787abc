/*
 * Drives a settings card for the ABS vibration effect. Configure loads an AbsSettings object into
 * the controls, and every later control change writes all five values back and saves them, while
 * the toggle saves its own state to App.Preferences. The owner pushes controller status through
 * UpdateHardware and the running simulator through SetSimulatorState, and the card reports whether
 * output is possible through OutputAvailabilityChanged. Expanding is left to the owner, which
 * receives ToggleRequested and answers with SetExpanded. The test button sends commands through
 * CommandSender, and the lamp lights while either that test or the simulator output is active.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxnoRia.Models;
using IxnoRia.Ui;

namespace IxnoRia.Controls;

/// <summary>
/// Global ABS card. Its enabled state is stored globally in Preferences while
/// the five recorded ABS simulation settings live in AbsSettings.
/// </summary>
internal partial class AbsCard : UserControl
{
    /// <summary>
    /// Raised by the expand button or a click on a non-interactive part of the card; the card never
    /// expands itself, the handler decides and calls SetExpanded.
    /// </summary>
    public event Action<AbsCard> ToggleRequested;
    public event Action<bool> OutputAvailabilityChanged;
    /// <summary>
    /// Sends a command byte and a value byte and returns false on failure, which stops the test
    /// early.
    /// </summary>
    public Func<byte, byte, bool> CommandSender { private get; set; }

    public bool AbsEnabled
    {
        get { return AbsToggle.IsChecked.GetValueOrDefault(); }
    }

    /// <summary>
    /// Reads _hardware, so it reflects only the state last passed to UpdateHardware.
    /// </summary>
    public bool CanOutput
    {
        get { return AbsEnabled && _hardware.ControllerConnected; }
    }

    private const int TestDurationMilliseconds = 1000;
    private const int TestKeepAliveMilliseconds = 100;

    /// <summary>
    /// True while Configure fills the controls, so the change handlers they fire do not write those
    /// values straight back to settings or preferences.
    /// </summary>
    private bool _loading;
    private bool _isTesting;
    private bool _isCollapsible = true;
    private AbsHardwareState _hardware;
    private bool _isCardHovered;
    private bool _manualTestOutputActive;
    private bool _simulatorOutputActive;
    private bool _lampActive;
    /// <summary>
    /// Last lamp state actually shown; null until the first SetLamp, so the first call always
    /// assigns an image.
    /// </summary>
    private bool? _displayedLampActive;
    private string _displayedSimulatorName;
    private AbsSettings _settings;

    public AbsCard()
    {
        InitializeComponent();
        // The spinners keep to the ranges AbsSettings loads with, so no frequency outside them
        // can reach the board.
        FrequencySpinner.Minimum = AbsSettings.MinimumFrequencyHz;
        FrequencySpinner.Maximum = AbsSettings.MaximumFrequencyHz;
        MinimumSpeedSpinner.Maximum = AbsSettings.MaximumSpeedKmh;
        IntensitySlider.ValueChanged += SettingsChanged;
        FrequencySpinner.ValueChanged += FrequencyChanged;
        VarianceSpinner.ValueChanged += SettingsChanged;
        MinimumBrakeSpinner.ValueChanged += SettingsChanged;
        MinimumSpeedSpinner.ValueChanged += SettingsChanged;
        // Forced so the off image is set even though no state has been shown yet.
        SetLamp(false, true);
    }

    internal void Configure(AbsSettings settings, bool enabled)
    {
        _settings = settings;
        _loading = true;
        AbsToggle.IsChecked = enabled;
        IntensitySlider.Value = settings.IntensityPercent;
        FrequencySpinner.Value = settings.FrequencyHz;
        // Runs before the variance value is set, so that value is clamped against the maximum for
        // the new frequency rather than a stale one.
        UpdateVarianceMaximum();
        VarianceSpinner.Value = settings.FrequencyVarianceHz;
        MinimumBrakeSpinner.Value = settings.MinimumBrakePercent;
        MinimumSpeedSpinner.Value = settings.MinimumSpeedKmh;
        IntensityText.Text = IntensitySlider.Value + "%";
        _loading = false;
        // Runs once loading is over, so the panel state and OutputAvailabilityChanged match the
        // loaded toggle even when setting IsChecked raised no Checked event.
        UpdateAvailability();
    }

    public void SetExpanded(bool expanded, bool animate = true)
    {
        UpdateFrameBorder();
        double targetHeight = expanded ? AbsCardLayout.ExpandedHeight : AbsCardLayout.CollapsedHeight;
        double targetOpacity = expanded ? 1 : 0;
        double targetAngle = expanded ? 180 : 0;

        if (!animate)
        {
            // Passing null removes any running or held animation; without this the animated value
            // would keep overriding the local values set below.
            BeginAnimation(HeightProperty, null);
            ExpandedContent.BeginAnimation(OpacityProperty, null);
            ArrowRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            Height = targetHeight;
            ExpandedContent.Opacity = targetOpacity;
            ArrowRotation.Angle = targetAngle;
            return;
        }

        Duration duration = TimeSpan.FromMilliseconds(155);
        IEasingFunction easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

        BeginAnimation(HeightProperty, new DoubleAnimation(targetHeight, duration) { EasingFunction = easing });
        ExpandedContent.BeginAnimation(OpacityProperty, new DoubleAnimation(targetOpacity, TimeSpan.FromMilliseconds(expanded ? 130 : 80)));
        ArrowRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(targetAngle, duration) { EasingFunction = easing });
    }

    internal void SetCollapsible(bool collapsible)
    {
        _isCollapsible = collapsible;
        ExpandButton.Visibility = collapsible ? Visibility.Visible : Visibility.Collapsed;
        // A card that cannot collapse has no expand button and shows a slightly larger lamp placed
        // higher, since it is always open.
        AbsLamp.Width = collapsible ? AbsCardLayout.LampWidth : AbsCardLayout.AbsLinkLampWidth;
        AbsLamp.Height = collapsible ? AbsCardLayout.LampHeight : AbsCardLayout.AbsLinkLampHeight;
        Canvas.SetLeft(AbsLamp, collapsible ? AbsCardLayout.LampLeft : AbsCardLayout.AbsLinkLampLeft);
        Canvas.SetTop(AbsLamp, collapsible ? AbsCardLayout.LampTop : AbsCardLayout.AbsLinkLampTop);
    }

    /// <summary>
    /// Order of checks: no controller wins over everything, then both power and shaker give
    /// Connected, and exactly one missing gives a warning naming the missing part.
    /// </summary>
    internal void UpdateHardware(AbsHardwareState hardware)
    {
        _hardware = hardware;
        if (!hardware.ControllerConnected)
        {
            SetHardwareText("NotConnected", "TextMutedBrush");
        }
        else if (hardware.PowerConnected && hardware.ShakerConnected)
        {
            SetHardwareText("Connected", "ConnectedBrush");
        }
        else if (hardware.ShakerConnected)
        {
            SetHardwareText("PowerNotConnected", "WarningBrush");
        }
        else if (hardware.PowerConnected)
        {
            SetHardwareText("ShakerNotConnected", "WarningBrush");
        }
        else
        {
            SetHardwareText("NotConnected", "TextMutedBrush");
        }
        UpdateAvailability();
    }

    public void SetSimulatorState(string simulatorName, bool absActive)
    {
        string normalized = simulatorName ?? string.Empty;
        // Text and brush are reset only when the name changes, so repeated calls with the same
        // name just update the lamp.
        if (!string.Equals(_displayedSimulatorName, normalized, StringComparison.Ordinal))
        {
            _displayedSimulatorName = normalized;
            if (normalized.Length == 0)
            {
                SimulatorText.SetResourceReference(TextBlock.TextProperty, "NoData");
                SimulatorText.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
            }
            else
            {
                SimulatorText.Text = normalized;
                SimulatorText.SetResourceReference(Control.ForegroundProperty, "ConnectedBrush");
            }
        }
        // Output counts as active only with a named simulator; a null or empty name turns it off
        // whatever absActive says.
        _simulatorOutputActive = normalized.Length > 0 && absActive;
        UpdateOutputLamp();
    }

    internal void RefreshTheme()
    {
        UpdateFrameBorder();
        // Forced so the lamp image is reassigned even when its state has not changed.
        SetLamp(_lampActive, true);
        IntensitySlider.InvalidateVisual();
    }

    private void ExpandClicked(object sender, RoutedEventArgs e)
    {
        if (!_isCollapsible) return;
        ToggleRequested?.Invoke(this);
    }

    private void CardFrameMouseEnter(object sender, MouseEventArgs e)
    {
        _isCardHovered = true;
        UpdateFrameBorder();
    }

    private void CardFrameMouseLeave(object sender, MouseEventArgs e)
    {
        _isCardHovered = false;
        UpdateFrameBorder();
    }

    private void CardFrameMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isCollapsible) return;
        var source = e.OriginalSource as DependencyObject;
        // Clicks on buttons, sliders or spinners are left to those controls; the expand button is
        // a ButtonBase, so its clicks toggle only through ExpandClicked and never twice.
        if (IsInteractiveSource(source)) return;
        ToggleRequested?.Invoke(this);
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and stops at CardFrame, returning true if
    /// any ancestor on the way is an interactive control.
    /// </summary>
    private bool IsInteractiveSource(DependencyObject source)
    {
        DependencyObject current = source;
        while (current != null && !ReferenceEquals(current, CardFrame))
        {
            if (current is ButtonBase || current is SingleSlider || current is NumericSpinner)
                return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    private void UpdateFrameBorder()
    {
        CardFrame.SetResourceReference(Border.BorderBrushProperty, _isCardHovered ? "CardHoverBorderBrush" : "CollapsedCardBorderBrush");
    }

    private void AbsToggleChanged(object sender, RoutedEventArgs e)
    {
        AbsOnText.SetResourceReference(TextBlock.TextProperty, AbsEnabled ? "On" : "Off");
        // Skipped during Configure, so loading the stored value does not save it straight back.
        if (App.Preferences != null && !_loading)
        {
            App.Preferences.AbsEnabled = AbsEnabled;
            App.Preferences.Save();
        }
        UpdateAvailability();
    }

    private void FrequencyChanged(object sender, EventArgs e)
    {
        UpdateVarianceMaximum();
        SettingsChanged(sender, e);
    }

    private void UpdateVarianceMaximum()
    {
        // The maximum is the smaller of frequency minus 10 and 100 minus frequency, never below
        // 0; at 30 that is min(20, 70) = 20, and at 5 both terms are negative, so 0.
        VarianceSpinner.Maximum = Math.Max(0, Math.Min(FrequencySpinner.Value - 10, 100 - FrequencySpinner.Value));
        if (VarianceSpinner.Value > VarianceSpinner.Maximum)
        {
            VarianceSpinner.Value = VarianceSpinner.Maximum;
        }
    }

    private void SettingsChanged(object sender, EventArgs e)
    {
        IntensityText.Text = IntensitySlider.Value + "%";
        // The intensity label updates even while loading; only the save is skipped, as it is when
        // no settings object has been given.
        if (_loading || _settings == null) return;
        _settings.IntensityPercent = IntensitySlider.Value;
        _settings.FrequencyHz = FrequencySpinner.Value;
        _settings.FrequencyVarianceHz = VarianceSpinner.Value;
        _settings.MinimumBrakePercent = MinimumBrakeSpinner.Value;
        _settings.MinimumSpeedKmh = MinimumSpeedSpinner.Value;
        _settings.Save();
    }

    private async void TestClicked(object sender, RoutedEventArgs e)
    {
        // _isTesting blocks a second test while one runs, and UpdateAvailability then disables the
        // settings panel so values cannot change mid-test.
        if (_isTesting || CommandSender == null) return;

        _isTesting = true;
        UpdateAvailability();
        try
        {
            // Commands go in this order and any false return ends the test at once; the finally
            // block still sends the closing command.
            if (!CommandSender(AbsProtocol.Frequency, (byte)FrequencySpinner.Value)) return;
            if (!CommandSender(AbsProtocol.Variance, (byte)VarianceSpinner.Value)) return;
            if (!CommandSender(AbsProtocol.Intensity, (byte)IntensitySlider.Value)) return;
            if (!CommandSender(AbsProtocol.Active, 1)) return;

            _manualTestOutputActive = true;
            UpdateOutputLamp();
            var watch = Stopwatch.StartNew();
            // Active with 1 is resent about every 100 ms; for example, with 950 ms elapsed the
            // wait is min(100, 50) = 50 ms and the loop then ends.
            while (watch.ElapsedMilliseconds < TestDurationMilliseconds)
            {
                int remaining = TestDurationMilliseconds - (int)watch.ElapsedMilliseconds;
                await Task.Delay(Math.Min(TestKeepAliveMilliseconds, remaining));
                // Checked again after the wait, so nothing is resent once the duration has passed.
                if (watch.ElapsedMilliseconds >= TestDurationMilliseconds) break;
                // CommandSender is read again because it may have been cleared during the await.
                if (CommandSender == null || !CommandSender(AbsProtocol.Active, 1)) return;
            }
        }
        finally
        {
            // Runs on every exit path, including early returns, so the output and lamp state are
            // always reset.
            if (CommandSender != null) CommandSender(AbsProtocol.Active, 0);
            _manualTestOutputActive = false;
            UpdateOutputLamp();
            _isTesting = false;
            UpdateAvailability();
        }
    }

    private void UpdateOutputLamp()
    {
        SetLamp(_manualTestOutputActive || _simulatorOutputActive, false);
    }

    private void UpdateAvailability()
    {
        bool enabled = AbsEnabled;
        SettingsPanel.IsEnabled = enabled && !_isTesting;
        // Dimmed only when the effect is off; during a test the panel is disabled but keeps full
        // opacity.
        SettingsPanel.Opacity = enabled ? 1 : 0.45;
        // Raised on every call, not only when CanOutput changes.
        OutputAvailabilityChanged?.Invoke(CanOutput);
    }

    private void SetHardwareText(string textKey, string brushKey)
    {
        HardwareText.SetResourceReference(TextBlock.TextProperty, textKey);
        HardwareText.SetResourceReference(Control.ForegroundProperty, brushKey);
    }

    private void SetLamp(bool active, bool force)
    {
        _lampActive = active;
        // Unless forced, an unchanged state leaves the image alone; _lampActive is still recorded
        // so RefreshTheme can redraw it.
        if (!force && _displayedLampActive.HasValue && _displayedLampActive.Value == active) return;
        _displayedLampActive = active;
        AbsLamp.Source = active ? AbsLampImages.On : AbsLampImages.Off;
        AbsLamp.Opacity = 1;
    }
}
