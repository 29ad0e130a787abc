/*
 * Positions on the backlight card's 434 by 128 canvas, in a 435 by 130 card: brightness label,
 * value, slider and EnableLed above a color label and a swatch row.
 */
namespace IxnoRia.Ui
{
    /// <summary>
    /// Coordenadas externas de la tarjeta de Backlight.
    /// </summary>
    public static class BacklightCardLayout
    {
        public const double Width = 435.0;
        public const double Height = 130.0;
        public const double CanvasWidth = 434.0;
        public const double CanvasHeight = 128.0;
        public const double BrightnessLabelLeft = 24.0;
        public const double BrightnessLabelTop = 16.0;
        public const double BrightnessValueLeft = 214.0;
        public const double BrightnessValueTop = 16.0;
        /// <summary>
        /// The value box, 214 plus 80, ends at 294, where the 24 plus 270 slider also ends.
        /// </summary>
        public const double BrightnessValueWidth = 80.0;
        public const double BrightnessSliderLeft = 24.0;
        public const double BrightnessSliderTop = 40.0;
        public const double BrightnessSliderWidth = 270.0;
        public const double BrightnessSliderHeight = 17.0;
        public const double EnableLedLeft = 319.0;
        public const double EnableLedTop = 41.0;
        public const double ColorLabelLeft = 24.0;
        public const double ColorLabelTop = 65.0;
        public const double SwatchLeft = 27.0;
        /// <summary>
        /// Swatches start 3 to the right of the color label's 24.
        /// </summary>
        public const double SwatchTop = 89.0;
    }
}
