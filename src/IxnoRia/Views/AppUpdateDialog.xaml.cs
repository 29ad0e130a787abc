/*
 * Shows the result of an update check in one of three states: failed, already current, or update
 * available. When an update exists, Install downloads it through the service with live progress
 * and starts its installer. A busy flag blocks a second install and closing while the download
 * runs. InstallStarted is set just before the dialog closes with true, so the caller can tell an
 * install began.
 */
using IxnoRia.Infrastructure;
using IxnoRia.Models;
using IxnoRia.Ui;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace IxnoRia.Views
{
    internal partial class AppUpdateDialog
    {
        private readonly AppUpdateService _service;
        private readonly AppUpdateCheckResult _check;
        /// <summary>
        /// True only from the start of an install until an error resets it.
        /// </summary>
        private bool _busy;

        internal bool InstallStarted { get; private set; }

        public AppUpdateDialog(AppUpdateService service, AppUpdateCheckResult check)
        {
            InitializeComponent();
            _service = service;
            _check = check;
            ConfigureContent();
        }

        private void ConfigureContent()
        {
            // A null check result is shown the same way as a failed check.
            if (_check == null || !_check.Succeeded)
            {
                HeaderText.Text = App.Text("UpdateCheckFailed");
                HeaderText.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
                NotesPanel.Visibility = Visibility.Collapsed;
                InstallButton.Visibility = Visibility.Collapsed;
                DownloadProgress.Value = 0;
                StatusText.SetResourceReference(ForegroundProperty, "TextMutedBrush");
                StatusText.Text = App.Text("TryAgainLater");
                return;
            }

            if (!_check.UpdateAvailable)
            {
                HeaderText.Text = App.Text("AppIsLatest");
                HeaderText.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
                NotesPanel.Visibility = Visibility.Collapsed;
                InstallButton.Visibility = Visibility.Collapsed;
                NoUpdateSpacerRow.Height = AppUpdateDialogLayout.NoUpdateAdditionalHeight;
                DownloadProgress.Value = 0;
                StatusText.Text = string.Empty;
                return;
            }

            HeaderText.Text = string.Format(App.Text("NewVersionAvailable"), _check.LatestVersion.ToString(3));
            // Blank or whitespace-only notes are replaced by a placeholder, and real notes are
            // trimmed.
            NotesText.Text = string.IsNullOrWhiteSpace(_check.Notes) ? App.Text("NoReleaseNotes") : _check.Notes.Trim();
            DownloadProgress.Value = 0;
            StatusText.SetResourceReference(ForegroundProperty, "PedalGreenBrush");
            StatusText.Text = App.Text("ReadyForOnlineAppUpdate");
        }

        private async void InstallClicked(object sender, RoutedEventArgs e)
        {
            // The buttons are disabled below as well, and this flag stops a repeated click from
            // starting a second download.
            if (_busy)
            {
                return;
            }

            _busy = true;
            InstallButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            StatusText.SetResourceReference(ForegroundProperty, "TextMutedBrush");
            StatusText.Text = App.Text("DownloadingUpdate");

            try
            {
                // Progress created on the UI thread posts each report back to that thread, so the
                // handler can set controls directly. Values are progress bar positions, and 100 is
                // set below once the download finishes.
                IProgress<int> progress = new Progress<int>(value =>
                {
                    DownloadProgress.Value = value;
                    StatusText.Text = string.Format(App.Text("DownloadingUpdateProgress"), value);
                });
                // ConfigureAwait(true) resumes on the UI thread, which the control updates that
                // follow need. With no cancellation token the download can't be stopped, so Close
                // stays disabled.
                PreparedAppUpdate prepared = await _service.PrepareAsync(_check, progress, CancellationToken.None).ConfigureAwait(true);
                DownloadProgress.Value = 100;
                StatusText.Text = App.Text("StartingInstaller");
                _service.StartInstaller(prepared);
                // Set before DialogResult, because assigning DialogResult closes the window.
                InstallStarted = true;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Failures from both the download and the installer start land here. The message
                // is shown and the buttons and busy flag are restored so the user can retry or
                // close.
                StatusText.Text = App.Text("UpdateInstallFailed") + Environment.NewLine + ex.Message;
                // A fixed brush replaces the resource reference, so this color does not follow
                // theme resources.
                StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                InstallButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
                _busy = false;
            }
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            // Ignored while a download runs, so the dialog can't close mid-install.
            if (!_busy)
            {
                DialogResult = false;
            }
        }
    }
}
