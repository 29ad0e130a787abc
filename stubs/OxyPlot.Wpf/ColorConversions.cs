/*
 * Stand-in for the OxyPlot WPF renderer's colour conversions (the real assembly is not served
 * here): WPF Color to OxyColor and back, channel for channel, alpha included.
 */
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public static class ColorConversions
    {
        public static OxyColor ToOxyColor(this Color color)
        {
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static Color ToColor(this OxyColor color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
