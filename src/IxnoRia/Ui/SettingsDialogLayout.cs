/*
 * Absolute positions for the settings dialog on a 328 by 237 canvas, which is 16 narrower and 47
 * shorter than the 344 by 284 window.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Coordenadas del dialogo de ajustes.
    /// </summary>
    public static class SettingsDialogLayout
    {
        public const double WindowWidth = 344.0;
        public const double WindowHeight = 284.0;
        public const double CanvasWidth = 328.0;
        public const double CanvasHeight = 237.0;

        /// <summary>
        /// The three options share left 24, with tops 22, 45 and 68, a 23-unit step.
        /// </summary>
        public const double AutoStartLeft = 24.0;
        public const double AutoStartTop = 22.0;
        public const double CloseToTrayLeft = 24.0;
        public const double CloseToTrayTop = 45.0;
        public const double HideAbsLeft = 24.0;
        public const double HideAbsTop = 68.0;

        public const double LanguageLabelLeft = 38.0;
        public const double LanguageLabelTop = 114.0;
        public const double LanguageLabelWidth = 66.0;
        /// <summary>
        /// Selectors start at 114, 10 units past the labels' right edge (38 plus 66 is 104).
        /// </summary>
        public const double LanguageSelectorLeft = 114.0;
        /// <summary>
        /// The selector top sits 4 above its label's top (110 against 114) and the selector is 23
        /// tall; the theme row does the same with 3 (143 against 146).
        /// </summary>
        public const double LanguageSelectorTop = 110.0;
        public const double LanguageSelectorWidth = 101.0;
        public const double LanguageSelectorHeight = 23.0;

        public const double ThemeLabelLeft = 38.0;
        public const double ThemeLabelTop = 146.0;
        public const double ThemeLabelWidth = 66.0;
        public const double ThemeSelectorLeft = 114.0;
        public const double ThemeSelectorTop = 143.0;
        public const double ThemeSelectorWidth = 101.0;
        public const double ThemeSelectorHeight = 23.0;

        /// <summary>
        /// The OK button spans 114 to 214, under the selectors' 114 to 215.
        /// </summary>
        public const double OkLeft = 114.0;
        public const double OkTop = 191.0;
        public const double OkWidth = 100.0;
        public const double OkHeight = 30.0;
    }
}
