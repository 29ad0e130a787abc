/*
 * Drives the backlight card: a brightness slider, an on/off checkbox and a row of colour swatches
 * built in code. Each user change becomes a firmware command sent through CommandSender, tagged
 * with AxisIndex. Firmware-reported state flows the other way through ApplyLedSettings, which sets
 * the controls while _loadingSettings is raised so that the change events it causes send nothing
 * back. A colour pick sends red, green and blue and then a commit; brightness is sent on every
 * slider change and committed when a drag ends; the enable flag is sent on its own. SetConnected
 * greys the card out, and ResetCachedState makes the next reported state apply even if it is
 * unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxnoRia.Device;

namespace IxnoRia.Controls
{
    internal partial class BacklightCard : UserControl
    {
        /// <summary>
        /// Set to 1 in the constructor and passed as the first argument of every command this card
        /// sends.
        /// </summary>
        public int AxisIndex { get; private set; }

        /// <summary>
        /// Receives axis index, command and value and returns whether the send succeeded; a false
        /// result stops a colour pick before its commit.
        /// </summary>
        public Func<int, byte, byte, bool> CommandSender;

        // Commands 32-37 carry the firmware-side backlight settings.
        private const byte CommandSetLedEnabled = 32;
        private const byte CommandSetLedBrightness = 33;
        private const byte CommandSetLedRed = 34;
        private const byte CommandSetLedGreen = 35;
        private const byte CommandSetLedBlue = 36;
        /// <summary>
        /// Sent with value 0 after a colour pick and when a slider drag ends; brightness changes
        /// made during a drag go out without it.
        /// </summary>
        private const byte CommandCommitLed = 37;

        // Full rainbow at 24-degree hue steps. Only swatches are provided.
        private static readonly Color[] Palette = new Color[]
        {
            Color.FromRgb(255, 0, 0), Color.FromRgb(255, 102, 0), Color.FromRgb(255, 204, 0),
            Color.FromRgb(204, 255, 0), Color.FromRgb(102, 255, 0), Color.FromRgb(0, 255, 0),
            Color.FromRgb(0, 255, 102), Color.FromRgb(0, 255, 204), Color.FromRgb(0, 204, 255),
            Color.FromRgb(0, 102, 255), Color.FromRgb(0, 0, 255), Color.FromRgb(102, 0, 255),
            Color.FromRgb(204, 0, 255), Color.FromRgb(255, 0, 204), Color.FromRgb(255, 0, 102),
            // White.
            Color.FromRgb(255, 255, 255)
        };

        /// <summary>
        /// Both arrays are indexed like Palette: entry i holds the swatch or outline for
        /// Palette[i].
        /// </summary>
        private readonly Border[] _swatches = new Border[Palette.Length];
        private readonly Border[] _swatchOutlines = new Border[Palette.Length];

        // Records the loaded settings so an unchanged answer is not re-applied.
        private long _displayedLed = -1;
        /// <summary>
        /// True only while ApplyLedSettings is writing to the controls; every change handler checks
        /// it before sending anything.
        /// </summary>
        private bool _loadingSettings;
        private bool _isCardHovered;
        /// <summary>
        /// -1 means no swatch is outlined; SelectSwatch bounds-checks both the old and the new
        /// index.
        /// </summary>
        private int _selectedSwatch = -1;

        public BacklightCard()
        {
            InitializeComponent();
            AxisIndex = 1;
            BuildSwatches();
            // Matches the lower bound of the clamp in BrightnessChanged, so the card never sends a
            // brightness below 5.
            BrightnessSlider.Minimum = HandbrakeDevice.ModernMinimumBrightnessPercent;
            BrightnessSlider.ValueChanged += BrightnessChanged;
            // Commits once the drag ends, after the brightness values already sent while dragging.
            BrightnessSlider.DragCompleted += (s, e) => Send(CommandCommitLed, 0);
        }

        // Swatch N sits at left = N * 24; 20 px swatches leave room for the
        // selection outline around each one.
        private void BuildSwatches()
        {
            const double pitch = 24;
            const double borderSize = 1;

            for (int i = 0; i < Palette.Length; i++)
            {
                // Example: swatch 3 sits at left 72, and its 22 px outline at 71 spans 71 to 93,
                // one pixel past each edge of the swatch.
                double left = i * pitch;

                // The outline is one pixel wider on each side than the swatch
                // it frames.
                var outline = new Border
                {
                    Width  = 20 + 2 * borderSize,
                    Height = 20 + 2 * borderSize,
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(borderSize),
                    BorderBrush = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(outline, left - borderSize);
                Canvas.SetTop(outline, -borderSize);
                // The outline is added before its swatch, so the swatch draws on top of it;
                // because the outline is not hit-test visible, clicks reach the swatch.
                SwatchRow.Children.Add(outline);
                _swatchOutlines[i] = outline;

                var brush = new SolidColorBrush(Palette[i]);
                // A frozen brush cannot be modified, which lets WPF share it without tracking
                // changes.
                brush.Freeze();

                var swatch = new Border
                {
                    Width  = 20,
                    Height = 20,
                    Background = brush,
                    CornerRadius = new CornerRadius(3),
                    Cursor = Cursors.Hand,
                    Tag = i
                };
                // SwatchClicked reads the palette index back from Tag.
                swatch.MouseLeftButtonDown += SwatchClicked;

                Canvas.SetLeft(swatch, left);
                Canvas.SetTop(swatch, 0);
                SwatchRow.Children.Add(swatch);
                _swatches[i] = swatch;
            }
        }

        public void SetConnected(bool connected)
        {
            BrightnessSlider.IsEnabled = connected;
            EnableLedCheck.IsEnabled = connected;
            SwatchRow.IsEnabled = connected;
            // Only the look changes here; SwatchClicked also checks SwatchRow.IsEnabled, so clicks
            // on a disconnected card do nothing.
            Opacity = connected ? 1.0 : 0.45;
        }

        public void ResetCachedState()
        {
            // -1 never equals a packed key, which is always non-negative, so the next
            // ApplyLedSettings call always updates the controls.
            _displayedLed = -1;
        }

        // Reflects firmware-reported state. The guarded + suppressed load path
        // is what keeps the periodic refresh from echoing our own values back.
        public void ApplyLedSettings(bool enabled, byte brightnessPercent, byte red, byte green, byte blue)
        {
            // Packs the five values into 8-bit slots: enabled in bit 0, then brightness, red,
            // green and blue from bits 8, 16, 24 and 32. Blue needs a long. Example: enabled, 50%,
            // (255, 0, 0) gives 1 + 12800 + 16711680 = 16724481.
            long key = (enabled ? 1L : 0L)
                     | ((long)brightnessPercent << 8)
                     | ((long)red << 16)
                     | ((long)green << 24)
                     | ((long)blue << 32);
            if (key == _displayedLed)
            {
                return;
            }

            _displayedLed = key;
            // Raised before any control changes; changing IsChecked raises EnableLedChanged, and
            // the flag makes that handler and BrightnessChanged skip sending.
            _loadingSettings = true;
            try
            {
                EnableLedCheck.IsChecked = enabled;
                BrightnessSlider.Value = brightnessPercent;
                BrightnessValue.Text = brightnessPercent + "%";
                // Any firmware colour is shown as its closest palette entry, so an off-palette
                // colour highlights an approximate swatch.
                SelectSwatch(FindNearestSwatch(red, green, blue));
            }
            finally
            {
                _loadingSettings = false;
            }
        }

        // Nearest neighbour in RGB.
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
                // Strict < keeps the first index on a tie; Palette is never empty, so the result
                // is never -1. Example: (250, 20, 0) is 25+400+0=425 from red and 25+6724+0=6749
                // from orange, so it maps to index 0.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }

            return best;
        }

        // Resource-bound, so rekeying the theme repaints the live control.
        private void SelectSwatch(int index)
        {
            // Clears the previous outline before moving it, so at most one swatch is ever framed.
            if (_selectedSwatch >= 0 && _selectedSwatch < _swatchOutlines.Length)
            {
                _swatchOutlines[_selectedSwatch].BorderBrush = Brushes.Transparent;
            }

            _selectedSwatch = index;

            if (index >= 0 && index < _swatchOutlines.Length)
            {
                _swatchOutlines[index].SetResourceReference(BorderBrushProperty, "TextPrimaryBrush");
            }
        }

        // The three channels are separate firmware commands; all three must
        // be sent before the commit fires.
        private void SwatchClicked(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border swatch) || !SwatchRow.IsEnabled)
            {
                return;
            }

            // Marks the click handled so it does not bubble up to parent elements.
            e.Handled = true;
            int index = (int)swatch.Tag;
            SelectSwatch(index);

            if (_loadingSettings)
            {
                return;
            }

            Color color = Palette[index];
            // The next device report redraws the LED controls, so a colour that failed to send
            // does not stay marked.
            _displayedLed = -1;
            // || stops at the first false, so a failed red send skips green, blue and the commit.
            if (!Send(CommandSetLedRed, color.R) ||
                !Send(CommandSetLedGreen, color.G) ||
                !Send(CommandSetLedBlue, color.B))
            {
                return;
            }

            Send(CommandCommitLed, 0);
        }

        private void BrightnessChanged(object sender, EventArgs e)
        {
            // Clamped to 5..100, and the label uses the clamped value even during a load.
            int value = Math.Max(HandbrakeDevice.ModernMinimumBrightnessPercent, Math.Min(100, BrightnessSlider.Value));
            BrightnessValue.Text = value + "%";

            if (_loadingSettings)
            {
                return;
            }

            Send(CommandSetLedBrightness, (byte)value);
        }

        private void EnableLedChanged(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings)
            {
                return;
            }

            // IsChecked is nullable; only true sends 1, while false or null both send 0.
            Send(CommandSetLedEnabled, (byte)(EnableLedCheck.IsChecked == true ? 1 : 0));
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

        private void UpdateFrameBorder()
        {
            // Toggles between two resource keys; the XAML starts on the collapsed key, so leaving
            // the card restores its first look.
            CardFrame.SetResourceReference(BorderBrushProperty, _isCardHovered
                ? "CardHoverBorderBrush"
                : "CollapsedCardBorderBrush");
        }

        // A missing sender reports failure rather than throwing into event
        // handlers, which would surface as a crash on slider input.
        private bool Send(byte command, byte value)
        {
            // && calls CommandSender only when it is set.
            return CommandSender != null && CommandSender(AxisIndex, command, value);
        }
    }
}
