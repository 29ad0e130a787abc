/*
 * Positions for the handbrake card; its brightness and color block reuses the backlight card's
 * offsets moved down, for example the brightness label from 16 to 154.
 */
namespace IxnoRia.Ui
{
    /// <summary>
    /// Coordenadas externas de la tarjeta de Handbrake.
    /// </summary>
    public static class HandbrakeCardLayout
    {
        public const double Width = 435.0;
        /// <summary>
        /// The collapsed height of 130 is above the brightness label's top of 154, so the whole
        /// lighting block lies below it.
        /// </summary>
        public const double CollapsedHeight = 130.0;
        public const double ExpandedHeight = 294.0;
        public const double CanvasWidth = 434.0;
        public const double CanvasHeight = 292.0;

        public const double BrightnessLabelLeft = 24.0;
        public const double BrightnessLabelTop = 154.0;
        public const double BrightnessValueLeft = 214.0;
        public const double BrightnessValueTop = 154.0;
        public const double BrightnessValueWidth = 80.0;
        public const double BrightnessSliderLeft = 24.0;
        public const double BrightnessSliderTop = 178.0;
        public const double BrightnessSliderWidth = 270.0;
        public const double BrightnessSliderHeight = 17.0;
        public const double EnableLedLeft = 319.0;
        public const double EnableLedTop = 176.0;
        public const double ColorLabelLeft = 24.0;
        public const double ColorLabelTop = 221.0;
        public const double SwatchLeft = 28.0;
        public const double SwatchTop = 245.0;

        public const double SwatchSize = 20.0;
        public const double SwatchGap = 4.0;
        public const double SwatchCornerRadius = 3.0;
        public const double SwatchSelectedThickness = 1.0;
        /// <summary>
        /// The outline is the 20 swatch plus the 1-unit selection thickness on both sides: 20 + 2 ×
        /// 1 = 22.
        /// </summary>
        public const double SwatchOutlineSize = SwatchSize + 2.0 * SwatchSelectedThickness;
        /// <summary>
        /// The radius grows by 1 so the outline's corners stay parallel to the swatch's 3-unit
        /// corners, one unit further out.
        /// </summary>
        public const double SwatchOutlineCornerRadius = SwatchCornerRadius + 1.0;
    }
}
