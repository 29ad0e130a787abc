/*
 * Size limits and chrome for the resizable telemetry window, in device-independent units; the
 * initial 528 by 130 lies inside the 360 to 1500 width and 100 to 200 height bounds.
 */
using System.Windows;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Geometria de las metricas compactas de la ventana de telemetria.
    /// </summary>
    public static class TelemetryWindowLayout
    {
        public const double InitialWidth = 528.0;
        public const double InitialHeight = 130.0;
        public const double MinimumWidth = 360.0;
        public const double MinimumHeight = 100.0;
        public const double MaximumWidth = 1500.0;
        public const double MaximumHeight = 200.0;

        public const double DisconnectedFontSize = 13.0;
        public const double CloseButtonWidth = 24.0;
        public const double CloseButtonHeight = 24.0;

        public static readonly Thickness ResizeBorder = new Thickness(6);
        public static readonly CornerRadius WindowCornerRadius = new CornerRadius(10);
        public static readonly Thickness GraphMargin = new Thickness(1);
        /// <summary>
        /// The 35-unit right margin is more than the close button's 24 width plus its 3-unit right
        /// margin, which total 27.
        /// </summary>
        public static readonly Thickness DisconnectedMargin = new Thickness(0, 0, 35, 0);
        public static readonly Thickness CloseButtonMargin = new Thickness(0, 2, 3, 0);
    }
}
