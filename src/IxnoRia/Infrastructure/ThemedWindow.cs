/*
 * The base of the program's windows: background and text colour follow the theme's brushes, so a
 * theme switch repaints every open window.
 */
using System.Windows;

namespace IxnoRia.Infrastructure
{
    internal class ThemedWindow : Window
    {
        public ThemedWindow()
        {
            // Resource references, not copies: SetTheme swaps the dictionary and the window
            // follows. A value set in a window's XAML replaces them.
            SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        }
    }
}
