/*
 * Shows a title and message with a confirm button whose label comes from a resource key and an
 * optional cancel button. The button pressed becomes the dialog result.
 */
using IxnoRia.Infrastructure;
using System.Windows;

namespace IxnoRia.Views
{
    internal partial class MessageDialog : ThemedWindow
    {
        public MessageDialog(string title, string message, string confirmResourceKey, bool showCancelButton = true)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            // A resource reference keeps tracking the key, so the label changes whenever the
            // resource behind it is replaced.
            ConfirmButton.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, confirmResourceKey);
            CancelButton.Visibility = showCancelButton ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ConfirmClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
