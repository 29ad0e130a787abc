/*
 * Inner spacing of the numeric spinner's text box, in WPF device-independent units; the Thickness
 * reads left, top, right, bottom.
 */
using System.Windows;

namespace IxnoRia.Ui
{
    /// <summary>
    /// Geometria del selector numerico.
    /// </summary>
    public static class NumericSpinnerLayout
    {
        /// <summary>
        /// Keeps the digits 4 units off the field's left edge and 2 off the arrow column.
        /// </summary>
        public static readonly Thickness TextPadding = new Thickness(4, 0, 2, 0);
    }
}
