/*
 * The handle is 8 by 17 with 2-unit corners over a 5-unit track, and DefaultHeight 17 matches the
 * handle height.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Coordenadas del mango y carril del selector unico.
    /// </summary>
    public static class SingleSliderLayout
    {
        public const double HandleWidth = 8.0;
        public const double DefaultHeight = 17.0;
        public const double HandleCornerRadius = 2.0;
        public const double TrackHeight = 5.0;
    }
}
