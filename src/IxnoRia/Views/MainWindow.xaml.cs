/*
 * Runs the main window: a 750 ms background timer polls for bootloaders, drops boards that left
 * the bus, and opens each of the four device slots on a thread-pool worker under a 3 s watchdog,
 * then decides which open board the cards show. A 200 ms service timer re-reads the shown board's
 * settings, firmware version and ABS hardware state, and also applies telemetry samples that the
 * render hook left waiting. Samples arrive on device threads; they are passed straight to tray
 * listeners and merged into one pending flag that a short-lived CompositionTarget.Rendering hook
 * paints onto the cards. ABS commands from the simulator telemetry controller go to an output
 * board: ABSLink first, otherwise the shown board if it supports ABS. Firmware and app update
 * results are cached per device key, version and language, and both timers are paused while an
 * update or recovery dialog is open.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxnoRia.Controls;
using IxnoRia.Device;
using System.Windows.Threading;
using IxnoRia.Infrastructure;
using IxnoRia.Models;

namespace IxnoRia.Views
{
    internal partial class MainWindow : ThemedWindow
    {
        // Pedal slots: chrono, M2, handbrake, ABSLink.
        private enum DeviceSlot { Chrono = 0, M2 = 1, Handbrake = 2, AbsLink = 3 }

        /// <summary>
        /// Throttle, brake and clutch cards in axis order 0, 1, 2; visibility, telemetry and
        /// settings loops all walk this array.
        /// </summary>
        private readonly PedalCard[] _pedals;
        /// <summary>
        /// Drives ConnectIfNeeded every 750 ms; stopped while a firmware or recovery dialog is
        /// modal and restarted afterwards only if it had been running.
        /// </summary>
        private readonly DispatcherTimer _connectionTimer;
        /// <summary>
        /// Drives RefreshServiceState every 200 ms, which also acts as the watchdog for samples the
        /// render hook did not apply.
        /// </summary>
        private readonly DispatcherTimer _serviceTimer;
        /// <summary>
        /// One settings object shared by AbsCard and the telemetry controller; it is persisted only
        /// after a Chrono or ABSLink board has opened.
        /// </summary>
        private readonly AbsSettings _absSettings;
        /// <summary>
        /// Polls the listed simulators and sends ABS commands through SendAbsCommand, which
        /// resolves the target board at send time.
        /// </summary>
        private readonly WpfSimulatorTelemetryController _telemetry;
        // Open slots for the pedal devices; at most one device owns a slot.
        private IJalvotorPedalsDevice _chronoDevice;
        private IJalvotorPedalsDevice _m2Device;
        private IJalvotorPedalsDevice _handbrakeDevice;
        private IJalvotorPedalsDevice _absLinkDevice;
        /// <summary>
        /// Board that currently receives ABS commands; it is always one of the slot devices or
        /// null. It is only reassigned, never disposed through this field, because disposal goes
        /// through the slot fields.
        /// </summary>
        private IJalvotorPedalsDevice _absOutputDevice;
        // Pedal device shown in the main window.
        private IJalvotorPedalsDevice _device;
        /// <summary>
        /// Copied from the shown device by SelectDevice; null after DisconnectAll; fixed to the
        /// Chrono set in preview.
        /// </summary>
        private DeviceCapabilities _capabilities;
        private readonly AppUpdateService _appUpdateService;
        private readonly FirmwareUpdateService _firmwareUpdateService;
        // An open is in flight per slot. Guarded on the UI dispatcher.
        private readonly bool[] _openInProgress = new bool[4];
        // Cleared when the window closes.
        private bool _uiAcceptsScanResults = true;
        /// <summary>
        /// True while the connected layout is shown; written only by SetConnectedState.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Card key of the single expanded card, empty when none; the constructor's
        /// RestoreExpandedCard call ensures it is never null afterwards.
        /// </summary>
        private string _expandedCard;
        /// <summary>
        /// Set by an exact, case-insensitive "--ui-preview" argument; in this mode no timers run
        /// and no board is opened.
        /// </summary>
        private readonly bool _previewMode;
        private AppUpdateCheckResult _appUpdateCheck;
        /// <summary>
        /// Guards CheckForAppUpdateAsync so a click during the startup check is ignored instead of
        /// starting a second check.
        /// </summary>
        private bool _appUpdateCheckRunning;
        private FirmwareUpdateCheckResult _firmwareUpdateCheck;
        /// <summary>
        /// Read in a 50 ms polling loop by EnsureFirmwareUpdateCheckAsync, so only one firmware
        /// check talks to the service at a time.
        /// </summary>
        private bool _firmwareUpdateCheckRunning;
        /// <summary>
        /// The three "checked" fields form the key under which _firmwareUpdateCheck stays valid:
        /// the same device key, firmware version and UI language.
        /// </summary>
        private string _firmwareUpdateCheckedDeviceKey;
        private string _firmwareUpdateCheckedVersion;
        private string _firmwareUpdateCheckedLanguage;
        /// <summary>
        /// Version last read from the shown board; cleared on device switch and disconnect so that
        /// an earlier check cannot colour the label for a different version.
        /// </summary>
        private string _currentFirmwareVersion;
        // Render frames without a new sample before the render hook is removed.
        private const int IdleFramesBeforeUnhook = 8;
        /// <summary>
        /// A pending sample is applied by the service timer once 100 ms have passed since the last
        /// apply.
        /// </summary>
        private const int WatchdogIdleMilliseconds = 100;
        /// <summary>
        /// Both delegates are created once so each BeginInvoke reuses them instead of allocating a
        /// delegate per sample.
        /// </summary>
        private readonly Action _ensureRenderHook;
        private readonly Action _refreshSimulatorState;
        /// <summary>
        /// 0 or 1; set by device threads and consumed atomically by RenderTick or the watchdog, so
        /// several samples between frames are painted once.
        /// </summary>
        private int _pendingSample;
        /// <summary>
        /// 0 or 1; ensures at most one EnsureRenderHook is waiting in the dispatcher queue at any
        /// time.
        /// </summary>
        private int _hookQueued;
        /// <summary>
        /// Consecutive frames without a sample; touched only on the UI thread.
        /// </summary>
        private int _idleFrames;
        /// <summary>
        /// Stopwatch timestamp of the last ApplyTelemetry call, including calls that returned early
        /// because the window was hidden or no board was shown.
        /// </summary>
        private long _lastApplyTicks;
        // Device re-selected when it reappears after a firmware update. Main thread.
        private string _returnToDeviceKey;
        // Set when a bootloader recovery succeeded; the next opened board is selected.
        private bool _returnToRecoveredDevice;
        // Selection the startup auto-pick should honour over the raw connection order.
        private string _preferredDeviceKey;
        // Tray close (close-to-tray). Distinguishes a real exit from minimizing.
        internal bool AllowRealClose { get; set; }

        // Tray telemetry fan-out.
        internal event Action<long, ushort, ushort, ushort, ushort> LiveTelemetrySampleReceived;
        /// <summary>
        /// Raised on whatever thread the telemetry controller raises AbsStateChanged; it is
        /// forwarded without marshalling.
        /// </summary>
        internal event Action<long, bool> LiveAbsStateChanged;
        /// <summary>
        /// Volatile because device threads read it in RequestTelemetryRefresh while only the UI
        /// thread writes it.
        /// </summary>
        private volatile bool _renderHooked;
        /// <summary>
        /// Upper bound OpenDeviceAsync waits for one open before giving up until the next scan.
        /// </summary>
        private const int DeviceOpenTimeoutMilliseconds = 3000;
        /// <summary>
        /// Always the OR of the two flags below, refreshed on every scan by
        /// RefreshBootloaderPresence.
        /// </summary>
        private bool _bootloaderWaiting;
        private bool _mspBootloaderWaiting;
        private bool _absLinkBootloaderWaiting;
        /// <summary>
        /// "ABSLINK_RECOVERY", "RECOVERY" or null; passed to FirmwareUpdateDialog as the device key
        /// of the recovery run.
        /// </summary>
        private string _selectedBootloaderRecoveryKey;
        /// <summary>
        /// True while the recovery panel replaces the device view.
        /// </summary>
        private bool _bootloaderSelected;
        /// <summary>
        /// False while the window is hidden or minimized and after Cleanup; device threads read it
        /// before touching the dispatcher.
        /// </summary>
        private volatile bool _uiAcceptsFrames = true;

        /// <summary>
        /// Wires the cards to the command senders, loads ABS settings, builds the telemetry
        /// controller and timers, then lays out the preview, the disconnected view or the
        /// bootloader panel before the first scan.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _ensureRenderHook = EnsureRenderHook;
            _refreshSimulatorState = RefreshSimulatorState;
            _appUpdateService = new AppUpdateService();
            _firmwareUpdateService = new FirmwareUpdateService();
            _previewMode = Environment.GetCommandLineArgs().Any(argument =>
                string.Equals(argument, "--ui-preview", StringComparison.OrdinalIgnoreCase));
            _pedals = new[] { ThrottleCard, BrakeCard, ClutchCard };
            // The axis indices 0, 1 and 2 given here are the same indices later passed to
            // GetAxisValue, GetCurveInput and TryGetSettings; only the brake receives true for the
            // last flag.
            ThrottleCard.Configure("Throttle", "Throttle", 0, false);
            BrakeCard.Configure("Brake", "Brake", 1, true);
            ClutchCard.Configure("Clutch", "Clutch", 2, false);
            foreach (PedalCard card in _pedals)
            {
                // SendAxisCommand targets whichever board is shown when the command is sent, not
                // the board that was shown when the card was wired.
                card.CommandSender = SendAxisCommand;
                card.ToggleRequested += TogglePedal;
                card.SetConnected(false);
            }
            BrakeCard.ForceCalibrationRequested += BrakeForceCalibrationRequested;
            HandbrakeCard.CommandSender = SendAxisCommand;
            HandbrakeCard.ToggleRequested += ToggleHandbrake;
            HandbrakeCard.SetConnected(false);
            BacklightCard.CommandSender = SendAxisCommand;
            BacklightCard.SetConnected(false);
            AbsCard.ToggleRequested += ToggleAbs;
            AbsCard.CommandSender = SendAbsCommand;
            // This handler is attached before the telemetry controller exists, so it tolerates a
            // null controller; once the controller is built, its OutputEnabled is seeded from
            // CanOutput.
            AbsCard.OutputAvailabilityChanged += canOutput =>
            {
                if (_telemetry != null)
                {
                    _telemetry.OutputEnabled = canOutput;
                }
            };
            _absSettings = AbsSettings.Load();
            if (_previewMode)
            {
                // Fixed ABS values for the preview; kept in memory only.
                _absSettings.IntensityPercent = 50;
                _absSettings.FrequencyHz = 35;
                _absSettings.FrequencyVarianceHz = 15;
                _absSettings.MinimumBrakePercent = 15;
                _absSettings.MinimumSpeedKmh = 10;
            }
            // The enabled flag comes from saved preferences, while intensity, frequency and
            // thresholds come from the loaded ABS settings.
            AbsCard.Configure(_absSettings, App.Preferences.AbsEnabled);
            // The controller receives the dispatcher, the ABS sender and the shared settings, and
            // reads the five simulators in the listed order.
            _telemetry = new WpfSimulatorTelemetryController(Dispatcher, SendAbsCommand, _absSettings,
                new ISimTelemetryReader[]
                {
                    new IRacingReader(), new AssettoCorsaReader(), new AssettoCorsaEvoReader(), new AssettoCorsaCompetizioneReader(), new Automobilista2Reader()
                });
            _telemetry.AbsStateChanged += TelemetryAbsStateChanged;
            _telemetry.OutputStateChanged += TelemetryOutputStateChanged;
            _telemetry.OutputEnabled = AbsCard.CanOutput;
            // Background priority lets scans yield to input and rendering; 750 ms is the spacing
            // between device scans.
            _connectionTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(750) };
            _connectionTimer.Tick += (_, __) => ConnectIfNeeded();
            _serviceTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
            _serviceTimer.Tick += (_, __) => RefreshServiceState();
            // In preview the timers never start, so no scan, settings poll or stalled-sample
            // watchdog ever runs.
            if (!_previewMode)
            {
                // Captured once at startup; EnsureDeviceOpen selects this board when it opens, and
                // a user click or that match clears it.
                _preferredDeviceKey = App.Preferences.SelectedDevice;
                _connectionTimer.Start();
                _serviceTimer.Start();
            }
            // The hint wraps, so its height changes with width and language, and the recovery
            // button is moved each time.
            DisconnectedHint.SizeChanged += (_, __) => PlaceBootloaderRecoveryButton();
            // Showing, hiding, minimizing or restoring the window switches frame acceptance on or
            // off.
            IsVisibleChanged += (_, __) => UpdateFrameAcceptance();
            StateChanged += (_, __) => UpdateFrameAcceptance();
            UpdateVersionLabels();
            // A preview card overrides the saved expanded card; false applies the state without
            // animation.
            RestoreExpandedCard(_previewMode && !string.IsNullOrEmpty(App.PreviewCard)
                ? App.PreviewCard : App.Preferences.ExpandedCard, false);
            if (_previewMode && App.PreviewNoDevice)
            {
                // Screenshot-only: exercise the disconnected layout and its translated hint text.
                SetConnectedState(false);
            }
            else if (_previewMode)
            {
                SetPreviewState();
            }
            else
            {
                // Initial state before the timer's first scan.
                _mspBootloaderWaiting = BslUsbConnection.IsPresent();
                // Both probes are read here as well, so a bootloader already present at launch
                // appears on the first paint.
                _absLinkBootloaderWaiting = AbsLinkDevice.IsBootloaderPresent();
                _bootloaderWaiting = _mspBootloaderWaiting || _absLinkBootloaderWaiting;
                // Picks the recovery wording ahead of time; with a bootloader waiting,
                // SetConnectedState(false) opens the recovery panel immediately.
                _selectedBootloaderRecoveryKey = AvailableBootloaderRecoveryKey();
                SetConnectedState(false);
            }

            // Seeds the ABS card's simulator line before the first service tick.
            RefreshSimulatorState();
            // After the first frame has been presented, instead of filling the startup path.
            Dispatcher.BeginInvoke(new Action(_telemetry.Start), DispatcherPriority.Background);
            Loaded += MainWindowLoaded;
        }

        /// <summary>
        /// Detaches itself so it runs once, then checks for an app update without a dialog; the
        /// result only recolours the version label.
        /// </summary>
        private async void MainWindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= MainWindowLoaded;
            if (_previewMode)
            {
                return;
            }

            await CheckForAppUpdateAsync(false);
        }

        /// <summary>
        /// Runs every 750 ms in this fixed order: probe bootloaders, take dead boards out of their
        /// slots, recompute ABS output, dispose the dead boards in the background, fix the
        /// selection, then start opens for empty slots.
        /// </summary>
        private void ConnectIfNeeded()
        {
            RefreshBootloaderPresence();
            // A pedal board rebooted into its bootloader vanishes from the scan; drop the now-dead
            // device so its slot clears and the board's normal startup is picked up later.
            IJalvotorPedalsDevice deadChrono = TakeIfDisconnected(ref _chronoDevice);
            IJalvotorPedalsDevice deadM2 = TakeIfDisconnected(ref _m2Device);
            IJalvotorPedalsDevice deadHandbrake = TakeIfDisconnected(ref _handbrakeDevice);
            IJalvotorPedalsDevice deadAbsLink = TakeIfDisconnected(ref _absLinkDevice);
            // Recomputed right after the drops so ABS commands stop targeting a board that has
            // just been taken out of its slot.
            UpdateAbsOutputDevice();
            if (deadChrono != null || deadM2 != null || deadHandbrake != null || deadAbsLink != null)
            {
                // Dispose may block on the driver; run it off the UI thread so a
                // stuck driver cannot freeze the window during chattering disconnects.
                _ = Task.Run(() =>
                {
                    DisposeDevice(deadChrono);
                    DisposeDevice(deadM2);
                    DisposeDevice(deadHandbrake);
                    DisposeDevice(deadAbsLink);
                });
                // The rail is redrawn at once; it does not wait for the background disposal to
                // finish.
                UpdateDeviceButtons();
            }

            // Selection runs before the opens, because the opens finish asynchronously and
            // EnsureDeviceOpen selects a newly opened board itself.
            SelectAnyAvailableDevice();

            // Each slot opens from its own worker the first time its device is present.
            EnsureDeviceOpen(DeviceSlot.Chrono);
            EnsureDeviceOpen(DeviceSlot.M2);
            EnsureDeviceOpen(DeviceSlot.Handbrake);
            EnsureDeviceOpen(DeviceSlot.AbsLink);
        }

        // Shows some open device when the selected one is absent. Only dead devices were
        // dropped above, so a connected device here means the user's explicit selection
        // won and must not be overwritten.
        private void SelectAnyAvailableDevice()
        {
            // A parked bootloader selection wins while a bootloader is present; only a live
            // device may displace the recovery panel.
            if (_bootloaderSelected && _bootloaderWaiting && _connected)
            {
                return;
            }

            // A live selection is kept as it is; this method only fills an empty or dead
            // selection.
            if (_device != null && _device.IsConnected)
            {
                return;
            }

            // Tries the saved preference first, then the fixed order Chrono, M2, Handbrake,
            // ABSLink. For example, with the preference "M2" and only Chrono connected, Chrono is
            // shown.
            IJalvotorPedalsDevice device = SelectedDeviceSlot();
            if (device == null || !device.IsConnected)
            {
                device = FirstConnectedDevice();
            }

            // Nothing connected: SetConnectedState shows the recovery panel if a bootloader waits,
            // otherwise the "not connected" view.
            if (device == null)
            {
                SetConnectedState(false);
                return;
            }

            SelectDevice(device);
        }

        /// <summary>
        /// The fixed fallback order for auto-selection; the rail order in UpdateDeviceButtons puts
        /// M2 before Chrono instead.
        /// </summary>
        private IJalvotorPedalsDevice FirstConnectedDevice()
        {
            if (_chronoDevice != null && _chronoDevice.IsConnected)
            {
                return _chronoDevice;
            }
            if (_m2Device != null && _m2Device.IsConnected)
            {
                return _m2Device;
            }
            if (_handbrakeDevice != null && _handbrakeDevice.IsConnected)
            {
                return _handbrakeDevice;
            }
            if (_absLinkDevice != null && _absLinkDevice.IsConnected)
            {
                return _absLinkDevice;
            }
            return null;
        }

        /// <summary>
        /// Handbrake is the default branch, so any slot value not listed maps to the handbrake
        /// field; SetSlot and OpenerFor use the same mapping.
        /// </summary>
        private IJalvotorPedalsDevice GetSlot(DeviceSlot slot)
        {
            switch (slot)
            {
                case DeviceSlot.Chrono: return _chronoDevice;
                case DeviceSlot.M2: return _m2Device;
                case DeviceSlot.AbsLink: return _absLinkDevice;
                default: return _handbrakeDevice;
            }
        }

        private void SetSlot(DeviceSlot slot, IJalvotorPedalsDevice device)
        {
            switch (slot)
            {
                case DeviceSlot.Chrono: _chronoDevice = device; break;
                case DeviceSlot.M2: _m2Device = device; break;
                case DeviceSlot.AbsLink: _absLinkDevice = device; break;
                default: _handbrakeDevice = device; break;
            }
        }

        /// <summary>
        /// Each opener discards the TryOpen error text; a failed open simply yields null and is
        /// retried on the next scan.
        /// </summary>
        private static Func<IJalvotorPedalsDevice> OpenerFor(DeviceSlot slot)
        {
            switch (slot)
            {
                case DeviceSlot.Chrono: return OpenChronoDevice;
                case DeviceSlot.M2: return OpenM2Device;
                case DeviceSlot.AbsLink: return OpenAbsLinkDevice;
                default: return OpenHandbrakeDevice;
            }
        }

        /// <summary>
        /// Runs on the UI thread. Because scans come every 750 ms and an open may take up to 3000
        /// ms, up to four ticks can arrive during one open; the per-slot flag makes those ticks
        /// return.
        /// </summary>
        private async void EnsureDeviceOpen(DeviceSlot slot)
        {
            int slotIndex = (int)slot;
            if (_openInProgress[slotIndex] || GetSlot(slot) != null)
            {
                return;
            }

            _openInProgress[slotIndex] = true;
            try
            {
                // The outer await has no ConfigureAwait(false), so execution resumes on the
                // dispatcher and every slot write below happens on the UI thread.
                IJalvotorPedalsDevice opened = await OpenDeviceAsync(OpenerFor(slot));
                // A failed TryOpen also returns null; in both cases the slot stays empty and the
                // next scan tries again.
                if (opened == null)
                {
                    // Timed out. A worker that finishes later disposes its own handles.
                    return;
                }

                // The window closed during the open, or another scan filled the slot.
                if (!_uiAcceptsScanResults || GetSlot(slot) != null)
                {
                    DisposeDevice(opened);
                    return;
                }

                // Subscribed before the slot is filled, so samples from the new board start
                // reaching DeviceTelemetrySampleReceived right away.
                SetSlot(slot, Subscribe(opened));
                // Only these two board types switch ABS settings persistence on; in preview no
                // board opens, so the in-memory preview values are never saved by this path.
                if (slot == DeviceSlot.Chrono || slot == DeviceSlot.AbsLink)
                {
                    _absSettings.EnablePersistence();
                }
                // A newly opened ABSLink takes over ABS output even while another board stays
                // shown.
                UpdateAbsOutputDevice();
                UpdateDeviceButtons();

                // A board brought back by bootloader recovery is selected once it is open.
                if (_returnToRecoveredDevice)
                {
                    _returnToRecoveredDevice = false;
                    SelectDevice(opened);
                    return;
                }

                if (_returnToDeviceKey != null && string.Equals(opened.DeviceKey, _returnToDeviceKey, StringComparison.Ordinal))
                {
                    _returnToDeviceKey = null;
                    SelectDevice(opened);
                    return;
                }

                // The startup preference selects its board once it opens.
                if (_preferredDeviceKey != null && string.Equals(opened.DeviceKey, _preferredDeviceKey, StringComparison.Ordinal))
                {
                    // Cleared before SelectDevice, so SelectDevice sees no pending preference and
                    // saves this board as the selected device.
                    _preferredDeviceKey = null;
                    SelectDevice(opened);
                    // If SelectDevice did not take the board, for example because it disconnected
                    // in the meantime, control falls through to the general pick.
                    if (ReferenceEquals(_device, opened))
                    {
                        return;
                    }
                }

                // The general pick fills only an empty or dead selection; it never replaces a live
                // one.
                SelectAnyAvailableDevice();
            }
            finally
            {
                _openInProgress[slotIndex] = false;
            }
        }

        private static IJalvotorPedalsDevice OpenChronoDevice()
        {
            string error;
            return ChronoPedalsDevice.TryOpen(out error);
        }

        private static IJalvotorPedalsDevice OpenM2Device()
        {
            string error;
            return M2PedalsDevice.TryOpen(out error);
        }

        private static IJalvotorPedalsDevice OpenHandbrakeDevice()
        {
            string error;
            return HandbrakeDevice.TryOpen(out error);
        }

        private static IJalvotorPedalsDevice OpenAbsLinkDevice()
        {
            string error;
            return AbsLinkDevice.TryOpen(out error);
        }

        // --- Device open with a watchdog -----------------------------------------------
        //
        // If the open does not finish in time the window stays responsive and the open is
        // retried on the next scan; a worker that finishes later disposes its handles.

        // Runs `open` on a thread-pool timer callback, outside the dispatcher queue.
        private static Task<IJalvotorPedalsDevice> StartDeviceOpenOffDispatcher(Func<IJalvotorPedalsDevice> open)
        {
            if (open == null)
            {
                throw new ArgumentNullException(nameof(open));
            }

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // timer thread when the result is set.
            TaskCompletionSource<IJalvotorPedalsDevice> completion =
                new TaskCompletionSource<IJalvotorPedalsDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
            Timer starter = null;
            // The timer is created disabled, so the callback cannot fire before the starter
            // variable it captures has been assigned.
            starter = new Timer(_ =>
            {
                // Either the callback or the failure path takes the timer through
                // Interlocked.Exchange, so it is disposed exactly once.
                Timer pending = Interlocked.Exchange(ref starter, null);
                if (pending != null)
                {
                    pending.Dispose();
                }

                try
                {
                    // An exception from open is stored in the task instead of escaping on the
                    // timer thread.
                    completion.TrySetResult(open());
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
            try
            {
                // Due time 0 with no period fires the callback once on a thread-pool thread.
                starter.Change(0, Timeout.Infinite);
            }
            catch
            {
                Timer failed = Interlocked.Exchange(ref starter, null);
                if (failed != null)
                {
                    failed.Dispose();
                }
                throw;
            }

            return completion.Task;
        }

        /// <summary>
        /// Races the open against a 3000 ms delay; ConfigureAwait(false) keeps this method off the
        /// dispatcher, and the caller's own await brings it back.
        /// </summary>
        private static async Task<IJalvotorPedalsDevice> OpenDeviceAsync(Func<IJalvotorPedalsDevice> open)
        {
            Task<IJalvotorPedalsDevice> attempt = StartDeviceOpenOffDispatcher(open);
            Task finished = await Task.WhenAny(attempt, Task.Delay(DeviceOpenTimeoutMilliseconds)).ConfigureAwait(false);
            if (finished == attempt)
            {
                // The attempt has already finished, so Result does not block; a faulted attempt
                // rethrows from here as AggregateException.
                return attempt.Result;
            }

            // A late success belongs to no slot: dispose it instead of leaking the handles.
            _ = attempt.ContinueWith(completed =>
            {
                // Faulted or cancelled late attempts hold no device, so only a completed one is
                // disposed.
                if (completed.Status == TaskStatus.RanToCompletion)
                {
                    DisposeDevice(completed.Result);
                }
            }, TaskScheduler.Default);
            return null;
        }

        // Returns the slot's device when it has dropped off the bus, clearing the slot.
        // A device that is still connected is never taken from the slot.
        private IJalvotorPedalsDevice TakeIfDisconnected(ref IJalvotorPedalsDevice slot)
        {
            IJalvotorPedalsDevice device = slot;
            if (device == null || device.IsConnected)
            {
                return null;
            }

            slot = null;
            // Unsubscribed on the UI thread before the device is handed to the background
            // disposal, so it no longer reaches DeviceTelemetrySampleReceived.
            device.TelemetrySampleReceived -= DeviceTelemetrySampleReceived;
            if (ReferenceEquals(_device, device))
            {
                // Clearing the shown device lets SelectAnyAvailableDevice pick another board on
                // this same scan.
                _device = null;
            }
            return device;
        }

        // A device that vanished between the presence check and Dispose is not an error.
        private static void DisposeDevice(IJalvotorPedalsDevice device)
        {
            if (device == null)
            {
                return;
            }

            try
            {
                // Only IOException and ObjectDisposedException are swallowed; any other exception
                // propagates to the caller.
                device.Dispose();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Returns its argument so an opened device can be subscribed and stored in one expression.
        /// </summary>
        private T Subscribe<T>(T device) where T : class, IJalvotorPedalsDevice
        {
            if (device != null)
            {
                device.TelemetrySampleReceived += DeviceTelemetrySampleReceived;
            }
            return device;
        }

        /// <summary>
        /// Maps the saved key to a slot; null or any unknown key falls back to the Chrono slot, so
        /// for example "ABSLINK" returns the ABSLink slot and "" returns Chrono.
        /// </summary>
        private IJalvotorPedalsDevice SelectedDeviceSlot()
        {
            switch (App.Preferences.SelectedDevice)
            {
                case "M2":
                    return _m2Device;
                case "HANDBRAKE":
                    return _handbrakeDevice;
                case "ABSLINK":
                    return _absLinkDevice;
                default:
                    return _chronoDevice;
            }
        }

        /// <summary>
        /// Re-selecting the shown board only refreshes the rail, or the layout when leaving the
        /// recovery panel. A new board resets the firmware cache, chooses which cards are shown,
        /// adjusts the expanded card, shows the connected layout, saves the choice and polls at
        /// once.
        /// </summary>
        private void SelectDevice(IJalvotorPedalsDevice device)
        {
            if (device == null || !device.IsConnected)
            {
                return;
            }

            // Captured before clearing, so clicking the already shown board while the recovery
            // panel is up brings the connected layout back.
            bool wasRecovery = _bootloaderSelected;
            _bootloaderSelected = false;

            if (ReferenceEquals(_device, device))
            {
                if (wasRecovery)
                {
                    SetConnectedState(true);
                }
                else
                {
                    UpdateDeviceButtons();
                }
                return;
            }

            _device = device;
            _capabilities = device.Capabilities;
            UpdateAbsOutputDevice();
            // Version belongs to the device, not to the last one plugged in.
            _firmwareUpdateCheck = null;
            _firmwareUpdateCheckedDeviceKey = null;
            _firmwareUpdateCheckedVersion = null;
            _firmwareUpdateCheckedLanguage = null;
            _currentFirmwareVersion = null;
            ApplyFirmwareUpdateIndicator();
            // A resource reference keeps the device name in step with a later language switch.
            DeviceNameText.SetResourceReference(TextBlock.TextProperty, DeviceNameResourceKey(device.DeviceKey));
            // A dash placeholder until LoadFirmwareVersion, reached through RefreshServiceState at
            // the end of this method, reads the real version.
            FirmwareVersionText.Text = App.Text("FirmwareVersion") + " —";
            bool isHandbrake = device.DeviceKey == "HANDBRAKE";
            // IsModernHandbrake reads _device, so _device must already hold the new board at this
            // point.
            bool modernHandbrake = isHandbrake && IsModernHandbrake;
            bool legacyHandbrake = isHandbrake && !modernHandbrake;
            bool isAbsLink = device.DeviceKey == "ABSLINK";
            foreach (PedalCard card in _pedals)
            {
                // ABSLink shows no pedal cards, a legacy handbrake shows none because
                // HandbrakeCard takes over, a modern handbrake shows only axis 1, and every other
                // board shows all three.
                bool pedalVisible = !isAbsLink && (!isHandbrake || (modernHandbrake && card.AxisIndex == 1));
                card.Visibility = pedalVisible ? Visibility.Visible : Visibility.Collapsed;
                if (pedalVisible)
                {
                    if (card.AxisIndex == 1)
                    {
                        // The card objects are reused across boards, so the axis-1 title is set
                        // back to "Brake" whenever a non-handbrake board is shown.
                        card.SetDisplayName(modernHandbrake ? "Handbrake" : "Brake");
                    }
                    card.ApplyDeviceCapabilities(_capabilities);
                    // Cached card state is reset for each newly shown board, because the same
                    // cards served the previous one.
                    card.ResetCachedState();
                    card.SetConnected(true);
                }
            }
            HandbrakeCard.Visibility = legacyHandbrake ? Visibility.Visible : Visibility.Collapsed;
            BacklightCard.Visibility = modernHandbrake ? Visibility.Visible : Visibility.Collapsed;
            // A legacy handbrake hides the pedal cards, so any other expanded card collapses; for
            // example an expanded "Throttle" becomes none.
            if (legacyHandbrake)
            {
                HandbrakeCard.ResetCachedState();
                HandbrakeCard.SetConnected(true);
                if (_expandedCard != null && _expandedCard != "HANDBRAKE")
                {
                    RestoreExpandedCard(string.Empty, false);
                }
            }
            else
            {
                if (modernHandbrake)
                {
                    BacklightCard.ResetCachedState();
                    BacklightCard.SetConnected(true);
                }
                // HandbrakeCard is hidden for every other board, so its expansion is cleared.
                if (_expandedCard == "HANDBRAKE")
                {
                    RestoreExpandedCard(string.Empty, false);
                }
            }
            // On ABSLink the ABS card is the only content: it cannot be collapsed and is forced
            // open without being saved.
            AbsCard.SetCollapsible(!isAbsLink);
            AbsCard.Visibility = _capabilities.SupportsAbs ? Visibility.Visible : Visibility.Collapsed;
            if (isAbsLink)
            {
                // A fixed tab must not persist as its next collapsed startup state.
                RestoreExpandedCard("ABS", false);
            }
            else if (!_capabilities.SupportsAbs && _expandedCard == "ABS")
            {
                RestoreExpandedCard(string.Empty, false);
            }
            SetConnectedState(true);
            // A pending startup preference is not overwritten by an auto-pick. For example, with
            // "M2" saved and Chrono opening first, Chrono is shown but "M2" stays saved until M2
            // opens.
            if (_preferredDeviceKey == null)
            {
                App.Preferences.SelectedDevice = device.DeviceKey;
                App.Preferences.Save();
            }
            UpdateDeviceButtons();
            // Polls at once so settings and the version appear without waiting up to 200 ms for
            // the service timer.
            RefreshServiceState();
        }

        /// <summary>
        /// Empties the slot first, unsubscribes, clears the selection if it pointed here, and then
        /// disposes synchronously on the calling thread.
        /// </summary>
        private void ReleaseDevice(ref IJalvotorPedalsDevice slot)
        {
            IJalvotorPedalsDevice device = slot;
            slot = null;
            if (device != null)
            {
                device.TelemetrySampleReceived -= DeviceTelemetrySampleReceived;
                if (ReferenceEquals(_device, device))
                {
                    _device = null;
                }

                try
                {
                    // A concurrent device close is not an error.
                    device.Dispose();
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// True only when the shown board is a HandbrakeDevice that reports the modern protocol;
        /// false for every other board type and when nothing is shown.
        /// </summary>
        private bool IsModernHandbrake
        {
            get { return _device is HandbrakeDevice hb && hb.UsesModernProtocol; }
        }

        /// <summary>
        /// Releases all four slots and greys the cards, but leaves the layout state to
        /// SetConnectedState.
        /// </summary>
        private void DisconnectAll()
        {
            ReleaseDevice(ref _chronoDevice);
            ReleaseDevice(ref _m2Device);
            ReleaseDevice(ref _handbrakeDevice);
            ReleaseDevice(ref _absLinkDevice);
            // With every slot empty the ABS output becomes null, which also resets the telemetry
            // output.
            UpdateAbsOutputDevice();
            _device = null;
            foreach (PedalCard card in _pedals)
            {
                card.SetConnected(false);
            }
            HandbrakeCard.SetConnected(false);
            BacklightCard.SetConnected(false);
            _capabilities = null;
            UpdateDeviceButtons();
        }

        /// <summary>
        /// Shows a rail button only for connected boards (Chrono always in preview) and for a
        /// waiting bootloader, stacks them, and highlights the current choice.
        /// </summary>
        private void UpdateDeviceButtons()
        {
            // Preview intentionally has no HID handle.
            bool showChrono = _previewMode || (_chronoDevice != null && _chronoDevice.IsConnected);
            bool showM2 = _m2Device != null && _m2Device.IsConnected;
            bool showHandbrake = _handbrakeDevice != null && _handbrakeDevice.IsConnected;
            bool showAbsLink = _absLinkDevice != null && _absLinkDevice.IsConnected;
            M2DeviceButton.Visibility = showM2 ? Visibility.Visible : Visibility.Collapsed;
            ChronoDeviceButton.Visibility = showChrono ? Visibility.Visible : Visibility.Collapsed;
            HandbrakeDeviceButton.Visibility = showHandbrake ? Visibility.Visible : Visibility.Collapsed;
            AbsLinkDeviceButton.Visibility = showAbsLink ? Visibility.Visible : Visibility.Collapsed;
            // The waiting bootloader is one switchable rail item, not a card in the grid.
            BootloaderDeviceButton.Visibility = _bootloaderWaiting ? Visibility.Visible : Visibility.Collapsed;

            // Rows are 62 px apart and are filled top-down in the order M2, Chrono, Handbrake,
            // ABSLink, bootloader; with only Chrono and a bootloader present, Chrono sits at 50
            // and the bootloader at 112.
            double[] rowTops = { 50d, 112d, 174d, 236d, 298d };
            int nextRow = 0;
            if (showM2) Canvas.SetTop(M2DeviceButton, rowTops[nextRow++]);
            if (showChrono) Canvas.SetTop(ChronoDeviceButton, rowTops[nextRow++]);
            if (showHandbrake) Canvas.SetTop(HandbrakeDeviceButton, rowTops[nextRow++]);
            if (showAbsLink) Canvas.SetTop(AbsLinkDeviceButton, rowTops[nextRow++]);
            // The bootloader is always last, so it never advances the counter; five rows are
            // enough for five buttons.
            if (_bootloaderWaiting) Canvas.SetTop(BootloaderDeviceButton, rowTops[nextRow]);
            DeviceButtons.Visibility = (showChrono || showM2 || showHandbrake || showAbsLink || _bootloaderWaiting)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // While the recovery panel is shown, no device button is highlighted, even though
            // _device may still be set.
            ApplyDeviceButtonState(ChronoDeviceButton,
                !_bootloaderSelected && _device != null && _device.DeviceKey == "CHRONO");
            ApplyDeviceButtonState(M2DeviceButton,
                !_bootloaderSelected && _device != null && _device.DeviceKey == "M2");
            ApplyDeviceButtonState(HandbrakeDeviceButton,
                !_bootloaderSelected && _device != null && _device.DeviceKey == "HANDBRAKE");
            ApplyDeviceButtonState(AbsLinkDeviceButton,
                !_bootloaderSelected && _device != null && _device.DeviceKey == "ABSLINK");
            ApplyDeviceButtonState(BootloaderDeviceButton, _bootloaderSelected);
        }

        /// <summary>
        /// Any unlisted key, including "CHRONO", maps to the Chrono name resource.
        /// </summary>
        private static string DeviceNameResourceKey(string deviceKey)
        {
            switch (deviceKey)
            {
                case "M2":
                    return "M2Pedals";
                case "HANDBRAKE":
                    return "HandbrakeDevice";
                case "ABSLINK":
                    return "AbsLinkDevice";
                default:
                    return "ChronoPedals";
            }
        }

        /// <summary>
        /// A resource reference lets a theme change restyle the button without this method running
        /// again.
        /// </summary>
        private static void ApplyDeviceButtonState(Button button, bool selected)
        {
            button.SetResourceReference(FrameworkElement.StyleProperty,
                selected ? "DeviceButtonSelectedStyle" : "DeviceButtonStyle");
        }

        /// <summary>
        /// Probes both bootloaders on every scan and rebuilds the rail only when a flag changed. If
        /// the bootloader behind the shown recovery panel has left, the panel is dropped in favour
        /// of a live board or the remaining bootloader.
        /// </summary>
        private void RefreshBootloaderPresence()
        {
            bool mspBootloaderPresent = BslUsbConnection.IsPresent();
            bool absLinkBootloaderPresent = AbsLinkDevice.IsBootloaderPresent();
            bool bootloaderPresent = mspBootloaderPresent || absLinkBootloaderPresent;
            bool changed = bootloaderPresent != _bootloaderWaiting ||
                           mspBootloaderPresent != _mspBootloaderWaiting ||
                           absLinkBootloaderPresent != _absLinkBootloaderWaiting;
            _mspBootloaderWaiting = mspBootloaderPresent;
            _absLinkBootloaderWaiting = absLinkBootloaderPresent;
            _bootloaderWaiting = bootloaderPresent;
            // Any key other than "ABSLINK_RECOVERY", including null, is checked against the MSP
            // probe.
            bool selectedBootloaderPresent = string.Equals(_selectedBootloaderRecoveryKey, "ABSLINK_RECOVERY",
                StringComparison.Ordinal)
                ? absLinkBootloaderPresent
                : mspBootloaderPresent;
            // Example: the panel shows "ABSLINK_RECOVERY", that bootloader leaves and the MSP one
            // remains; the key becomes "RECOVERY", and with no live board SetConnectedState
            // reopens the panel with the MSP wording.
            if (_bootloaderSelected && !selectedBootloaderPresent)
            {
                _bootloaderSelected = false;
                _selectedBootloaderRecoveryKey = AvailableBootloaderRecoveryKey();
                SetConnectedState(_connected && _device != null && _device.IsConnected);
                return;
            }
            // While no recovery panel is shown, the key follows whichever bootloader is present.
            if (!_bootloaderSelected)
            {
                _selectedBootloaderRecoveryKey = AvailableBootloaderRecoveryKey();
            }
            if (changed)
            {
                UpdateDeviceButtons();
            }
        }

        /// <summary>
        /// When both bootloaders are present, ABSLink recovery takes precedence over the MSP one.
        /// </summary>
        private string AvailableBootloaderRecoveryKey()
        {
            if (_absLinkBootloaderWaiting)
            {
                return "ABSLINK_RECOVERY";
            }
            if (_mspBootloaderWaiting)
            {
                return "RECOVERY";
            }
            return null;
        }

        /// <summary>
        /// Chooses between three texts: "not connected", the ABSLink recovery hint and the MSP
        /// recovery hint; the recovery button is shown only with the two recovery texts.
        /// </summary>
        private void ApplyDisconnectedWording()
        {
            DisconnectedTitle.SetResourceReference(TextBlock.TextProperty,
                _bootloaderSelected ? "BootloaderRecoveryTitle" : "NotConnected");
            DisconnectedHint.SetResourceReference(TextBlock.TextProperty,
                _bootloaderSelected
                    ? (string.Equals(_selectedBootloaderRecoveryKey, "ABSLINK_RECOVERY", StringComparison.Ordinal)
                        ? "AbsLinkBootloaderRecoveryHint"
                        : "BootloaderRecoveryHint")
                    : "NoDeviceHint");
            BootloaderRecoveryButton.Visibility =
                _bootloaderSelected ? Visibility.Visible : Visibility.Collapsed;
            PlaceBootloaderRecoveryButton();
        }

        // The hint text wraps, so the button goes 14 px below its real height.
        private void PlaceBootloaderRecoveryButton()
        {
            // 58 is the hint's Canvas.Top from the layout, so the button sits 14 px below the
            // hint's bottom edge.
            Canvas.SetTop(BootloaderRecoveryButton, 58d + DisconnectedHint.ActualHeight + 14d);
        }

        /// <summary>
        /// Leaves _device and _connected untouched, so clicking a board's button later returns
        /// straight to it, and SelectAnyAvailableDevice does not replace the panel during scans.
        /// </summary>
        private void BootloaderDeviceClicked(object sender, RoutedEventArgs e)
        {
            if (!_bootloaderWaiting)
            {
                return;
            }

            _selectedBootloaderRecoveryKey = AvailableBootloaderRecoveryKey();
            if (_selectedBootloaderRecoveryKey == null)
            {
                return;
            }

            _bootloaderSelected = true;
            ConnectedContent.Visibility = Visibility.Collapsed;
            DisconnectedTitle.Visibility = Visibility.Visible;
            DisconnectedHint.Visibility = Visibility.Visible;
            ApplyDisconnectedWording();
            UpdateDeviceButtons();
        }

        /// <summary>
        /// Being disconnected while a bootloader waits always opens the recovery panel; being
        /// connected always closes it.
        /// </summary>
        private void SetConnectedState(bool connected)
        {
            _connected = connected;
            _bootloaderSelected = !connected && _bootloaderWaiting;
            if (_bootloaderSelected && _selectedBootloaderRecoveryKey == null)
            {
                _selectedBootloaderRecoveryKey = AvailableBootloaderRecoveryKey();
            }
            ConnectedContent.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            DisconnectedTitle.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            DisconnectedHint.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            ApplyDisconnectedWording();
            UpdateDeviceButtons();
            if (!connected)
            {
                FirmwareVersionText.Text = string.Empty;
                _currentFirmwareVersion = null;
                ApplyFirmwareUpdateIndicator();
                // RefreshServiceState stops updating the ABS card once disconnected, so the card
                // is refreshed here one last time.
                AbsCard.UpdateHardware(ReadAbsHardwareState());
            }
        }

        /// <summary>
        /// Opens the recovery dialog with no device and a bootloader callback that always reports
        /// success, pauses both timers while it is modal, and records whether the flash succeeded.
        /// </summary>
        private void BootloaderRecoveryClicked(object sender, RoutedEventArgs e)
        {
            if (!_bootloaderWaiting || !_bootloaderSelected)
            {
                return;
            }

            string recoveryKey = _selectedBootloaderRecoveryKey ?? AvailableBootloaderRecoveryKey();
            if (recoveryKey == null)
            {
                return;
            }

            // Recovery needs no device.
            FirmwareUpdateDialog dialog = new FirmwareUpdateDialog(_firmwareUpdateService,
                null, () => true, recoveryKey, true)
            {
                Owner = this
            };
            bool connectionWasRunning = _connectionTimer.IsEnabled;
            bool serviceWasRunning = _serviceTimer.IsEnabled;
            _connectionTimer.Stop();
            _serviceTimer.Stop();
            try
            {
                dialog.ShowDialog();
                // Set only when the dialog returns; the next board that opens is then selected
                // even over a live selection.
                _returnToRecoveredDevice = dialog.UpdateSucceeded;
            }
            finally
            {
                if (connectionWasRunning)
                {
                    _connectionTimer.Start();
                }
                if (serviceWasRunning)
                {
                    _serviceTimer.Start();
                }
            }
        }

        /// <summary>
        /// Fills the cards with fixed sample values for screenshots; no board is read and nothing
        /// is sent.
        /// </summary>
        private void SetPreviewState()
        {
            _capabilities = DeviceCapabilities.Chrono;
            // A preview is a complete device: every pedal including the brake's hydraulic probe.
            foreach (PedalCard card in _pedals)
            {
                card.ApplyDeviceCapabilities(_capabilities);
                card.SetConnected(true);
            }
            SetConnectedState(true);
            ApplyDeviceButtonState(ChronoDeviceButton, true);
            ThrottleCard.UpdateTelemetry(32768, 32768);
            BrakeCard.UpdateTelemetry(32768, 46699);
            BrakeCard.UpdateBrakeForce(500, 700, true);
            ClutchCard.UpdateTelemetry(32768, 32768);
            ThrottleCard.ApplySettings(2, 3, 20, 40, 60, 80, 3);
            BrakeCard.ApplySettings(3, 30, 20, 40, 60, 80, 0);
            ClutchCard.ApplySettings(10, 20, 20, 40, 60, 80, 0);
            FirmwareVersionText.Text = App.Text("FirmwareVersion") + " 0.7.1.10";
            AbsCard.UpdateHardware(new AbsHardwareState
            {
                ControllerConnected = true,
                PowerConnected = true,
                ShakerConnected = true
            });
        }

        private void UpdateFrameAcceptance()
        {
            // The frame gate requires the window to be visible and not minimized.
            bool accepts = IsVisible && WindowState != WindowState.Minimized;
            _uiAcceptsFrames = accepts;
            if (!accepts)
            {
                // Drop the hook instead of burning a frame while invisible;
                // a device raising samples cannot keep the hook alive.
                UnhookRenderTick();
            }
            else
            {
                // Repaints from the current board at once on becoming visible, without waiting for
                // the next sample.
                ApplyTelemetry();
            }
        }

        /// <summary>
        /// Runs on the device thread for every sample. The flag is set first; while the hook is
        /// live the next frame consumes it, otherwise one EnsureRenderHook is queued. At 1000
        /// samples per second with the hook attached, no dispatcher work is posted at all.
        /// </summary>
        private void RequestTelemetryRefresh()
        {
            if (!_uiAcceptsFrames)
            {
                return;
            }

            // The pending flag is enough to survive a lost hook tick: the watchdog and any
            // service-side UI update consume it. No redispatch may run while a hook is
            // live, because each one would wait a full frame behind the pending Render work.
            Interlocked.Exchange(ref _pendingSample, 1);
            if (_renderHooked)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _hookQueued, 1, 0) != 0)
            {
                return;
            }

            Dispatcher.BeginInvoke(_ensureRenderHook, DispatcherPriority.Render);
        }

        private void EnsureRenderHook()
        {
            // Cleared first, so a sample arriving after this point can queue another hook if this
            // call ends up not attaching one.
            Interlocked.Exchange(ref _hookQueued, 0);
            // The window may have been hidden between queueing and running, so acceptance is
            // checked again here.
            if (_renderHooked || !_uiAcceptsFrames)
            {
                return;
            }

            _idleFrames = 0;
            _renderHooked = true;
            CompositionTarget.Rendering += RenderTick;
        }

        /// <summary>
        /// UI thread only; it also resets the idle count so a later hook starts from zero.
        /// </summary>
        private void UnhookRenderTick()
        {
            if (!_renderHooked)
            {
                return;
            }

            CompositionTarget.Rendering -= RenderTick;
            _renderHooked = false;
            _idleFrames = 0;
        }

        /// <summary>
        /// Consumes the pending flag once per frame; after 8 frames without a sample (about 133 ms
        /// at 60 Hz) the hook detaches until the next sample re-queues it.
        /// </summary>
        private void RenderTick(object sender, EventArgs e)
        {
            if (Interlocked.Exchange(ref _pendingSample, 0) == 1)
            {
                _idleFrames = 0;
                ApplyTelemetry();
                return;
            }

            if (++_idleFrames >= IdleFramesBeforeUnhook)
            {
                UnhookRenderTick();
            }
        }

        private void ApplyTelemetry()
        {
            // Stamped before the early returns, so the watchdog measures from the last attempt
            // even when nothing was painted.
            _lastApplyTicks = Stopwatch.GetTimestamp();
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                return;
            }

            // Reads the current axis values from the board rather than the values in the sample,
            // so only the latest state is painted.
            IJalvotorPedalsDevice device = _device;
            if (!_connected || device == null || !device.IsConnected)
            {
                return;
            }

            ushort brakePressure, estimatedBrakeForce;
            bool hasBrakeForce = device.TryGetBrakeForce(out brakePressure, out estimatedBrakeForce);
            // A legacy handbrake paints axis 1 and brake force on HandbrakeCard, because its pedal
            // cards are hidden.
            if (device.DeviceKey == "HANDBRAKE" && !IsModernHandbrake)
            {
                HandbrakeCard.UpdateTelemetry(device.GetAxisValue(1));
                HandbrakeCard.UpdateBrakeForce(brakePressure, estimatedBrakeForce, hasBrakeForce);
                return;
            }

            foreach (PedalCard card in _pedals)
            {
                if (card.Visibility == Visibility.Visible)
                {
                    int axisIndex = card.AxisIndex;
                    card.UpdateTelemetry(device.GetAxisValue(axisIndex), device.GetCurveInput(axisIndex));
                }
            }

            // hasBrakeForce is false when the board reports no brake force reading.
            BrakeCard.UpdateBrakeForce(brakePressure, estimatedBrakeForce, hasBrakeForce);
        }

        private void RefreshSimulatorState()
        {
            AbsCard.SetSimulatorState(_telemetry.SimulatorName, _telemetry.IsOutputActive);
        }

        /// <summary>
        /// Example: a sample is pending and the last apply was 150 ms ago, so it is applied here;
        /// at 60 ms it is left for the render hook.
        /// </summary>
        private void ApplyPendingSampleIfStalled()
        {
            // Applies a pending sample the render hook has not picked up in time.
            if (!_uiAcceptsFrames || Volatile.Read(ref _pendingSample) == 0)
            {
                return;
            }

            // Converts the Stopwatch tick delta to milliseconds; with a frequency of 10,000,000
            // and a delta of 1,500,000 this gives 150.
            if ((Stopwatch.GetTimestamp() - _lastApplyTicks) * 1000d / Stopwatch.Frequency < WatchdogIdleMilliseconds)
            {
                return;
            }

            Interlocked.Exchange(ref _pendingSample, 0);
            ApplyTelemetry();
        }

        /// <summary>
        /// Polls every 200 ms and after every selection; card values are re-read from the board on
        /// each poll, so changes made elsewhere show up within one tick.
        /// </summary>
        private void RefreshServiceState()
        {
            RefreshSimulatorState();
            ApplyPendingSampleIfStalled();
            if (!_connected || _device == null || !_device.IsConnected)
            {
                return;
            }

            if (_device.DeviceKey == "HANDBRAKE" && !IsModernHandbrake)
            {
                LoadHandbrakeSettings();
            }
            else
            {
                foreach (PedalCard card in _pedals)
                {
                    if (card.Visibility == Visibility.Visible)
                    {
                        LoadSettings(card);
                    }
                }
                if (IsModernHandbrake)
                {
                    LoadBacklightSettings();
                }
            }
            // The version is read on every poll, but an update check is queued only when the
            // device, version or language differs from the cached check.
            LoadFirmwareVersion();
            // ABS hardware comes from the ABS output board, which may differ from the shown board,
            // for example an ABSLink plugged in while Chrono is shown.
            AbsCard.UpdateHardware(ReadAbsHardwareState());
        }

        /// <summary>
        /// A legacy handbrake keeps its settings on axis 1, and only dead zone and travel reach its
        /// card.
        /// </summary>
        private void LoadHandbrakeSettings()
        {
            byte deadZone, travel, precision, sensitivity, ledMin, ledMax, responseCurve;
            if (_device.TryGetSettings(1, out deadZone, out travel, out precision, out sensitivity, out ledMin, out ledMax, out responseCurve))
            {
                HandbrakeCard.ApplySettings(deadZone, travel);
            }
            // LED settings exist only on HandbrakeDevice, so other board types skip them.
            HandbrakeDevice hb = _device as HandbrakeDevice;
            if (hb == null)
            {
                return;
            }
            bool enabled;
            byte mode, red, green, blue;
            if (hb.TryGetLedSettings(out enabled, out mode, out red, out green, out blue))
            {
                HandbrakeCard.ApplyLedSettings(enabled, mode, red, green, blue);
            }
        }

        private void LoadBacklightSettings()
        {
            HandbrakeDevice hb = _device as HandbrakeDevice;
            if (hb == null)
            {
                return;
            }
            bool enabled;
            byte mode, red, green, blue;
            if (hb.TryGetLedSettings(out enabled, out mode, out red, out green, out blue))
            {
                BacklightCard.ApplyLedSettings(enabled, mode, red, green, blue);
            }
        }

        /// <summary>
        /// When the read fails, the card keeps the values from the last successful poll.
        /// </summary>
        private void LoadSettings(PedalCard pedal)
        {
            byte deadZone, travel, precision, sensitivity, ledMin, ledMax, responseCurve;
            if (_device.TryGetSettings(pedal.AxisIndex, out deadZone, out travel, out precision, out sensitivity, out ledMin, out ledMax, out responseCurve))
            {
                pedal.ApplySettings(deadZone, travel, precision, sensitivity, ledMin, ledMax, responseCurve);
            }
        }

        private void LoadFirmwareVersion()
        {
            string version;
            if (_device != null && _device.TryGetFirmwareVersion(out version))
            {
                _currentFirmwareVersion = version;
                FirmwareVersionText.Text = App.Text("FirmwareVersion") + " " + version;
                ApplyFirmwareUpdateIndicator();
                // Example: same board and version but the language changed, so the check is queued
                // again; the running flag stops a second check from stacking up.
                if (_capabilities != null && _capabilities.SupportsFirmwareUpdate && !_firmwareUpdateCheckRunning &&
                    (!string.Equals(_firmwareUpdateCheckedDeviceKey, _device.DeviceKey, StringComparison.Ordinal) ||
                        !string.Equals(_firmwareUpdateCheckedVersion, version, StringComparison.Ordinal) ||
                        !string.Equals(_firmwareUpdateCheckedLanguage, App.Preferences.Language, StringComparison.Ordinal)))
                {
                    QueueFirmwareUpdateCheck(version);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper so synchronous polling code can start the async check.
        /// </summary>
        private async void QueueFirmwareUpdateCheck(string version)
        {
            await EnsureFirmwareUpdateCheckAsync(version);
        }

        /// <summary>
        /// Power and shaker stay false unless an output board is connected and its status read
        /// succeeds.
        /// </summary>
        private AbsHardwareState ReadAbsHardwareState()
        {
            IJalvotorPedalsDevice absDevice = _absOutputDevice;
            AbsHardwareState state = new AbsHardwareState
            {
                ControllerConnected = absDevice != null && absDevice.IsConnected
            };
            bool powerConnected;
            bool shakerConnected;
            if (state.ControllerConnected && absDevice.TryGetAbsStatus(out powerConnected, out shakerConnected))
            {
                state.PowerConnected = powerConnected;
                state.ShakerConnected = shakerConnected;
            }
            return state;
        }

        /// <summary>
        /// ABSLink always takes ABS output when connected; otherwise the shown board does if it
        /// supports ABS. Every change of target, including to null, resets the telemetry output.
        /// </summary>
        private void UpdateAbsOutputDevice()
        {
            IJalvotorPedalsDevice selectedDevice = null;
            if (_absLinkDevice != null && _absLinkDevice.IsConnected)
            {
                selectedDevice = _absLinkDevice;
            }
            else if (_device != null && _device.IsConnected && _device.Capabilities != null && _device.Capabilities.SupportsAbs)
            {
                selectedDevice = _device;
            }
            if (ReferenceEquals(_absOutputDevice, selectedDevice))
            {
                return;
            }
            if (_telemetry != null)
            {
                _telemetry.ResetOutput();
            }
            _absOutputDevice = selectedDevice;
            AbsCard.UpdateHardware(ReadAbsHardwareState());
        }

        /// <summary>
        /// Missing sources read as zero, and the method returns true when either pedals or a
        /// handbrake are connected.
        /// </summary>
        internal bool TryGetLiveTelemetry(out ushort throttle, out ushort brake, out ushort clutch, out ushort handbrake, out bool absActive)
        {
            // Selected pedals first, then M2 > Chrono, valid even while handbrake is selected.
            IJalvotorPedalsDevice pedals = ConnectedPedalsDevice();
            bool hasPedals = pedals != null;
            // Pedal axes 0, 1 and 2 come from one pedal board; the handbrake value below is axis 1
            // of the handbrake board.
            throttle = hasPedals ? pedals.GetAxisValue(0) : (ushort)0;
            brake = hasPedals ? pedals.GetAxisValue(1) : (ushort)0;
            clutch = hasPedals ? pedals.GetAxisValue(2) : (ushort)0;

            IJalvotorPedalsDevice hb = _handbrakeDevice;
            bool hasHandbrake = hb != null && hb.IsConnected;
            handbrake = hasHandbrake ? hb.GetAxisValue(1) : (ushort)0;
            // ABS counts as active only while a simulator is named.
            absActive = !string.IsNullOrEmpty(_telemetry.SimulatorName) && _telemetry.RawAbsActive;
            return hasPedals || hasHandbrake;
        }

        internal bool HasHandbrake { get { return _handbrakeDevice != null && _handbrakeDevice.IsConnected; } }

        /// <summary>
        /// Handbrake and ABSLink boards are never a pedal source. Example: the handbrake is shown
        /// while M2 and Chrono are both open, so M2 is returned.
        /// </summary>
        private IJalvotorPedalsDevice ConnectedPedalsDevice()
        {
            IJalvotorPedalsDevice selected = _device;
            if (selected != null && selected.IsConnected &&
                selected.DeviceKey != "HANDBRAKE" &&
                selected.DeviceKey != "ABSLINK")
            {
                return selected;
            }
            if (_m2Device != null && _m2Device.IsConnected)
            {
                return _m2Device;
            }
            if (_chronoDevice != null && _chronoDevice.IsConnected)
            {
                return _chronoDevice;
            }
            return null;
        }

        /// <summary>
        /// Runs on a device thread. The sample's own values are not forwarded: the tray receives
        /// the combined state from TryGetLiveTelemetry, so a sample from any subscribed board
        /// publishes pedals plus handbrake. The UI side is only flagged and painted later.
        /// </summary>
        private void DeviceTelemetrySampleReceived(long ticks, ushort throttle, ushort brake, ushort clutch)
        {
            Action<long, ushort, ushort, ushort, ushort> fanout = LiveTelemetrySampleReceived;
            if (fanout != null)
            {
                ushort liveThrottle, liveBrake, liveClutch, liveHandbrake;
                bool liveAbsActive;
                TryGetLiveTelemetry(out liveThrottle, out liveBrake, out liveClutch, out liveHandbrake, out liveAbsActive);
                fanout(ticks, liveThrottle, liveBrake, liveClutch, liveHandbrake);
            }
            RequestTelemetryRefresh();
        }

        /// <summary>
        /// Forwarded on the calling thread; listeners must marshal if they touch UI.
        /// </summary>
        private void TelemetryAbsStateChanged(long ticks, bool active)
        {
            Action<long, bool> fanout = LiveAbsStateChanged;
            if (fanout != null)
            {
                fanout(ticks, active);
            }
        }

        private void TelemetryOutputStateChanged(bool active)
        {
            // On the UI thread the new state is painted directly; otherwise RefreshSimulatorState
            // is posted and re-reads IsOutputActive instead of using this argument.
            if (Dispatcher.CheckAccess())
            {
                AbsCard.SetSimulatorState(_telemetry.SimulatorName, active);
                return;
            }
            Dispatcher.BeginInvoke(_refreshSimulatorState, DispatcherPriority.Render);
        }

        // Always called from the UI thread (card callbacks and service ticks).
        private bool SendAxisCommand(int axis, byte command, byte value)
        {
            try
            {
                // Returns false without sending when nothing is shown; any exception from the send
                // is treated as a failure of the shown board.
                return _device != null && _device.IsConnected && _device.SendAxisCommand(axis, command, value);
            }
            catch (Exception)
            {
                HandleSelectedDeviceFailure();
                return false;
            }
        }

        private bool SendAbsCommand(byte command, byte value)
        {
            try
            {
                // Read once into a local, so the connection check and the send use the same board
                // even if the field changes in between.
                IJalvotorPedalsDevice absDevice = _absOutputDevice;
                if (absDevice == null || !absDevice.IsConnected)
                {
                    return false;
                }
                return absDevice.SendAbsCommand(command, value);
            }
            catch (Exception)
            {
                // Exceptions only turn into false here; the ABS output board is not released.
                return false;
            }
        }

        // Tears the broken device out of its slot, whichever one the command targeted.
        private void HandleSelectedDeviceFailure()
        {
            if (ReferenceEquals(_device, _chronoDevice))
            {
                ReleaseDevice(ref _chronoDevice);
            }
            else if (ReferenceEquals(_device, _m2Device))
            {
                ReleaseDevice(ref _m2Device);
            }
            else if (ReferenceEquals(_device, _handbrakeDevice))
            {
                ReleaseDevice(ref _handbrakeDevice);
            }
            else if (ReferenceEquals(_device, _absLinkDevice))
            {
                ReleaseDevice(ref _absLinkDevice);
            }
            // _device is cleared even if it matched no slot, and the emptied slot is reopened on a
            // later scan.
            _device = null;
            UpdateAbsOutputDevice();
            foreach (PedalCard card in _pedals)
            {
                card.SetConnected(false);
            }
            SetConnectedState(false);
        }

        /// <summary>
        /// Works as an accordion: clicking the expanded card collapses everything, clicking another
        /// expands only that one. Example: "Brake" open and Throttle clicked gives "Throttle".
        /// </summary>
        private void TogglePedal(PedalCard selected)
        {
            bool expand = _expandedCard != selected.CardKey;
            foreach (PedalCard card in _pedals)
            {
                card.SetExpanded(expand && ReferenceEquals(card, selected));
            }
            AbsCard.SetExpanded(false);
            HandbrakeCard.SetExpanded(false);
            _expandedCard = expand ? selected.CardKey : string.Empty;
            SaveExpandedCard();
        }

        /// <summary>
        /// Same accordion rule with the handbrake card; all pedal cards and the ABS card collapse.
        /// </summary>
        private void ToggleHandbrake(HandbrakeCard selected)
        {
            bool expand = _expandedCard != selected.CardKey;
            foreach (PedalCard card in _pedals)
            {
                card.SetExpanded(false);
            }
            AbsCard.SetExpanded(false);
            HandbrakeCard.SetExpanded(expand);
            _expandedCard = expand ? selected.CardKey : string.Empty;
            SaveExpandedCard();
        }

        /// <summary>
        /// Same accordion rule keyed by the fixed "ABS" key.
        /// </summary>
        private void ToggleAbs(AbsCard selected)
        {
            bool expand = _expandedCard != "ABS";
            foreach (PedalCard card in _pedals)
            {
                card.SetExpanded(false);
            }
            HandbrakeCard.SetExpanded(false);
            AbsCard.SetExpanded(expand);
            _expandedCard = expand ? "ABS" : string.Empty;
            SaveExpandedCard();
        }

        // Applies the expanded card without saving it.
        private void RestoreExpandedCard(string card, bool animate)
        {
            // Null is stored as empty, meaning no card is expanded.
            _expandedCard = card ?? string.Empty;
            foreach (PedalCard pedal in _pedals)
            {
                pedal.SetExpanded(pedal.CardKey == _expandedCard, animate);
            }
            HandbrakeCard.SetExpanded(_expandedCard == "HANDBRAKE", animate);
            AbsCard.SetExpanded(_expandedCard == "ABS", animate);
        }

        private void SaveExpandedCard()
        {
            App.Preferences.ExpandedCard = _expandedCard;
            App.Preferences.Save();
        }

        /// <summary>
        /// When ABSLink is shown, the reset restores the ABS settings to defaults; for every other
        /// board it asks the device to reset all pedals.
        /// </summary>
        private void ResetCalibrationClicked(object sender, RoutedEventArgs e)
        {
            bool absMode = _device != null && _device.IsConnected &&
                string.Equals(_device.DeviceKey, "ABSLINK", StringComparison.Ordinal);
            IJalvotorPedalsDevice shownDevice = _device;
            MessageDialog dialog = new MessageDialog(
                App.Text(absMode ? "ResetAbsSettings" : "ResetCalibration"),
                App.Text(absMode ? "ResetAbsQuestion" : "ResetQuestion"),
                "ConfirmReset",
                true)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Timers keep running during the modal question, so the shown board is checked again
            // after it closes.
            if (absMode)
            {
                if (_device == null || !_device.IsConnected ||
                    !string.Equals(_device.DeviceKey, "ABSLINK", StringComparison.Ordinal))
                {
                    return;
                }
                _telemetry.ResetOutput();
                _absSettings.ResetToDefaults();
                // The enabled flag is kept as it is; only intensity, frequency and thresholds
                // return to their defaults.
                AbsCard.Configure(_absSettings, AbsCard.AbsEnabled);
                return;
            }
            try
            {
                if (_device == null || !ReferenceEquals(_device, shownDevice) || !_device.IsConnected || !_device.ResetAllPedals())
                {
                    return;
                }
            }
            catch (Exception)
            {
                HandleSelectedDeviceFailure();
                return;
            }

            // Cached card state is cleared so the next service poll repaints the values the board
            // reports after the reset.
            foreach (PedalCard card in _pedals)
            {
                card.ResetCachedState();
            }
        }

        /// <summary>
        /// Each rail click drops any planned selection first, so it cannot take the view back to
        /// another board later.
        /// </summary>
        private void ChronoDeviceClicked(object sender, RoutedEventArgs e)
        {
            ForgetPlannedSelection();
            SelectDevice(_chronoDevice);
        }

        private void M2DeviceClicked(object sender, RoutedEventArgs e)
        {
            ForgetPlannedSelection();
            SelectDevice(_m2Device);
        }

        private void HandbrakeDeviceClicked(object sender, RoutedEventArgs e)
        {
            ForgetPlannedSelection();
            SelectDevice(_handbrakeDevice);
        }

        private void AbsLinkDeviceClicked(object sender, RoutedEventArgs e)
        {
            ForgetPlannedSelection();
            SelectDevice(_absLinkDevice);
        }

        // An explicit user click supersedes the planned restore and startup preference.
        private void ForgetPlannedSelection()
        {
            _returnToDeviceKey = null;
            _preferredDeviceKey = null;
        }

        private void LiveTelemetryClicked(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).OpenLiveTelemetry();
        }

        /// <summary>
        /// Runs only when the dialog returns true; labels, the firmware check, card themes and the
        /// icons are refreshed.
        /// </summary>
        private void SettingsClicked(object sender, RoutedEventArgs e)
        {
            if (new SettingsDialog { Owner = this }.ShowDialog() == true)
            {
                UpdateVersionLabels();
                LoadFirmwareVersion();
                // Cards bind once; refresh their colours and language.
                foreach (PedalCard card in _pedals)
                {
                    card.RefreshTheme();
                }
                HandbrakeCard.RefreshTheme();
                AbsCard.RefreshTheme();
                // The icons read IconBrush only when they render, so each is redrawn.
                ChronoIcon.InvalidateVisual();
                M2Icon.InvalidateVisual();
                HandbrakeIcon.InvalidateVisual();
                AbsLinkIcon.InvalidateVisual();
                BootloaderIcon.InvalidateVisual();
                TelemetryIcon.InvalidateVisual();
                SettingsIcon.InvalidateVisual();
            }
        }

        /// <summary>
        /// Opens only when the shown board supports brake force diagnostics; the dialog reads
        /// values through ReadBrakeRawValue.
        /// </summary>
        private void BrakeForceCalibrationRequested(PedalCard pedal)
        {
            if (_device == null || !_device.IsConnected || _capabilities == null || !_capabilities.SupportsBrakeForceDiagnostics)
            {
                return;
            }
            BrakeForceCalibrationDialog dialog = new BrakeForceCalibrationDialog(ReadBrakeRawValue);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private ushort? ReadBrakeRawValue()
        {
            ushort raw;
            // Raw axis 1 value, or null when nothing is shown or the read fails.
            return _device != null && _device.IsConnected && _device.TryGetRawAxisValue(1, out raw) ? (ushort?)raw : null;
        }

        private void UpdateVersionLabels()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            AppVersionText.Text = App.Text("AppVersion") + " " + version.Major + "." + version.Minor + "." + version.Build;
            // The dash placeholder is set only when the label is empty, so an already read
            // firmware version stays.
            if (string.IsNullOrEmpty(FirmwareVersionText.Text))
            {
                FirmwareVersionText.Text = App.Text("FirmwareVersion") + " —";
            }
            ApplyAppUpdateIndicator();
            ApplyFirmwareUpdateIndicator();
        }

        private async void AppVersionClicked(object sender, MouseButtonEventArgs e)
        {
            await CheckForAppUpdateAsync(true);
        }

        /// <summary>
        /// A call made while a check is running returns at once with no dialog; the running flag is
        /// cleared in finally.
        /// </summary>
        private async Task CheckForAppUpdateAsync(bool showDialog)
        {
            if (_appUpdateCheckRunning)
            {
                return;
            }

            _appUpdateCheckRunning = true;
            try
            {
                _appUpdateCheck = await _appUpdateService.CheckAsync(App.Preferences.Language, CancellationToken.None);
                ApplyAppUpdateIndicator();
                if (!showDialog)
                {
                    return;
                }

                AppUpdateDialog dialog = new AppUpdateDialog(_appUpdateService, _appUpdateCheck)
                {
                    Owner = this
                };
                dialog.ShowDialog();
                // Once the installer has started, the app exits through App rather than closing
                // only this window.
                if (dialog.InstallStarted)
                {
                    ((App)Application.Current).ExitApplication();
                }
            }
            finally
            {
                _appUpdateCheckRunning = false;
            }
        }

        private void ApplyAppUpdateIndicator()
        {
            // Highlighted only for a successful check that reports an update; failures and no
            // result both use the muted brush.
            AppVersionText.SetResourceReference(TextBlock.ForegroundProperty,
                _appUpdateCheck != null && _appUpdateCheck.Succeeded && _appUpdateCheck.UpdateAvailable
                    ? "UpdateAvailableBrush"
                    : "TextMutedBrush");
        }

        /// <summary>
        /// Without update support or a readable version, the click shows only the version text;
        /// otherwise it checks for an update and opens the update dialog with the timers paused.
        /// </summary>
        private async void FirmwareVersionClicked(object sender, MouseButtonEventArgs e)
        {
            string currentVersion;
            if (_device == null || !_device.IsConnected || _capabilities == null || !_capabilities.SupportsFirmwareUpdate ||
                !_device.TryGetFirmwareVersion(out currentVersion))
            {
                MessageDialog versionOnly = new MessageDialog(
                    App.Text("FirmwareVersion"),
                    FirmwareVersionText.Text,
                    "Close",
                    false)
                {
                    Owner = this
                };
                versionOnly.ShowDialog();
                return;
            }

            IJalvotorPedalsDevice checkedDevice = _device;
            FirmwareUpdateCheckResult check = await EnsureFirmwareUpdateCheckAsync(currentVersion);
            // Null means the board type has no firmware check. A board switch or disconnect while
            // the check ran drops its result, so it is never paired with another board.
            if (check == null || !ReferenceEquals(checkedDevice, _device) || !_device.IsConnected)
            {
                return;
            }

            // M2 and handbrake boards on the modern protocol use the modern bootloader path.
            bool modernBootloader =
                (_device is M2PedalsDevice && ((M2PedalsDevice)_device).UsesModernProtocol) ||
                (_device is HandbrakeDevice && ((HandbrakeDevice)_device).UsesModernProtocol);
            // Captured so the bootloader callback targets the board that was shown when the dialog
            // opened, even if the selection changes meanwhile.
            IJalvotorPedalsDevice updatingDevice = _device;
            FirmwareUpdateDialog dialog = new FirmwareUpdateDialog(_firmwareUpdateService, check,
                () => EnterFirmwareBootloader(updatingDevice), updatingDevice.DeviceKey, modernBootloader)
            {
                Owner = this
            };
            bool connectionWasRunning = _connectionTimer.IsEnabled;
            bool serviceWasRunning = _serviceTimer.IsEnabled;
            _connectionTimer.Stop();
            _serviceTimer.Stop();
            try
            {
                dialog.ShowDialog();
            }
            finally
            {
                if (connectionWasRunning)
                {
                    _connectionTimer.Start();
                }
                if (serviceWasRunning)
                {
                    _serviceTimer.Start();
                }
            }

            // A successful flash clears the cache, so the next version read starts a fresh check.
            if (dialog.UpdateSucceeded)
            {
                _firmwareUpdateCheck = null;
                _firmwareUpdateCheckedDeviceKey = null;
                _firmwareUpdateCheckedVersion = null;
                _firmwareUpdateCheckedLanguage = null;
                ApplyFirmwareUpdateIndicator();
            }
        }

        /// <summary>
        /// Waits in 50 ms steps while another check runs, then reuses the cached result if device,
        /// version and language match and it succeeded; failed results are never reused. The
        /// service call is chosen by device key.
        /// </summary>
        private async Task<FirmwareUpdateCheckResult> EnsureFirmwareUpdateCheckAsync(string version)
        {
            while (_firmwareUpdateCheckRunning)
            {
                await Task.Delay(50);
            }

            string requestedLanguage = App.Preferences.Language;
            string requestedDeviceKey = _device == null ? string.Empty : _device.DeviceKey;
            // Keys other than the four board types return null without a network call.
            if (!string.Equals(requestedDeviceKey, "CHRONO", StringComparison.Ordinal) &&
                !string.Equals(requestedDeviceKey, "M2", StringComparison.Ordinal) &&
                !string.Equals(requestedDeviceKey, "HANDBRAKE", StringComparison.Ordinal) &&
                !string.Equals(requestedDeviceKey, "ABSLINK", StringComparison.Ordinal))
            {
                return null;
            }
            if (string.Equals(_firmwareUpdateCheckedDeviceKey, requestedDeviceKey, StringComparison.Ordinal) &&
                string.Equals(_firmwareUpdateCheckedVersion, version, StringComparison.Ordinal) &&
                string.Equals(_firmwareUpdateCheckedLanguage, requestedLanguage, StringComparison.Ordinal) &&
                _firmwareUpdateCheck != null && _firmwareUpdateCheck.Succeeded)
            {
                return _firmwareUpdateCheck;
            }

            _firmwareUpdateCheckRunning = true;
            try
            {
                FirmwareUpdateCheckResult result;
                if (string.Equals(requestedDeviceKey, "M2", StringComparison.Ordinal))
                {
                    result = await _firmwareUpdateService.CheckM2Async(version, requestedLanguage, CancellationToken.None);
                }
                else if (string.Equals(requestedDeviceKey, "HANDBRAKE", StringComparison.Ordinal))
                {
                    result = await _firmwareUpdateService.CheckHandbrakeAsync(version, requestedLanguage, CancellationToken.None);
                }
                else if (string.Equals(requestedDeviceKey, "ABSLINK", StringComparison.Ordinal))
                {
                    result = await _firmwareUpdateService.CheckAbsLinkAsync(version, requestedLanguage, CancellationToken.None);
                }
                else
                {
                    result = await _firmwareUpdateService.CheckChronoAsync(version, requestedLanguage, CancellationToken.None);
                }
                // A device switch or version change discards a stale result before it paints.
                if (_device != null && _device.IsConnected &&
                    string.Equals(_device.DeviceKey, requestedDeviceKey, StringComparison.Ordinal) &&
                    string.Equals(_currentFirmwareVersion, version, StringComparison.Ordinal))
                {
                    _firmwareUpdateCheck = result;
                    _firmwareUpdateCheckedDeviceKey = requestedDeviceKey;
                    _firmwareUpdateCheckedVersion = version;
                    _firmwareUpdateCheckedLanguage = requestedLanguage;
                    ApplyFirmwareUpdateIndicator();
                }
                // The result is returned even when it was not cached, so the caller's dialog still
                // receives it.
                return result;
            }
            finally
            {
                _firmwareUpdateCheckRunning = false;
            }
        }

        private void ApplyFirmwareUpdateIndicator()
        {
            // The label is highlighted only when the cached check belongs to the shown board and
            // to the version currently read from it.
            FirmwareVersionText.SetResourceReference(TextBlock.ForegroundProperty,
                _device != null && string.Equals(_device.DeviceKey, _firmwareUpdateCheckedDeviceKey, StringComparison.Ordinal) &&
                _firmwareUpdateCheck != null && _firmwareUpdateCheck.Succeeded && _firmwareUpdateCheck.UpdateAvailable &&
                string.Equals(_firmwareUpdateCheckedVersion, _currentFirmwareVersion, StringComparison.Ordinal)
                    ? "UpdateAvailableBrush"
                    : "TextMutedBrush");
        }

        private bool EnterFirmwareBootloader(IJalvotorPedalsDevice updatingDevice)
        {
            if (updatingDevice == null || !updatingDevice.IsConnected || updatingDevice.Capabilities == null || !updatingDevice.Capabilities.SupportsFirmwareUpdate)
            {
                return false;
            }
            // The updated device is re-selected when it reopens.
            _returnToDeviceKey = updatingDevice.DeviceKey;
            try
            {
                if (!updatingDevice.RequestFirmwareBootloader())
                {
                    return false;
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            // The application handle is released; a later scan reopens the board.
            if (ReferenceEquals(updatingDevice, _chronoDevice))
            {
                ReleaseDevice(ref _chronoDevice);
            }
            else if (ReferenceEquals(updatingDevice, _m2Device))
            {
                ReleaseDevice(ref _m2Device);
            }
            else if (ReferenceEquals(updatingDevice, _handbrakeDevice))
            {
                ReleaseDevice(ref _handbrakeDevice);
            }
            else if (ReferenceEquals(updatingDevice, _absLinkDevice))
            {
                ReleaseDevice(ref _absLinkDevice);
                UpdateAbsOutputDevice();
            }
            else
            {
                // A board that is in no slot reports false and nothing is released.
                return false;
            }

            foreach (PedalCard card in _pedals)
            {
                card.SetConnected(false);
            }
            UpdateDeviceButtons();
            // Shows another open board, or the recovery panel once the board shows up as a
            // bootloader, or the disconnected view.
            SelectAnyAvailableDevice();
            return true;
        }

        /// <summary>
        /// A real close cleans up; otherwise close-to-tray cancels the close and hides; otherwise
        /// the window marks the close as real, cleans up and shuts the app down.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (AllowRealClose)
            {
                Cleanup();
                return;
            }

            if (App.Preferences.CloseToTray)
            {
                e.Cancel = true;
                ((App)Application.Current).HideToTray();
                return;
            }

            AllowRealClose = true;
            Cleanup();
            Application.Current.Shutdown();
        }

        private void Cleanup()
        {
            // Both gates close first, so device threads stop queueing frames and opens that finish
            // late dispose their own device.
            _uiAcceptsFrames = false;
            _uiAcceptsScanResults = false;
            UnhookRenderTick();
            if (_connectionTimer != null)
            {
                _connectionTimer.Stop();
            }
            if (_serviceTimer != null)
            {
                _serviceTimer.Stop();
            }
            // ABSLink is disposed directly before the telemetry controller is torn down;
            // DisconnectAll then finds its slot already empty.
            DisposeDevice(_absLinkDevice);
            _absLinkDevice = null;
            if (_telemetry != null)
            {
                _telemetry.AbsStateChanged -= TelemetryAbsStateChanged;
                _telemetry.OutputStateChanged -= TelemetryOutputStateChanged;
                _telemetry.Dispose();
            }
            // Releases the remaining slots, clears the selection and greys the cards.
            DisconnectAll();
        }
    }
}
