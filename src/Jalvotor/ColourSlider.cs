using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jalvotor
{
    /// <summary>
    /// Hue slider: Value is the hue in degrees (0 to 360) over a rainbow gradient Background, and
    /// SelectedColour is that hue at full saturation and brightness. Dragging and ValueChanged come
    /// from Slider.
    /// </summary>
    public class ColourSlider : Slider
    {
        /// <summary>
        /// True until the slider has been shown once.
        /// </summary>
        public bool isFirstTime = true;

        public ColourSlider()
        {
            Minimum = 0;
            Maximum = 360;

            GradientStopCollection stops = new GradientStopCollection();
            for (int i = 0; i <= 6; i++)
            {
                stops.Add(new GradientStop(HueToColour(i * 60), i / 6.0));
            }
            Background = new LinearGradientBrush(stops, new Point(0, 0.5), new Point(1, 0.5));

            Loaded += (sender, e) => isFirstTime = false;
        }

        public Color SelectedColour
        {
            get { return HueToColour(Value); }
        }

        /// <summary>
        /// Six 60° sectors, each raising or lowering one channel: 0 red, 60 yellow, 120 green,
        /// 180 cyan, 240 blue, 300 magenta, 360 red again.
        /// </summary>
        static Color HueToColour(double hue)
        {
            double h = (hue % 360) / 60;
            int sector = (int)h;
            byte rise = (byte)((h - sector) * 255 + 0.5);
            byte fall = (byte)(255 - rise);
            switch (sector)
            {
                case 0: return Color.FromRgb(255, rise, 0);
                case 1: return Color.FromRgb(fall, 255, 0);
                case 2: return Color.FromRgb(0, 255, rise);
                case 3: return Color.FromRgb(0, fall, 255);
                case 4: return Color.FromRgb(rise, 0, 255);
                default: return Color.FromRgb(255, 0, fall);
            }
        }
    }
}
