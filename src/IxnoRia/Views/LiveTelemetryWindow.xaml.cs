/*
 * Shows a borderless, topmost window that plots live pedal and ABS data from the main window.
 * Samples and ABS transitions arrive through MainWindow events and go straight to the graph. On
 * every WPF render frame the window also polls the latest snapshot and connection state. Size and
 * position are restored from preferences on construction, moved onto the virtual screen after
 * load, and saved on close, when every subscription is detached.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using IxnoRia.Controls;
using IxnoRia.Infrastructure;

namespace IxnoRia.Views
{
    /// <summary>Relocatable rolling window that mirrors the main connected device telemetry stream.</summary>
    internal partial class LiveTelemetryWindow : ThemedWindow
    {
        /// <summary>
        /// Its events hold references to Graph until WindowClosed unsubscribes them.
        /// </summary>
        private readonly MainWindow _source;

        internal LiveTelemetryWindow(MainWindow source)
        {
            _source = source;
            // Must run first: RestorePlacement reads the XAML MinWidth and MaxWidth, and the
            // subscriptions below need Graph.
            InitializeComponent();
            RestorePlacement();
            RefreshPreferences();
            _source.LiveTelemetrySampleReceived += Graph.AddPedalSample;
            _source.LiveAbsStateChanged += Graph.AddAbsTransition;
            // Rendering is a static event, so this handler keeps the window reachable until
            // WindowClosed removes it.
            CompositionTarget.Rendering += RenderFrame;
            Closed += WindowClosed;
            // Deferred to Loaded because EnsureVisiblePlacement needs ActualWidth and
            // ActualHeight, which are zero before layout.
            Loaded += delegate { EnsureVisiblePlacement(); };
        }

        internal void RefreshTheme()
        {
            Graph.RefreshTheme();
        }

        internal void RefreshPreferences()
        {
            Graph.HideAbsData = App.Preferences.HideAbsTelemetry;
            Graph.InvalidateVisual();
        }

        /// <summary>Feeds the latest telemetry snapshot to the graph once per rendered frame.</summary>
        private void RenderFrame(object sender, EventArgs e)
        {
            // Rendering fires for every frame of the application, so frames are skipped while this
            // window is hidden.
            if (!IsVisible)
            {
                return;
            }
            var timestamp = Stopwatch.GetTimestamp();
            ushort throttle, brake, clutch, handbrake;
            bool absActive;
            var connected = _source.TryGetLiveTelemetry(out throttle, out brake, out clutch, out handbrake, out absActive);
            Graph.UpdateFrame(connected, timestamp, throttle, brake, clutch, handbrake, _source.HasHandbrake, absActive);
            // The overlay follows only the connected flag; absActive goes to the graph unchanged.
            DisconnectedText.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Dragging the window surface moves the window and a double-click restores the main window;
        /// clicks on buttons are left to the buttons.</summary>
        private void WindowSurfaceMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || IsButtonSource(e.OriginalSource))
            {
                return;
            }

            // A double-click is consumed here and restores the main window instead of starting a
            // drag.
            if (e.ClickCount == 2)
            {
                var application = Application.Current as App;
                if (application != null)
                {
                    application.RestoreMainWindow();
                }
                e.Handled = true;
                return;
            }

            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down.
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // The button may have been released between the event and the drag request.
            }
        }

        private static bool IsButtonSource(object source)
        {
            // Walks up the visual tree from the clicked element; any ButtonBase ancestor, such as
            // the close button, counts as a button click.
            for (var current = source as DependencyObject; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ButtonBase)
                {
                    return true;
                }
            }
            return false;
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            CompositionTarget.Rendering -= RenderFrame;
            _source.LiveTelemetrySampleReceived -= Graph.AddPedalSample;
            _source.LiveAbsStateChanged -= Graph.AddAbsTransition;
            Graph.StopCollecting();
            SavePlacement();
        }

        private void RestorePlacement()
        {
            var preferences = App.Preferences;
            // Size is kept inside the XAML limits, and NaN or infinity falls back to the minimum.
            Width = Clamp(preferences.TelemetryWidth, MinWidth, MaxWidth);
            Height = Clamp(preferences.TelemetryHeight, MinHeight, MaxHeight);
            // Without a saved placement the XAML CenterScreen startup location applies.
            if (!preferences.TelemetryPlacementSet)
            {
                return;
            }
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = preferences.TelemetryLeft;
            Top = preferences.TelemetryTop;
        }

        private void EnsureVisiblePlacement()
        {
            var left = SystemParameters.VirtualScreenLeft;
            var top = SystemParameters.VirtualScreenTop;
            var right = left + SystemParameters.VirtualScreenWidth;
            var bottom = top + SystemParameters.VirtualScreenHeight;
            // Recenters when the position is invalid or less than 40 px wide or 30 px tall of the
            // window would stay on screen. Example: with a virtual screen starting at 0, Left =
            // -500 gives -460 < 0, so it recenters.
            if (double.IsNaN(Left) || double.IsInfinity(Left)
                || double.IsNaN(Top) || double.IsInfinity(Top)
                || Left + 40 < left || Top + 30 < top || Left > right - 40 || Top > bottom - 30)
            {
                Left = left + (SystemParameters.VirtualScreenWidth - ActualWidth) / 2.0;
                Top = top + (SystemParameters.VirtualScreenHeight - ActualHeight) / 2.0;
            }

            // Then clamps fully inside. Math.Max keeps the upper bound at least the lower one when
            // the window is larger than the screen.
            Left = Clamp(Left, left, Math.Max(left, right - ActualWidth));
            Top = Clamp(Top, top, Math.Max(top, bottom - ActualHeight));
        }

        private void SavePlacement()
        {
            var preferences = App.Preferences;
            // Set on every close, so every later opening restores this position.
            preferences.TelemetryPlacementSet = true;
            preferences.TelemetryLeft = Left;
            preferences.TelemetryTop = Top;
            // ActualWidth and ActualHeight capture any resizing done with the grip.
            preferences.TelemetryWidth = ActualWidth;
            preferences.TelemetryHeight = ActualHeight;
            preferences.Save();
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            // NaN and infinity map to the minimum; Clamp(NaN, 240, 1600) returns 240.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return minimum;
            }
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }
}
