/*
 * The program's entry point. Startup loads the preferences before any window, reads the preview
 * options that go with MainWindow's "--ui-preview", merges the string and theme dictionaries the
 * preferences name, puts the notification-area icon up and shows the main window. The string and
 * theme dictionaries are swapped in place by SetLanguage and SetTheme, so every DynamicResource
 * follows at once. The app ends only through an explicit Shutdown: from MainWindow's own close or
 * from ExitApplication.
 */
using System;
using System.Linq;
using System.Windows;
using IxnoRia.Infrastructure;
using IxnoRia.Views;

namespace IxnoRia
{
    internal partial class App : Application
    {
        private const string PreviewCardOption = "--preview-card=";
        private const string PreviewNoDeviceOption = "--preview-no-device";

        private static ResourceDictionary _strings;
        private static ResourceDictionary _theme;

        private System.Windows.Forms.NotifyIcon _trayIcon;
        // The one telemetry window of the main window; null while none is open.
        private LiveTelemetryWindow _liveTelemetryWindow;

        /// <summary>
        /// Loaded in OnStartup before any window is built; null only before that.
        /// </summary>
        internal static AppPreferences Preferences { get; private set; }

        /// <summary>
        /// Card key from "--preview-card=KEY" (Throttle, Brake, Clutch, HANDBRAKE or ABS); null when
        /// the option is absent.
        /// </summary>
        internal static string PreviewCard { get; private set; }

        /// <summary>
        /// Set by "--preview-no-device".
        /// </summary>
        internal static bool PreviewNoDevice { get; private set; }

        /// <summary>
        /// The string of the current language, or the key itself when no string has that key.
        /// </summary>
        internal static string Text(string key)
        {
            return Current == null ? key : Current.TryFindResource(key) as string ?? key;
        }

        internal static void SetLanguage(string language)
        {
            Replace(ref _strings, language == "ru"
                ? "pack://application:,,,/IxnoRia/Strings/Russian.xaml"
                : "pack://application:,,,/IxnoRia/Strings/English.xaml");
        }

        internal static void SetTheme(bool dark)
        {
            Replace(ref _theme, dark
                ? "pack://application:,,,/Controls/Style/DarkTheme/DarkTheme.xaml"
                : "pack://application:,,,/Controls/Style/LightTheme/LightTheme.xaml");
        }

        private static void Replace(ref ResourceDictionary current, string source)
        {
            ResourceDictionary next = new ResourceDictionary { Source = new Uri(source, UriKind.Absolute) };
            if (current != null)
            {
                Current.Resources.MergedDictionaries.Remove(current);
            }
            Current.Resources.MergedDictionaries.Add(next);
            current = next;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Preferences = AppPreferences.Load();
            // Options are matched without regard to case, like "--ui-preview"; the card key keeps
            // its case.
            string card = e.Args.FirstOrDefault(argument =>
                argument.StartsWith(PreviewCardOption, StringComparison.OrdinalIgnoreCase));
            PreviewCard = card == null ? null : card.Substring(PreviewCardOption.Length);
            PreviewNoDevice = e.Args.Any(argument =>
                string.Equals(argument, PreviewNoDeviceOption, StringComparison.OrdinalIgnoreCase));
            SetLanguage(Preferences.Language);
            SetTheme(Preferences.DarkTheme);

            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            System.Windows.Forms.ToolStripItem open = menu.Items.Add(string.Empty, null, (sender, args) => RestoreMainWindow());
            System.Windows.Forms.ToolStripItem exit = menu.Items.Add(string.Empty, null, (sender, args) => ExitApplication());
            // The labels are read each time the menu opens, so they follow a language switch.
            menu.Opening += (sender, args) =>
            {
                open.Text = Text("TrayOpen");
                exit.Text = Text("TrayExit");
            };
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "Jalvotor",
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (sender, args) => RestoreMainWindow();

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing takes the icon off the notification area at once.
            if (_trayIcon != null)
            {
                _trayIcon.Dispose();
            }
            base.OnExit(e);
        }

        internal void OpenLiveTelemetry()
        {
            if (_liveTelemetryWindow != null)
            {
                if (_liveTelemetryWindow.WindowState == WindowState.Minimized)
                {
                    _liveTelemetryWindow.WindowState = WindowState.Normal;
                }
                _liveTelemetryWindow.Activate();
                return;
            }

            _liveTelemetryWindow = new LiveTelemetryWindow((MainWindow)MainWindow);
            _liveTelemetryWindow.Closed += (sender, e) => _liveTelemetryWindow = null;
            _liveTelemetryWindow.Show();
        }

        internal void HideToTray()
        {
            MainWindow.Hide();
        }

        internal void RestoreMainWindow()
        {
            MainWindow.Show();
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            MainWindow.Activate();
        }

        /// <summary>
        /// Exits even with close-to-tray on: the main window is told the close is real, every
        /// window is closed (the main window last, so its Cleanup releases the boards after the
        /// telemetry window has let go of it) and the app shuts down. A window that refuses to
        /// close, the firmware dialog during a flash, keeps the app running.
        /// </summary>
        internal void ExitApplication()
        {
            MainWindow main = (MainWindow)MainWindow;
            main.AllowRealClose = true;
            foreach (Window window in Windows.Cast<Window>().ToList())
            {
                if (!ReferenceEquals(window, main))
                {
                    window.Close();
                }
            }
            if (Windows.Cast<Window>().Any(window => !ReferenceEquals(window, main) && window.IsVisible))
            {
                main.AllowRealClose = false;
                return;
            }
            main.Close();
            Shutdown();
        }

        internal void RefreshTelemetryPreferences()
        {
            if (_liveTelemetryWindow != null)
            {
                _liveTelemetryWindow.RefreshPreferences();
                _liveTelemetryWindow.RefreshTheme();
            }
        }
    }
}
