/*
 * The handle is 8 wide and 17 tall with 2-unit corners over a 5-unit track, the same values as
 * SingleSliderLayout.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Coordenadas compartidas del selector flotante de zonas muertas.
    /// </summary>
    public static class RangeSelectorLayout
    {
        public const double HandleWidth = 8.0;
        public const double HandleHeight = 17.0;
        public const double HandleCornerRadius = 2.0;
        public const double TrackHeight = 5.0;

    }
}
