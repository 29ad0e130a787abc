/*
 * Measures how far apart two WPF colours are by comparing their hue, saturation and brightness
 * through System.Drawing colours.
 */
using System;
using System.Windows.Media;

namespace Jalvotor
{
    static class ColorExtensions
    {
        /// <summary>
        /// Returns a squared distance, which is fine for ranking colours. Hue is in degrees and so
        /// outweighs saturation and brightness (0 to 1): a 10° hue gap adds 100, more than any
        /// saturation or brightness gap can add.
        /// </summary>
        public static double Distance(this Color source, Color target)
        {
            var s = source.ToDrawingColour();
            var t = target.ToDrawingColour();

            // Hue is an angle, so its difference is taken the short way round: 355 and 5 are 10
            // apart.
            double hue = Math.Abs(s.GetHue() - t.GetHue());
            hue = Math.Min(hue, 360 - hue);
            double saturation = s.GetSaturation() - t.GetSaturation();
            double brightness = s.GetBrightness() - t.GetBrightness();

            return hue * hue + saturation * saturation + brightness * brightness;
        }

        public static System.Drawing.Color ToDrawingColour(this Color source)
        {
            // Alpha is dropped, so the result is always fully opaque.
            return System.Drawing.Color.FromArgb(source.R, source.G, source.B);
        }
    }
}
