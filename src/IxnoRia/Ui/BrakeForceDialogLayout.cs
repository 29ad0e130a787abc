/*
 * Sizes for the brake force calibration dialog: a fixed 430 by 540 window whose 20-unit side
 * margins leave 390 units of content width.
 */
using System.Windows;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Geometria del dialogo de calibracion de fuerza de frenado.
    /// </summary>
    public static class BrakeForceDialogLayout
    {
        public const double WindowWidth = 430.0;
        public const double WindowHeight = 540.0;

        public const double LiveValueFontSize = 15.0;
        public const double CaptureZeroWidth = 140.0;
        /// <summary>
        /// The 76 input, UnitMargin's 7 plus 14, and the 150 capture button add up to 247 units.
        /// </summary>
        public const double ReferenceInputWidth = 76.0;
        /// <summary>
        /// A 30-unit input fits within the 32-unit InnerButtonRowHeight, and its 4 top and 4 bottom
        /// padding leave 22 for text.
        /// </summary>
        public const double ReferenceInputHeight = 30.0;
        public const double CaptureReferenceWidth = 150.0;
        public const double MeasurementsFontSize = 12.0;
        public const double CloseButtonWidth = 92.0;

        public static readonly Thickness ContentMargin = new Thickness(20, 14, 20, 18);
        /// <summary>
        /// SectionGap 14 and InnerGap 10 are fixed-pixel GridLengths, so they can serve as spacer
        /// rows or columns.
        /// </summary>
        public static readonly GridLength SectionGap = new GridLength(14.0);
        public static readonly GridLength MeasurementsHeight = new GridLength(140.0);
        public static readonly GridLength BottomButtonRowHeight = new GridLength(34.0);

        public static readonly Thickness CardPadding = new Thickness(12);
        public static readonly CornerRadius CardCornerRadius = new CornerRadius(6);
        public static readonly GridLength InnerGap = new GridLength(10.0);
        public static readonly GridLength InnerButtonRowHeight = new GridLength(32.0);
        public static readonly CornerRadius ReferenceInputCornerRadius = new CornerRadius(4);
        public static readonly Thickness ReferenceInputPadding = new Thickness(7, 4, 7, 4);
        /// <summary>
        /// It puts 7 units on the left of the unit text and 14 on the right.
        /// </summary>
        public static readonly Thickness UnitMargin = new Thickness(7, 0, 14, 0);
        public static readonly GridLength MeasurementsInnerGap = new GridLength(6.0);
    }
}
