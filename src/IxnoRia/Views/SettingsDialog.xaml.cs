/*
 * Loads the shared preferences into the dialog's checkboxes and selectors when it is built. On OK
 * it writes them back and saves them, then applies auto-start, language, theme and telemetry
 * display to the running app, and closes with a true result.
 */
using IxnoRia.Infrastructure;
using System;
using System.Windows;

namespace IxnoRia.Views
{
    internal partial class SettingsDialog
    {
        internal SettingsDialog()
        {
            InitializeComponent();
            AppPreferences preferences = App.Preferences;

            AutoStartCheck.IsChecked = preferences.AutoStart;
            CloseToTrayCheck.IsChecked = preferences.CloseToTray;
            HideAbsTelemetryCheck.IsChecked = preferences.HideAbsTelemetry;
            // Only "ru" selects item 1, and any other stored language falls to item 0, which OK
            // then saves as "en".
            LanguageSelector.SelectedIndex = preferences.Language == "ru" ? 1 : 0;
            ThemeSelector.SelectedIndex = preferences.DarkTheme ? 1 : 0;
        }

        private void OkClicked(object sender, RoutedEventArgs e)
        {
            AppPreferences preferences = App.Preferences;
            // IsChecked is nullable, so comparing it to true turns an indeterminate null into
            // false.
            bool autoStart = AutoStartCheck.IsChecked == true;
            preferences.AutoStart = autoStart;
            preferences.CloseToTray = CloseToTrayCheck.IsChecked == true;
            preferences.HideAbsTelemetry = HideAbsTelemetryCheck.IsChecked == true;
            preferences.Language = LanguageSelector.SelectedIndex == 1 ? "ru" : "en";
            preferences.DarkTheme = ThemeSelector.SelectedIndex == 1;
            preferences.Save();

            // Preferences are already saved here, so if access is denied the stored choice stays
            // and the later steps still run.
            try
            {
                AutoStartService.SetEnabled(autoStart);
            }
            catch (UnauthorizedAccessException)
            {
            }

            App.SetLanguage(preferences.Language);
            App.SetTheme(preferences.DarkTheme);
            if (Application.Current is App app)
            {
                app.RefreshTelemetryPreferences();
            }

            DialogResult = true;
        }
    }
}
