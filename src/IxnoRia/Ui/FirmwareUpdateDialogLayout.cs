/*
 * Sizes and margins for the firmware update dialog, in WPF device-independent units; it repeats
 * the app update dialog's 490 width and its notes and progress geometry.
 */
using System.Windows;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Geometria del dialogo de actualizacion de firmware.
    /// </summary>
    public static class FirmwareUpdateDialogLayout
    {
        public const double WindowWidth = 490.0;
        public const double WindowMaxHeight = 650.0;
        /// <summary>
        /// Notes height may range from 115 to 330.
        /// </summary>
        public const double NotesMinHeight = 115.0;
        public const double NotesMaxHeight = 330.0;
        public const double StatusRowMinHeight = 46.0;
        /// <summary>
        /// The 5-unit bar plus ProgressMargin's 10 and 8 fills the 23-unit ProgressRowHeight.
        /// </summary>
        public const double ProgressHeight = 5.0;
        public const double CloseButtonWidth = 90.0;
        public const double SelectFileButtonWidth = 90.0;
        public const double ClearFileButtonWidth = 30.0;
        public const double ClearFileButtonGlyphSize = 6.0;
        /// <summary>
        /// Close 90, select 90, clear 30 and install 190 total 400, which leaves 42 of the 442
        /// units inside the 24-unit side margins.
        /// </summary>
        public const double InstallButtonWidth = 190.0;
        /// <summary>
        /// At 120, this is 30 more than the 90-wide select button.
        /// </summary>
        public const double SelectedFileMaxWidth = 120.0;

        public static readonly Thickness ContentMargin = new Thickness(24, 18, 24, 20);
        public static readonly Thickness NotesMargin = new Thickness(12, 14, 2, 10);
        public static readonly Thickness NotesTextPadding = new Thickness(0, 0, 10, 0);
        public static readonly Thickness StatusMargin = new Thickness(0, 12, 0, 0);
        public static readonly Thickness HintLineMargin = new Thickness(0, 20, 0, 0);
        public static readonly Thickness HintPanelMargin = new Thickness(0, 12, 0, 10);
        public static readonly Thickness ProgressMargin = new Thickness(0, 10, 0, 8);
        public static readonly GridLength ProgressRowHeight = new GridLength(23.0);
        /// <summary>
        /// Sixty minus CompactButtonsRowHeight's 42 is 18, the same as SelectedFileRowHeight.
        /// </summary>
        public static readonly GridLength ButtonsRowHeight = new GridLength(60.0);
        public static readonly GridLength CompactButtonsRowHeight = new GridLength(42.0);
        public static readonly GridLength SelectedFileRowHeight = new GridLength(18.0);
        public static readonly Thickness ButtonsMargin = new Thickness(0, 8, 0, 0);
        public static readonly GridLength ButtonsGap = new GridLength(10.0);
        public static readonly GridLength ClearFileButtonGap = new GridLength(4.0);
        public static readonly Thickness SelectedFileMargin = new Thickness(0, 3, 0, 0);
        /// <summary>
        /// An Auto row takes its content's height and ignores the 1.0; the hidden form instead
        /// keeps a fixed 3 units.
        /// </summary>
        public static readonly GridLength WarningRowHeight = new GridLength(1.0, GridUnitType.Auto);
        public static readonly GridLength HiddenWarningRowHeight = new GridLength(3.0);
        public static readonly Thickness WarningMargin = new Thickness(0, 12, 0, 0);
    }
}
