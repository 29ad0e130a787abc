/*
 * Default 230 by 130 size and stroke settings for the response curve editor.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Medidas y geometria comun del editor de curva de respuesta.
    /// </summary>
    public static class ResponseCurveLayout
    {
        public const double DefaultWidth = 230.0;
        public const double DefaultHeight = 130.0;
        public const double CurveThickness = 1.35;
        public const double PointRadius = 4.5;
        /// <summary>
        /// HitRadius is 1.5 larger than the drawn PointRadius of 4.5.
        /// </summary>
        public const double HitRadius = 6.0;
        public const double FrameThickness = 1.0;
        public const double GridThickness = 1.0;
        /// <summary>
        /// An equal 3-unit dash and gap give grid lines that are half drawn and half empty.
        /// </summary>
        public const double DashLength = 3.0;
        public const double DashGap = 3.0;
    }
}
