/*
 * Drawing constants for the telemetry graph's plot, meters and lamp, in device-independent units.
 */
namespace IxnoRia.Ui
{
    /// <summary>
    /// Geometria compartida de la grafica de telemetria.
    /// </summary>
    public static class TelemetryGraphLayout
    {
        /// <summary>
        /// At 30 per second, 10 seconds of samples span 300 units of width.
        /// </summary>
        public const double PixelsPerSecond = 30.0;
        public const double TraceThickness = 2.0;
        public const int ActiveThreshold = 66;
        public const double MinimumRenderWidth = 80.0;
        public const double MinimumRenderHeight = 60.0;

        /// <summary>
        /// PlotVerticalReserve 11 is twice this 5.5 top inset.
        /// </summary>
        public const double PlotLeft = 5.5;
        public const double PlotTop = 5.5;
        public const double PlotRightReserve = 41.0;
        public const double PlotVerticalReserve = 11.0;
        public const double PlotCornerRadius = 3.0;

        /// <summary>
        /// The 49 by 40 size matches AbsCardLayout's lamp.
        /// </summary>
        public const double LampWidth = 49.0;
        public const double LampHeight = 40.0;
        public const double LampLeft = 12.0;
        public const double LampBottom = 11.0;
        public const double MeterBarWidth = 5.0;
        public const double MeterIndicatorWidth = 5.0;
        /// <summary>
        /// The indicator is as wide as the 5-unit bar and 3 units tall.
        /// </summary>
        public const double MeterIndicatorHeight = 3.0;
        public const double MeterCornerRadius = 1.0;
        public const double MeterIndicatorGap = 2.0;
        public const double MeterTopOffset = 24.0;
        public const double MeterBottomOffset = 1.0;
        /// <summary>
        /// Right offsets step by MeterStep: 27.5, 17.5, 7.5; throttle and handbrake share 7.5.
        /// </summary>
        public const double ClutchMeterRightOffset = 27.5;
        public const double BrakeMeterRightOffset = 17.5;
        public const double ThrottleMeterRightOffset = 7.5;
        public const double HandbrakeMeterRightOffset = 7.5;
        public const double MeterStep = 10.0;
    }
}
