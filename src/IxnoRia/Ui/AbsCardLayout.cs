/*
 * Fixed positions on the ABS card's 434 by 292 canvas, inside a 435-wide card that is 80 tall when
 * collapsed and 294 when expanded. Labels sit at left 23 with their values at 124, on rows with
 * tops 16, 49, 80 and 111. Every element from the simulator row down has a top at or past 80, so
 * it lies below the collapsed height.
 */
namespace IxnoRia.Ui
{
    /// <summary>
    /// Coordenadas externas de la tarjeta ABS.
    /// </summary>
    public static class AbsCardLayout
    {
        public const double Width = 435.0;
        public const double CollapsedHeight = 80.0;
        /// <summary>
        /// Expanded 294 is 2 more than CanvasHeight 292, and Width 435 is 1 more than CanvasWidth.
        /// </summary>
        public const double ExpandedHeight = 294.0;
        public const double CanvasWidth = 434.0;
        public const double CanvasHeight = 292.0;
        public const double ExpandedContentLeft = 0.0;
        public const double ExpandedContentTop = 0.0;
        public const double TitleLeft = 23.0;
        public const double TitleTop = 16.0;
        public const double StateLeft = 124.0;
        public const double StateTop = 16.0;
        public const double ToggleLeft = 165.0;
        public const double ToggleTop = 14.0;
        public const double HardwareLabelLeft = 23.0;
        public const double HardwareLabelTop = 49.0;
        public const double HardwareValueLeft = 124.0;
        public const double HardwareValueTop = 49.0;
        public const double ExpandLeft = 343.0;
        public const double ExpandTop = 22.0;
        public const double ExpandWidth = 44.0;
        public const double ExpandHeight = 34.0;
        public const double SimulatorLabelLeft = 23.0;
        public const double SimulatorLabelTop = 80.0;
        public const double SimulatorValueLeft = 124.0;
        public const double SimulatorValueTop = 80.0;
        /// <summary>
        /// The lamp spans 340.5 to 389.5 across and 67 to 107 down, beside the expand button's 343
        /// to 387.
        /// </summary>
        public const double LampLeft = 340.5;
        public const double LampTop = 67.0;
        /// <summary>
        /// The 49 by 40 size matches TelemetryGraphLayout's LampWidth and LampHeight.
        /// </summary>
        public const double LampWidth = 49.0;
        public const double LampHeight = 40.0;
        public const double IntensityLabelLeft = 23.0;
        public const double IntensityLabelTop = 111.0;
        public const double IntensityValueLeft = 124.0;
        public const double IntensityValueTop = 111.0;
        public const double IntensitySliderLeft = 23.0;
        public const double IntensitySliderTop = 138.0;
        public const double IntensitySliderWidth = 270.0;
        public const double IntensitySliderHeight = 17.0;
        /// <summary>
        /// The test button starts 27 past the intensity slider's right edge, since 23 plus 270 is
        /// 293.
        /// </summary>
        public const double TestLeft = 320.0;
        public const double TestTop = 128.0;
        public const double TestWidth = 90.0;
        public const double TestHeight = 30.0;
        public const double AbsLinkLampWidth = 54.0;
        public const double AbsLinkLampHeight = 44.0;
        public const double AbsLinkLampLeft = 338.0;
        public const double AbsLinkLampTop = 42.0;
        public const double FrequencyLabelLeft = 23.0;
        public const double FrequencyLabelTop = 177.0;
        public const double FrequencyInputLeft = 115.0;
        /// <summary>
        /// Each 24-tall input starts above its label's top: by 5 on the frequency and variance row
        /// (172 against 177) and by 4 on the minimum rows (215 against 219, 245 against 249).
        /// </summary>
        public const double FrequencyInputTop = 172.0;
        public const double FrequencyInputWidth = 90.0;
        public const double FrequencyInputHeight = 24.0;
        /// <summary>
        /// The variance label at 225 starts 20 past the frequency input's right edge, since 115
        /// plus 90 is 205.
        /// </summary>
        public const double VarianceLabelLeft = 225.0;
        public const double VarianceLabelTop = 177.0;
        /// <summary>
        /// Right-hand inputs at 320 with width 90 end at 410, 24 short of the 434 canvas.
        /// </summary>
        public const double VarianceInputLeft = 320.0;
        public const double VarianceInputTop = 172.0;
        public const double VarianceInputWidth = 90.0;
        public const double VarianceInputHeight = 24.0;
        public const double MinimumBrakeLabelLeft = 18.0;
        public const double MinimumBrakeLabelTop = 219.0;
        /// <summary>
        /// A 291-wide label from left 18 ends at 309, 11 before the input column at 320.
        /// </summary>
        public const double MinimumBrakeLabelWidth = 291.0;
        public const double MinimumBrakeInputLeft = 320.0;
        public const double MinimumBrakeInputTop = 215.0;
        public const double MinimumBrakeInputWidth = 90.0;
        public const double MinimumBrakeInputHeight = 24.0;
        public const double MinimumSpeedLabelLeft = 18.0;
        public const double MinimumSpeedLabelTop = 249.0;
        public const double MinimumSpeedLabelWidth = 291.0;
        public const double MinimumSpeedInputLeft = 320.0;
        public const double MinimumSpeedInputTop = 245.0;
        public const double MinimumSpeedInputWidth = 90.0;
        public const double MinimumSpeedInputHeight = 24.0;
    }
}
