/*
 * Runs a firmware flash for several device kinds chosen by the device key. The constructor builds
 * the jumper hint and fills the header and notes from the online check result. ApplyReadyState
 * then sets the install button, the status text and the row heights, depending on whether a local
 * file is chosen or an online update exists. InstallClicked takes the local file or downloads the
 * release, gets the device into its bootloader unless it is already there, and runs the matching
 * updater on a worker thread, with progress passed back to the UI. The _busy flag gates every
 * button handler during a flash. If the MSP430 bootloader does not appear, a callback shows the
 * jumper hint and enables Close, and closing the dialog cancels that wait.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using IxnoRia.Device;
using IxnoRia.Infrastructure;
using IxnoRia.Models;
using IxnoRia.Ui;
using Microsoft.Win32;

namespace IxnoRia.Views
{
    /// <summary>Download progress and apply for a C.H.R.O.N.O+ firmware release.</summary>
    internal partial class FirmwareUpdateDialog : ThemedWindow
    {
        /// <summary>
        /// Used only to download the release when no local file is selected.
        /// </summary>
        private readonly FirmwareUpdateService _service;
        /// <summary>
        /// May be null or unsuccessful; then only a local file can be installed.
        /// </summary>
        private readonly FirmwareUpdateCheckResult _check;
        /// <summary>
        /// Restarts the device into its bootloader and returns false on failure; a null callback
        /// counts as failure unless the device is already in boot mode.
        /// </summary>
        private readonly Func<bool> _enterBootloader;
        /// <summary>
        /// Compared ordinally against "M2", "HANDBRAKE", "RECOVERY", "ABSLINK" and
        /// "ABSLINK_RECOVERY"; any other key takes the default binary validation and flashing path.
        /// </summary>
        private readonly string _deviceKey;
        /// <summary>
        /// Passed through only to M2FirmwareUpdater.ProgramAsync.
        /// </summary>
        private readonly bool _sourceUsesModernProtocol;
        /// <summary>
        /// Null or whitespace means no local file. It is set only after validation, by the file
        /// picker or by TakeInterruptedDownload.
        /// </summary>
        private string _localFirmwarePath;
        /// <summary>
        /// True from the start of InstallClicked until it succeeds, fails or is cancelled; while
        /// set, select and clear do nothing and Close works only when _waitingForJumper is set.
        /// </summary>
        private bool _busy;

        // Cancels waiting for the device to appear in BSL mode when the dialog closes.
        private System.Threading.CancellationTokenSource _bootloaderWait;
        /// <summary>
        /// Set by ShowBootloaderNotAppearing so Close works mid-flash; cleared by the first
        /// progress report at or above 15.
        /// </summary>
        private bool _waitingForJumper;

        /// <summary>True when a firmware was flashed (so the main window should reconnect).</summary>
        internal bool UpdateSucceeded { get; private set; }

        /// <summary>
        /// The key "CHRONO" matches none of the key checks, so this overload always uses
        /// FirmwareUpdater.ValidateBinary and ProgramAsync.
        /// </summary>
        public FirmwareUpdateDialog(FirmwareUpdateService service, FirmwareUpdateCheckResult check, Func<bool> enterBootloader)
            : this(service, check, enterBootloader, "CHRONO", false)
        {
        }

        public FirmwareUpdateDialog(FirmwareUpdateService service, FirmwareUpdateCheckResult check, Func<bool> enterBootloader, string deviceKey, bool sourceUsesModernProtocol)
        {
            InitializeComponent();
            _service = service;
            _check = check;
            _enterBootloader = enterBootloader;
            _deviceKey = deviceKey;
            _sourceUsesModernProtocol = sourceUsesModernProtocol;
            // Both calls read _deviceKey through IsHandbrake and IsRecovery, so they must follow
            // the field assignments.
            BuildJumperHint();
            ConfigureContent();
        }

        /// <summary>
        /// M2, HANDBRAKE and RECOVERY share one path: TI-TXT validation, BSL USB detection and
        /// M2FirmwareUpdater.
        /// </summary>
        private bool UsesMsp430Bootloader => string.Equals(_deviceKey, "M2", StringComparison.Ordinal) || IsHandbrake || IsMspRecovery;

        private bool IsRecovery => IsMspRecovery || IsAbsLinkRecovery;

        private bool IsMspRecovery => string.Equals(_deviceKey, "RECOVERY", StringComparison.Ordinal);

        private bool IsAbsLinkRecovery => string.Equals(_deviceKey, "ABSLINK_RECOVERY", StringComparison.Ordinal);

        /// <summary>
        /// ABSLINK_RECOVERY counts here too, so it is validated and flashed as an AbsLink binary.
        /// </summary>
        private bool IsAbsLink => string.Equals(_deviceKey, "ABSLINK", StringComparison.Ordinal) || IsAbsLinkRecovery;

        /// <summary>
        /// Check order decides the text: ABSLINK_RECOVERY gets the recovery text rather than the
        /// AbsLink text, and only M2 reaches the MSP430 branch at the end.
        /// </summary>
        private string PreparingText
        {
            get
            {
                if (IsRecovery)
                {
                    return App.Text("PreparingRecoveryController");
                }

                if (IsHandbrake)
                {
                    return App.Text("PreparingHandbrakeController");
                }

                if (IsAbsLink)
                {
                    return App.Text("PreparingAbsLinkController");
                }

                return UsesMsp430Bootloader ? App.Text("PreparingM2Controller") : App.Text("PreparingController");
            }
        }

        private bool IsHandbrake => string.Equals(_deviceKey, "HANDBRAKE", StringComparison.Ordinal);

        private bool IsLocalFirmwareSelected => !string.IsNullOrWhiteSpace(_localFirmwarePath);

        private bool IsOnlineUpdateAvailable => _check != null && _check.Succeeded && _check.UpdateAvailable;

        /// <summary>
        /// Picks one of three headers: check missing or failed, firmware already current, or a new
        /// release with notes.
        /// </summary>
        private void ConfigureContent()
        {
            if (_check == null || !_check.Succeeded)
            {
                // Only recovery keys look for a leftover download, and the && keeps other keys
                // from calling it. A hit sets _localFirmwarePath, so the ApplyReadyState call
                // below offers a local install.
                var interrupted = IsRecovery && TakeInterruptedDownload();
                HeaderText.Text = App.Text(IsRecovery ? (interrupted ? "BootloaderRecoveryHeaderFound" : "BootloaderRecoveryHeader") : "FirmwareUpdateCheckFailed");
                HeaderText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                NotesPanel.Visibility = Visibility.Collapsed;
                ApplyReadyState();
                return;
            }

            if (!_check.UpdateAvailable)
            {
                HeaderText.Text = App.Text("FirmwareIsLatest");
                HeaderText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                NotesPanel.Visibility = Visibility.Collapsed;
                ApplyReadyState();
                return;
            }

            // Manifest version text is preferred; without a manifest LatestVersion is formatted
            // instead.
            var remoteVersion = _check.Manifest == null ? _check.LatestVersion.ToString() : _check.Manifest.VersionText;
            HeaderText.Text = string.Format(App.Text("NewFirmwareAvailable"), remoteVersion);
            NotesText.Text = string.IsNullOrWhiteSpace(_check.Notes) ? App.Text("NoReleaseNotes") : _check.Notes.Trim();
            ApplyReadyState();
        }

        /// <summary>
        /// Runs after every change of selection or check state. A local file takes priority, so
        /// with both a file and an online update available the button installs the file.
        /// </summary>
        private void ApplyReadyState()
        {
            UpdateProgress.Value = 0;
            if (IsLocalFirmwareSelected)
            {
                ApplyVariableLayout(showWarning: true);
                InstallButton.Content = App.Text("UpdateFromLocalFile");
                InstallButton.IsEnabled = true;
                ClearFileButton.IsEnabled = true;
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "PedalGreenBrush");
                StatusText.Text = App.Text("ReadyForLocalFirmwareUpdate");
            }
            else
            {
                InstallButton.Content = App.Text("UpdateOnline");
                InstallButton.IsEnabled = IsOnlineUpdateAvailable;
                ClearFileButton.IsEnabled = false;
                // The disconnect warning is shown only when an install is actually possible.
                ApplyVariableLayout(showWarning: IsOnlineUpdateAvailable);
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, IsOnlineUpdateAvailable ? "PedalGreenBrush" : "UpdateAvailableBrush");
                StatusText.Text = App.Text(IsOnlineUpdateAvailable ? "ReadyForOnlineFirmwareUpdate" : "SelectFirmwareFileToUpdate");
            }
        }

        /// <summary>
        /// With no file selected, the detail rows drop to zero height and the compact button height
        /// applies, so the SizeToContent window shrinks.
        /// </summary>
        private void ApplyVariableLayout(bool showWarning)
        {
            var selectedFile = IsLocalFirmwareSelected;
            SelectedFileRow.Height = selectedFile ? FirmwareUpdateDialogLayout.SelectedFileRowHeight : new GridLength(0);
            ButtonsDetailsRow.Height = selectedFile ? FirmwareUpdateDialogLayout.SelectedFileRowHeight : new GridLength(0);
            ButtonsRow.Height = selectedFile ? FirmwareUpdateDialogLayout.ButtonsRowHeight : FirmwareUpdateDialogLayout.CompactButtonsRowHeight;
            WarningRow.Height = showWarning ? FirmwareUpdateDialogLayout.WarningRowHeight : FirmwareUpdateDialogLayout.HiddenWarningRowHeight;
            WarningText.Visibility = showWarning ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SelectFileClicked(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // The filter follows the same device-family order as the validator picked below.
            var dialog = new OpenFileDialog
            {
                Title = App.Text("SelectFirmwareFile"),
                Filter = App.Text(UsesMsp430Bootloader ? "M2FirmwareFileFilter" : IsAbsLink ? "AbsLinkFirmwareFileFilter" : "ChronoFirmwareFileFilter"),
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = SettingsLocation.ApplicationDirectory
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            string rejection;
            // Picks the validator in order: MSP430 family, then AbsLink, then the default binary
            // check. The rejection text is appended to the error message.
            var valid = UsesMsp430Bootloader ? M2FirmwareUpdater.ValidateTiTxt(dialog.FileName, out rejection)
                : IsAbsLink ? FirmwareUpdater.ValidateAbsLinkBinary(dialog.FileName, out rejection)
                : FirmwareUpdater.ValidateBinary(dialog.FileName, out rejection);
            if (!valid)
            {
                // Message key order: recovery, handbrake, other MSP430 (M2), AbsLink, then
                // default.
                new MessageDialog(
                    App.Text("SelectFirmwareFile"),
                    App.Text(IsRecovery ? "InvalidRecoveryFirmwareFile" : IsHandbrake ? "InvalidHandbrakeFirmwareFile" : UsesMsp430Bootloader ? "InvalidM2FirmwareFile" : IsAbsLink ? "InvalidAbsLinkFirmwareFile" : "InvalidChronoFirmwareFile") + Environment.NewLine + rejection,
                    "Close",
                    false) { Owner = this }.ShowDialog();
                return;
            }

            // The path is kept only after the file validated, so the install path never sees an
            // unchecked file.
            _localFirmwarePath = dialog.FileName;
            SelectFileButton.ToolTip = _localFirmwarePath;
            SelectedFileText.Text = Path.GetFileName(_localFirmwarePath);
            SelectedFileText.ToolTip = _localFirmwarePath;
            SelectedFileText.Visibility = Visibility.Visible;
            ApplyReadyState();
        }

        /// <summary>
        /// Offers a firmware image left over from an interrupted download, if it validates for this device.
        /// Returns whether one was offered.
        /// </summary>
        private bool TakeInterruptedDownload()
        {
            // Looks for ABSLINK_*.bin for AbsLink recovery and *.txt for MSP430 recovery. The
            // caller runs ApplyReadyState afterwards, so this method does not.
            var path = FirmwareUpdateService.FindInterruptedDownload(IsAbsLink ? "ABSLINK_*.bin" : "*.txt");
            if (path == null)
            {
                return false;
            }

            string rejection;
            // A leftover that fails validation is ignored, and the header then shows the plain
            // recovery text.
            if (!(IsAbsLink ? FirmwareUpdater.ValidateAbsLinkBinary(path, out rejection) : M2FirmwareUpdater.ValidateTiTxt(path, out rejection)))
            {
                return false;
            }

            _localFirmwarePath = path;
            SelectFileButton.ToolTip = path;
            SelectedFileText.Text = Path.GetFileName(path);
            SelectedFileText.ToolTip = path;
            SelectedFileText.Visibility = Visibility.Visible;
            return true;
        }

        private void ClearFileClicked(object sender, RoutedEventArgs e)
        {
            if (_busy || !IsLocalFirmwareSelected)
            {
                return;
            }

            _localFirmwarePath = null;
            SelectFileButton.ToolTip = null;
            SelectedFileText.Text = string.Empty;
            SelectedFileText.ToolTip = null;
            SelectedFileText.Visibility = Visibility.Hidden;
            // With the path cleared, ApplyReadyState switches back to the online button and
            // zero-height file rows.
            ApplyReadyState();
        }

        /// <summary>
        /// An async void handler; every exception is caught below so none escapes to the
        /// dispatcher, and _busy is reset on each exit path.
        /// </summary>
        private async void InstallClicked(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // All buttons are locked before the first await so a second click cannot start a
            // parallel flash.
            _busy = true;
            InstallButton.IsEnabled = false;
            SelectFileButton.IsEnabled = false;
            ClearFileButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            UpdateProgress.Value = 0;
            UpdateProgress.Visibility = Visibility.Visible;
            StatusText.Visibility = Visibility.Visible;
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            StatusText.Text = IsLocalFirmwareSelected ? PreparingText : App.Text("DownloadingFirmware");

            try
            {
                // A selected local file is flashed as it is; otherwise the release is downloaded first.
                var binaryPath = _localFirmwarePath;
                if (!IsLocalFirmwareSelected)
                {
                    // Download fills the first tenth of the bar: value / 10.0, so reading value as
                    // 0–100, a value of 50 puts the bar at 5.
                    var downloadProgress = new Progress<int>(value =>
                    {
                        UpdateProgress.Value = value / 10.0;
                        StatusText.Text = string.Format(App.Text("DownloadingFirmwareProgress"), value);
                    });
                    // ConfigureAwait(true) resumes on the UI thread, which the control updates
                    // after it need.
                    binaryPath = await _service.DownloadAsync(_check, downloadProgress, System.Threading.CancellationToken.None).ConfigureAwait(true);
                }

                UpdateProgress.Value = 10;
                StatusText.Text = PreparingText;

                // A device already waiting in boot mode needs no restart into the bootloader.
                var alreadyInBootMode = (UsesMsp430Bootloader && BslUsbConnection.IsPresent())
                    || (IsAbsLink && AbsLinkDevice.IsBootloaderPresent());
                // A null callback or a false return throws; the catch below shows this as a
                // failure with the buttons enabled again.
                if (!alreadyInBootMode && (_enterBootloader == null || !_enterBootloader()))
                {
                    throw new InvalidOperationException(App.Text("ControllerBootloaderFailed"));
                }

                // Progress<int> is created on the UI thread, so reports from the worker thread run
                // there. Online flashes map to 10 + value * 0.9 (value 50 gives 55), while local
                // flashes use the whole bar.
                var firmwareProgress = new Progress<int>(value =>
                {
                    UpdateProgress.Value = IsLocalFirmwareSelected ? value : 10 + value * 0.9;
                    // For MSP430 and AbsLink, reports below 15 show the waiting text and do not
                    // clear the jumper hint.
                    if ((UsesMsp430Bootloader || IsAbsLink) && value < 15)
                    {
                        StatusText.Text = App.Text("WaitingForBootloader");
                        return;
                    }
                    if (_waitingForJumper)
                    {
                        // First byte accepted after the device finally showed up: switch back to progress.
                        _waitingForJumper = false;
                        BootloaderHintPanel.Visibility = Visibility.Collapsed;
                        StatusText.Visibility = Visibility.Visible;
                        CloseButton.IsEnabled = false;
                    }
                    StatusText.Text = string.Format(App.Text("ProgrammingFirmwareProgress"), value);
                });

                FirmwareUpdateResult result;
                if (UsesMsp430Bootloader)
                {
                    // A fresh source for each MSP430 attempt. OnClosing cancels it, and an
                    // OperationCanceledException ending the wait is caught below.
                    _bootloaderWait = new System.Threading.CancellationTokenSource();
                    // The callback comes from the worker thread, so it is posted to the dispatcher
                    // before it touches any control.
                    Action notAppearing = () => Dispatcher.BeginInvoke((Action)ShowBootloaderNotAppearing);
                    result = await System.Threading.Tasks.Task.Run(() => M2FirmwareUpdater.ProgramAsync(
                        binaryPath,
                        firmwareProgress,
                        notAppearing,
                        _bootloaderWait.Token,
                        _sourceUsesModernProtocol)).ConfigureAwait(true);
                }
                else
                {
                    // These paths pass CancellationToken.None, so closing the dialog cannot
                    // interrupt them. Close stays disabled because _busy is set.
                    result = IsAbsLink
                        ? await System.Threading.Tasks.Task.Run(() => FirmwareUpdater.ProgramAbsLinkAsync(binaryPath, firmwareProgress, System.Threading.CancellationToken.None)).ConfigureAwait(true)
                        : await System.Threading.Tasks.Task.Run(() => FirmwareUpdater.ProgramAsync(binaryPath, firmwareProgress, System.Threading.CancellationToken.None)).ConfigureAwait(true);
                }
                if (!result.Succeeded)
                {
                    // The updater log, when present, is added under the message, and both appear
                    // in the status text.
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Log) ? result.Message : result.Message + Environment.NewLine + result.Log);
                }

                UpdateProgress.Value = 100;
                StatusText.Text = App.Text(result.RestartUsb ? "FirmwareUpdateCompletedReconnect" : "FirmwareUpdateCompleted");
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "PedalGreenBrush");
                UpdateSucceeded = true;
                // The flash completed, so the interrupted-download offer no longer applies.
                FirmwareUpdateService.DiscardDownloads();
                // Hides the install controls and zeroes the gap columns so only the Done button
                // remains.
                InstallButton.Visibility = Visibility.Collapsed;
                SelectFileButton.Visibility = Visibility.Collapsed;
                ClearFileButton.Visibility = Visibility.Collapsed;
                LocalFilePanel.Visibility = Visibility.Collapsed;
                FirstButtonsGap.Width = new GridLength(0);
                SecondButtonsGap.Width = new GridLength(0);
                SelectedFileText.Visibility = Visibility.Hidden;
                CloseButton.Content = App.Text("Done");
                CloseButton.IsEnabled = true;
                _busy = false;
            }
            catch (OperationCanceledException) when (_bootloaderWait != null && _bootloaderWait.IsCancellationRequested)
            {
                // Waiting for the bootloader was cancelled because the dialog is closing. Any
                // other cancellation, such as a download timing out, is shown as a failure below.
                _busy = false;
            }
            catch (Exception exception)
            {
                // The local selection is kept and the buttons are enabled again so the user can
                // retry. The jumper hint gives way to the status text, so a retry starts with
                // Close locked. The direct Foreground assignment is replaced by the next
                // SetResourceReference call.
                _waitingForJumper = false;
                BootloaderHintPanel.Visibility = Visibility.Collapsed;
                StatusText.Visibility = Visibility.Visible;
                StatusText.Text = App.Text("FirmwareUpdateFailed") + Environment.NewLine + exception.Message;
                StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                InstallButton.IsEnabled = true;
                SelectFileButton.IsEnabled = true;
                ClearFileButton.IsEnabled = IsLocalFirmwareSelected;
                CloseButton.IsEnabled = true;
                _busy = false;
            }
        }

        /// <summary>Wires the jumper guide link into the hint text (the string localizes as three parts around a {0} placeholder).</summary>
        private void BuildJumperHint()
        {
            // The localized text holds a {0} placeholder where the link goes; without one the text
            // is shown plain.
            var text = App.Text("BootloaderJumperHint");
            var marker = text.IndexOf("{0}", StringComparison.Ordinal);
            if (marker < 0)
            {
                JumperHintText.Text = text;
                return;
            }

            var link = new Hyperlink(new Run(App.Text("BootloaderJumperLink")))
            {
                // The handbrake key gets its own guide image; every other key shares the other
                // one.
                NavigateUri = new Uri(IsHandbrake
                    ? "https://downloads.example/firmware/handbrake/jumper_guide.png"
                    : "https://downloads.example/firmware/m2/jumper_guide.png"),
                TextDecorations = TextDecorations.Underline,
                Cursor = Cursors.Hand
            };
            link.SetResourceReference(TextElement.ForegroundProperty, "UpdateAvailableBrush");
            link.RequestNavigate += OpenJumperGuide;

            JumperHintText.Inlines.Clear();
            JumperHintText.Inlines.Add(new Run(text.Substring(0, marker)));
            JumperHintText.Inlines.Add(link);
            // marker + 3 skips the three characters of "{0}"; for "Fit the jumper ({0}) and
            // replug" the runs are "Fit the jumper (", the link and ") and replug".
            JumperHintText.Inlines.Add(new Run(text.Substring(marker + 3)));
        }

        private static void OpenJumperGuide(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Opens the link with the shell's default handler for the URI.
                Process.Start(e.Uri.AbsoluteUri);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No default browser available; the guide simply cannot open.
            }
            catch (FileNotFoundException)
            {
            }
            // Marked handled whether or not the launch worked, so the event is not passed on.
            e.Handled = true;
        }

        /// <summary>
        /// Arrives through BeginInvoke, so the flash may already have ended; then nothing changes.
        /// </summary>
        private void ShowBootloaderNotAppearing()
        {
            if (!_busy)
            {
                return;
            }
            // Swaps the status text for the jumper hint and enables Close, the one case where
            // Close works while busy.
            _waitingForJumper = true;
            StatusText.Visibility = Visibility.Collapsed;
            BootloaderHintPanel.Visibility = Visibility.Visible;
            CloseButton.IsEnabled = true;
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            if (_busy && !_waitingForJumper)
            {
                return;
            }
            // Setting DialogResult closes a dialog shown with ShowDialog and passes
            // UpdateSucceeded to the caller, which reconnects on true.
            DialogResult = UpdateSucceeded;
        }

        /// <summary>
        /// Runs on every close path, including the title bar. Like Close, it is refused while a
        /// flash runs unless the jumper hint is shown; otherwise a pending bootloader wait ends.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_busy && !_waitingForJumper)
            {
                e.Cancel = true;
                return;
            }
            if (_bootloaderWait != null)
            {
                _bootloaderWait.Cancel();
            }
            base.OnClosing(e);
        }
    }
}
