/*
 * Shows live lever position and load from telemetry, turns calibration, dead-zone and LED edits
 * into one-byte commands, and writes settings reported by the device back into the controls.
 * Incoming values arrive through UpdateTelemetry, UpdateBrakeForce, ApplySettings and
 * ApplyLedSettings. Each one skips redrawing when its value matches a cached copy, and
 * ResetCachedState or a disconnect clears those copies. Outgoing edits all pass through Send to
 * the shell's CommandSender, and most of them end with the save command. While device values are
 * being written into the controls, _loadingSettings stops the change handlers from sending them
 * back. The card never resizes itself: it raises ToggleRequested and waits for the shell to call
 * SetExpanded.
 */
using IxnoRia.Device;
using IxnoRia.Ui;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxnoRia.Controls
{
    /// <summary>
    /// The handbrake card. The collapsed section holds the live position, the load,
    /// the calibration control and the dead zones; the expanded section holds the LED
    /// brightness, on/off and colour settings.
    /// </summary>
    internal partial class HandbrakeCard : UserControl
    {
        /// <summary>
        /// Command codes passed as the second argument of CommandSender, each with one value byte;
        /// commands that carry no value send 0.
        /// </summary>
        private const byte CommandStartCalibration = 1;
        private const byte CommandFinishCalibration = 2;
        private const byte CommandSetStartDeadZone = 3;
        private const byte CommandSetEndDeadZone = 4;
        private const byte CommandSave = 6;
        private const byte CommandSetLedEnabled = 32;
        private const byte CommandSetLedBrightness = 33;
        private const byte CommandSetLedRed = 34;
        private const byte CommandSetLedGreen = 35;
        private const byte CommandSetLedBlue = 36;

        // 15 hues from red round the colour wheel, then white.
        private static readonly Color[] Palette =
        {
            Color.FromRgb(0xFF, 0x00, 0x00), Color.FromRgb(0xFF, 0x66, 0x00), Color.FromRgb(0xFF, 0xCC, 0x00),
            Color.FromRgb(0xCC, 0xFF, 0x00), Color.FromRgb(0x66, 0xFF, 0x00), Color.FromRgb(0x00, 0xFF, 0x00),
            Color.FromRgb(0x00, 0xFF, 0x66), Color.FromRgb(0x00, 0xFF, 0xCC), Color.FromRgb(0x00, 0xCC, 0xFF),
            Color.FromRgb(0x00, 0x66, 0xFF), Color.FromRgb(0x00, 0x00, 0xFF), Color.FromRgb(0x66, 0x00, 0xFF),
            Color.FromRgb(0xCC, 0x00, 0xFF), Color.FromRgb(0xFF, 0x00, 0xCC), Color.FromRgb(0xFF, 0x00, 0x66),
            Color.FromRgb(0xFF, 0xFF, 0xFF)
        };

        /// <summary>
        /// Both arrays run parallel to Palette, so index i in each belongs to Palette[i] and
        /// matches the swatch's Tag.
        /// </summary>
        private readonly Border[] _swatches = new Border[Palette.Length];
        private readonly Border[] _swatchOutlines = new Border[Palette.Length];

        /// <summary>
        /// Last values written to the screen. The start value -1 can never equal a real signature,
        /// percentage tenth or ushort load, so it forces the next update to redraw.
        /// </summary>
        private long _displayedSettings = -1;
        private long _displayedLed = -1;
        private int _displayedTenths = -1;
        private int _displayedForceDeciKg = -1;
        private int _displayedFullOutputDeciKg = -1;

        private bool _isExpanded;
        private bool _isCardHovered;
        /// <summary>
        /// Set while device values are pushed into the controls, so their change handlers update
        /// labels without sending commands.
        /// </summary>
        private bool _loadingSettings;
        /// <summary>
        /// While set, the position text stays at "-" and only the calibration sweep is shown.
        /// </summary>
        private bool _calibrationInProgress;
        private bool _brakeForceAvailable;
        private int _selectedSwatch = -1;

        /// <summary>
        /// Sent as the first argument of every command; the constructor fixes it at 1.
        /// </summary>
        public int AxisIndex { get; private set; }
        public string CardKey { get; private set; }

        /// <summary>Supplied by the shell; sends one command to the handbrake.</summary>
        public Func<int, byte, byte, bool> CommandSender { private get; set; }

        /// <summary>Raised when the header is clicked so the shell can move focus.</summary>
        public event Action<HandbrakeCard> ToggleRequested;

        public HandbrakeCard()
        {
            InitializeComponent();
            CardKey = "HANDBRAKE";
            AxisIndex = 1;
            BrightnessSlider.Minimum = HandbrakeDevice.MinimumBrightnessPercent;
            // The minimum is set before the change handlers are attached, so any clamping it
            // causes sends no command.
            BuildSwatches();

            DeadZoneSelector.ValuesChanged += DeadZoneChanged;
            // Value changes send the dead-zone commands, but the save command is sent only when a
            // drag ends.
            DeadZoneSelector.DragCompleted += (d, e) => SaveSettings();
            BrightnessSlider.ValueChanged += BrightnessChanged;
            BrightnessSlider.DragCompleted += (d, e) => SaveSettings();

            // Card availability is fully handled by UpdateControlAvailability.
            IsEnabledChanged += (d, e) => UpdateControlAvailability();
            // Starts both load texts at "- kg" with empty caches, so the first available load
            // packet fills them.
            ResetBrakeForceDisplay();
        }

        /// <summary>
        /// Each 20 px swatch sits in a 24 px column, and 16 columns give the 384 px width of
        /// SwatchRow.
        /// </summary>
        private void BuildSwatches()
        {
            double columnWidth = 24;

            for (int i = 0; i < Palette.Length; i++)
            {
                double left = i * columnWidth;

                var outline = new Border
                {
                    Width = HandbrakeCardLayout.SwatchOutlineSize,
                    Height = HandbrakeCardLayout.SwatchOutlineSize,
                    CornerRadius = new CornerRadius(HandbrakeCardLayout.SwatchOutlineCornerRadius),
                    BorderThickness = new Thickness(HandbrakeCardLayout.SwatchSelectedThickness),
                    BorderBrush = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                // The 22 px outline is shifted by its 1 px border so its inner area lines up with
                // the swatch. For i = 3, the swatch is at 72 and the outline at 71, which leaves
                // the border ring around 72..92.
                Canvas.SetLeft(outline, left - HandbrakeCardLayout.SwatchSelectedThickness);
                Canvas.SetTop(outline, -HandbrakeCardLayout.SwatchSelectedThickness);
                // The outline is added before its swatch, so it draws underneath, and it ignores
                // hit tests so clicks reach the swatch.
                SwatchRow.Children.Add(outline);
                _swatchOutlines[i] = outline;

                var brush = new SolidColorBrush(Palette[i]);
                // Frozen because the brush never changes after it is built.
                brush.Freeze();

                var swatch = new Border
                {
                    Width = HandbrakeCardLayout.SwatchSize,
                    Height = HandbrakeCardLayout.SwatchSize,
                    Background = brush,
                    CornerRadius = new CornerRadius(HandbrakeCardLayout.SwatchCornerRadius),
                    Cursor = Cursors.Hand,
                    Tag = i
                };
                swatch.MouseLeftButtonDown += SwatchClicked;
                Canvas.SetLeft(swatch, left);
                Canvas.SetTop(swatch, 0);
                SwatchRow.Children.Add(swatch);
                _swatches[i] = swatch;
            }
        }

        /// <summary>Animates the card between its two heights.</summary>
        public void SetExpanded(bool expanded, bool animate = true)
        {
            _isExpanded = expanded;
            UpdateFrameBorder();

            // 130 matches the collapsed height set in the markup; the extra 164 px uncovers
            // ExpandedContent, which begins at top 130.
            double target = expanded ? HandbrakeCardLayout.ExpandedHeight : HandbrakeCardLayout.CollapsedHeight;
            double opacity = expanded ? 1 : 0;
            double rotation = expanded ? 180 : 0;

            if (!animate)
            {
                // A running animation overrides a local value in WPF, so each animation is removed
                // before the final values are set directly.
                BeginAnimation(HeightProperty, null);
                ExpandedContent.BeginAnimation(OpacityProperty, null);
                ArrowRotation.BeginAnimation(RotateTransform.AngleProperty, null);
                Height = target;
                ExpandedContent.Opacity = opacity;
                ArrowRotation.Angle = rotation;
                return;
            }

            Duration duration = TimeSpan.FromMilliseconds(155);
            IEasingFunction ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

            BeginAnimation(HeightProperty, new DoubleAnimation(target, duration) { EasingFunction = ease });
            ExpandedContent.BeginAnimation(OpacityProperty,
                new DoubleAnimation(opacity, TimeSpan.FromMilliseconds(expanded ? 130 : 80)));
            ArrowRotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(rotation, duration) { EasingFunction = ease });
        }

        /// <summary>Whether the card has a port to report on.</summary>
        public void SetConnected(bool connected)
        {
            // Only the controls that send commands are toggled; the readouts and the expand arrow
            // stay usable.
            CalibrateButton.IsEnabled = connected;
            DeadZoneSelector.IsEnabled = connected;
            BrightnessSlider.IsEnabled = connected;
            EnableLedCheck.IsEnabled = connected;
            SwatchRow.IsEnabled = connected;

            if (!connected)
            {
                // No finish command is sent here; the calibration state and button label are only
                // reset locally.
                _calibrationInProgress = false;
                StopCalibrationIndicator();
                CalibrateButton.SetResourceReference(ContentProperty, "Calibrate");
                ResetBrakeForceDisplay();
            }
        }

        /// <summary>Forces every field to refresh on the next telemetry packet.</summary>
        public void ResetCachedState()
        {
            _displayedSettings = -1;
            _displayedLed = -1;
            _displayedTenths = -1;
            // This also clears the load caches, so all cached fields redraw on the next packets.
            ResetBrakeForceDisplay();
        }

        internal void RefreshTheme()
        {
            UpdateFrameBorder();
            // The custom selector and slider are invalidated so they draw again with the new theme
            // resources.
            DeadZoneSelector.InvalidateVisual();
            BrightnessSlider.InvalidateVisual();
        }

        public void UpdateTelemetry(ushort value)
        {
            // The fill scales with the raw value: 32768 gives 270 * 32768 / 65535, about 135 px.
            PositionFill.Width = PositionTrack.Width * value / 65535.0;

            // Percent in tenths, 0..1000: 32768 rounds to 500, which shows as "50.0%".
            int tenths = (int)Math.Round(value * 1000.0 / 65535.0);

            // The fill still follows the lever during calibration, even though it is hidden; only
            // the text is frozen.
            if (_calibrationInProgress || tenths == _displayedTenths)
                return;

            _displayedTenths = tenths;
            PositionText.Text = (tenths / 10.0).ToString("F1", CultureInfo.CurrentCulture) + "%";
        }

        public void UpdateBrakeForce(ushort currentDeciKg, ushort fullOutputDeciKg, bool available)
        {
            if (!available)
            {
                // The display is reset only on the change from available to unavailable, not on
                // every packet that lacks load data.
                if (_brakeForceAvailable)
                    ResetBrakeForceDisplay();

                return;
            }

            _brakeForceAvailable = true;

            if (_displayedForceDeciKg != currentDeciKg)
            {
                _displayedForceDeciKg = currentDeciKg;
                // A current of 253 deci-kg shows as "25.3 kg".
                LoadText.Text = (currentDeciKg / 10.0).ToString("F1", CultureInfo.CurrentCulture) + " kg";
            }

            if (_displayedFullOutputDeciKg != fullOutputDeciKg)
            {
                _displayedFullOutputDeciKg = fullOutputDeciKg;
                // The full-output load is shown without decimals, so 1500 deci-kg shows as "150
                // kg".
                MaximumLoadText.Text = (fullOutputDeciKg / 10.0).ToString("F0", CultureInfo.CurrentCulture) + " kg";
            }
        }

        public void ApplySettings(byte start, byte end)
        {
            // Packs start into the low byte and end into the next byte, so one comparison detects
            // a change in either.
            long signature = start | ((long)end << 8);

            if (signature == _displayedSettings)
                return;

            _displayedSettings = signature;
            // try/finally makes sure the flag is cleared even if a setter throws; a flag left set
            // would block every later command.
            _loadingSettings = true;

            try
            {
                // Open the range fully first, then keep the end at least 10% above the start.
                DeadZoneSelector.LowerValue = 0;
                DeadZoneSelector.UpperValue = 100;
                // Values above 100 are capped at 100.
                DeadZoneSelector.LowerValue = Math.Min((byte)100, start);
                // The end is a dead zone measured down from 100, so the upper handle sits at 100
                // minus end. For start 5 and end 20, the handles land at 5 and max(15, 80) = 80.
                DeadZoneSelector.UpperValue = Math.Max(DeadZoneSelector.LowerValue + 10, 100 - Math.Min((byte)100, end));
                UpdateDeadZoneLabels();
            }
            finally
            {
                _loadingSettings = false;
            }
        }

        public void ApplyLedSettings(bool enabled, byte brightnessPercent, byte red, byte green, byte blue)
        {
            // Packs the enabled bit, brightness and R, G, B into separate bytes of one long, so
            // any change redraws all LED controls.
            long signature = (enabled ? 1L : 0L) | ((long)brightnessPercent << 8) |
                             ((long)red << 16) | ((long)green << 24) | ((long)blue << 32);

            if (signature == _displayedLed)
                return;

            _displayedLed = signature;
            _loadingSettings = true;

            try
            {
                // This can raise Checked or Unchecked, which reach EnableLedChanged; the flag
                // stops them from sending anything back.
                EnableLedCheck.IsChecked = enabled;
                BrightnessSlider.Value = brightnessPercent;
                // Written after the slider so the label shows the device value as reported.
                BrightnessValue.Text = brightnessPercent + "%";
                // A device colour that is not in the palette is shown as its nearest swatch.
                SelectSwatch(FindNearestSwatch(red, green, blue));
            }
            finally
            {
                _loadingSettings = false;
            }
        }

        /// <summary>
        /// Uses squared RGB distance, and the strict less-than lets the earlier entry win a tie.
        /// For example, (200, 0, 0) is 3025 away from red and 13429 away from orange, so it picks
        /// red. Palette is never empty, so the result is never -1.
        /// </summary>
        private static int FindNearestSwatch(byte red, byte green, byte blue)
        {
            int best = -1;
            int bestDistance = int.MaxValue;

            for (int i = 0; i < Palette.Length; i++)
            {
                int dr = Palette[i].R - red;
                int dg = Palette[i].G - green;
                int db = Palette[i].B - blue;
                int distance = dr * dr + dg * dg + db * db;

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }

            return best;
        }

        private void SelectSwatch(int index)
        {
            // The old outline is cleared first, so at most one outline is ever visible.
            if (_selectedSwatch >= 0 && _selectedSwatch < _swatchOutlines.Length)
                _swatchOutlines[_selectedSwatch].BorderBrush = Brushes.Transparent;

            _selectedSwatch = index;

            // An out-of-range index leaves no swatch marked.
            if (index < 0 || index >= _swatchOutlines.Length)
                return;

            // A resource reference keeps the outline in step with theme changes.
            _swatchOutlines[index].SetResourceReference(Border.BorderBrushProperty, "TextPrimaryBrush");
        }

        private void SwatchClicked(object sender, MouseButtonEventArgs e)
        {
            var swatch = sender as Border;

            if (swatch == null || !SwatchRow.IsEnabled)
                return;

            // The click is marked handled before anything is sent; the card frame also treats
            // SwatchRow as interactive and will not toggle.
            e.Handled = true;

            int index = (int)swatch.Tag;
            SelectSwatch(index);

            if (_loadingSettings)
                return;

            Color color = Palette[index];
            // The next device report redraws the LED controls, so a colour that failed to send
            // does not stay marked.
            _displayedLed = -1;

            // R, G and B are sent in order and stop at the first one that fails; a save is sent
            // only if all three succeed.
            if (!Send(CommandSetLedRed, color.R)) return;
            if (!Send(CommandSetLedGreen, color.G)) return;
            if (!Send(CommandSetLedBlue, color.B)) return;

            SaveSettings();
        }

        private void BrightnessChanged(object sender, EventArgs e)
        {
            // Clamps to the device minimum..100, so the byte cast below always gets a valid
            // percentage.
            int limited = Math.Max(
                HandbrakeDevice.MinimumBrightnessPercent,
                Math.Min(100, BrightnessSlider.Value));
            BrightnessValue.Text = limited + "%";

            if (_loadingSettings)
                return;

            // The slider sends brightness on each change, and the save command follows when the
            // drag completes.
            Send(CommandSetLedBrightness, (byte)limited);
        }

        /// <summary>
        /// Wired to both Checked and Unchecked in the markup; it sends 1 or 0 and then saves.
        /// </summary>
        private void EnableLedChanged(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings)
                return;

            Send(CommandSetLedEnabled, (byte)(EnableLedCheck.IsChecked == true ? 1 : 0));
            SaveSettings();
        }

        private void ExpandClicked(object sender, RoutedEventArgs e)
        {
            // The handler is copied into a local, so the null check and the call use the same
            // delegate.
            if (ToggleRequested is Action<HandbrakeCard> toggle)
                toggle(this);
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

        /// <summary>
        /// A click on bare card area asks the shell to toggle the card. A click that starts inside
        /// a control is left to that control.
        /// </summary>
        private void CardFrameMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;

            if (IsInteractiveSource(source))
                return;

            if (ToggleRequested is Action<HandbrakeCard> toggle)
                toggle(this);

            // The event is marked handled only when the click toggled the card.
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element and stops at CardFrame. Any button,
        /// range selector, slider or the swatch row on the way counts as interactive.
        /// </summary>
        private bool IsInteractiveSource(DependencyObject source)
        {
            DependencyObject current = source;

            while (current != null && current != CardFrame)
            {
                if (current is ButtonBase || current is RangeSelector ||
                    current is SingleSlider || current == SwatchRow)
                    return true;

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        private void UpdateFrameBorder()
        {
            // Hover takes priority over the expanded or collapsed border colour.
            if (_isCardHovered)
            {
                CardFrame.SetResourceReference(Border.BorderBrushProperty, "CardHoverBorderBrush");
                return;
            }

            // Resource references let theme switches recolour the border without another call.
            CardFrame.SetResourceReference(Border.BorderBrushProperty,
                _isExpanded ? "CardBorderBrush" : "CollapsedCardBorderBrush");
        }

        private void UpdateControlAvailability()
        {
            SetConnected(IsEnabled);
        }

        private void CalibrateClicked(object sender, RoutedEventArgs e)
        {
            // The button alternates between start and finish. State changes only after the command
            // is sent successfully, so a failed send leaves the card as it was.
            if (!_calibrationInProgress)
            {
                if (!Send(CommandStartCalibration, 0))
                    return;

                _calibrationInProgress = true;
                StartCalibrationIndicator();
                CalibrateButton.SetResourceReference(ContentProperty, "Finish");
                return;
            }

            if (!Send(CommandFinishCalibration, 0))
                return;

            _calibrationInProgress = false;
            StopCalibrationIndicator();
            CalibrateButton.SetResourceReference(ContentProperty, "Calibrate");
        }

        private void StartCalibrationIndicator()
        {
            PositionText.Text = "-";
            PositionFill.Visibility = Visibility.Collapsed;
            CalibrationSegment.Visibility = Visibility.Visible;

            // One full sweep across the track takes 950 ms.
            double segment = 144;
            var animation = new DoubleAnimation
            {
                From = -segment,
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
            // Clears the tenths cache so the next telemetry packet replaces the "-" left by
            // calibration.
            _displayedTenths = -1;
        }

        private void DeadZoneChanged(object sender, EventArgs e)
        {
            UpdateDeadZoneLabels();

            if (_loadingSettings)
                return;

            // Mirrors ApplySettings: handles at 5 and 80 send a start of 5 and an end of 100 - 80
            // = 20.
            Send(CommandSetStartDeadZone, (byte)DeadZoneSelector.LowerValue);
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

        private void SaveSettings()
        {
            // Sent after edits so the device keeps the values it has just received.
            Send(CommandSave, 0);
        }

        private bool Send(byte command, byte value)
        {
            // Returns false when the shell has set no sender, so callers treat a missing sender
            // like a failed send.
            return CommandSender != null && CommandSender(AxisIndex, command, value);
        }
    }
}
