/*
 * Fixed sizes and margins for the app update dialog, in WPF device-independent units; each
 * Thickness reads left, top, right, bottom.
 */
using System.Windows;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Geometria del dialogo de actualizacion de aplicacion.
    /// </summary>
    public static class AppUpdateDialogLayout
    {
        public const double WindowWidth = 490.0;
        public const double WindowMinHeight = 170.0;
        public const double WindowMaxHeight = 650.0;
        public const double NotesMaxHeight = 330.0;
        /// <summary>
        /// The 5-unit bar plus ProgressMargin's 10 top and 8 bottom gives 23, exactly
        /// ProgressRowHeight.
        /// </summary>
        public const double ProgressHeight = 5.0;
        public const double CloseButtonWidth = 160.0;
        /// <summary>
        /// The 490 window minus 25 on each side leaves 440 units; 160 close plus the 10 install
        /// margin plus 254 install comes to 424.
        /// </summary>
        public const double InstallButtonWidth = 254.0;

        public static readonly Thickness ContentMargin = new Thickness(25, 18, 25, 25);
        public static readonly Thickness NotesMargin = new Thickness(12, 14, 2, 10);
        public static readonly Thickness NotesTextPadding = new Thickness(0, 0, 10, 0);
        public static readonly Thickness StatusMargin = new Thickness(0, 12, 0, 0);
        public static readonly GridLength StatusRowHeight = new GridLength(46.0);
        public static readonly Thickness ProgressMargin = new Thickness(0, 10, 0, 8);
        public static readonly GridLength ProgressRowHeight = new GridLength(23.0);
        /// <summary>
        /// A fixed 2-unit GridLength, not Auto or star sized.
        /// </summary>
        public static readonly GridLength NoUpdateAdditionalHeight = new GridLength(2.0);
        public static readonly GridLength ButtonsRowHeight = new GridLength(38.0);
        public static readonly Thickness ButtonsMargin = new Thickness(0, 8, 0, 0);
        public static readonly Thickness InstallButtonMargin = new Thickness(10, 0, 0, 0);
    }
}
