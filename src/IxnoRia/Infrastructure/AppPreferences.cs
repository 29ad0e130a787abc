/*
 * Holds user preferences and keeps them as key=value lines in app_settings.ini, at the path
 * SettingsLocation.Resolve returns. Field initialisers supply the defaults. Load starts from them
 * and overrides only keys that are present and parse, so a missing file, a bad line or a read
 * failure all leave defaults in place. Save writes every field back, with doubles in invariant
 * culture so that Load's invariant parse reads them under any locale. Both methods swallow I/O and
 * access errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace IxnoRia.Infrastructure
{
    internal sealed class AppPreferences
    {
        private static string SettingsPath
        {
            get { return SettingsLocation.Resolve("app_settings.ini"); }
        }

        /// <summary>
        /// Read from the registry each time an instance is built, including the one Load starts
        /// from.
        /// </summary>
        public bool DarkTheme = SystemPrefersDarkTheme();
        public bool CloseToTray = true;
        public bool AutoStart;
        public bool HideAbsTelemetry;

        // RU when the UI culture is Russian, EN otherwise
        public string Language = DefaultLanguage();

        // Which subcard the sidebar should reopen
        public string ExpandedCard = "Throttle";
        /// <summary>
        /// Load keeps this default unless the file names one of the four known device keys exactly.
        /// </summary>
        public string SelectedDevice = "CHRONO";

        public bool AbsEnabled = true;

        public bool TelemetryPlacementSet;
        public double TelemetryLeft;
        public double TelemetryTop;
        /// <summary>
        /// Both defaults lie inside the ranges Load clamps to (width 360 to 1000, height 100 to
        /// 320); Save does not clamp.
        /// </summary>
        public double TelemetryWidth = 528.0;
        public double TelemetryHeight = 130.0;

        public static AppPreferences Load()
        {
            var preferences = new AppPreferences();

            try
            {
                string path = SettingsPath;
                if (!File.Exists(path))
                {
                    return preferences;
                }

                // Keys match case-insensitively; if a key appears twice, the later line wins.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' or with '=' first, which would give an empty key.
                    if (separator <= 0)
                    {
                        continue;
                    }

                    // Splits at the first '=' only, so a value may contain '='. Example:
                    // "ExpandedCard = Brake=x" gives key "ExpandedCard" and value "Brake=x".
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }

                bool boolValue;
                double doubleValue;
                string textValue;

                // bool.TryParse ignores case, so the "True" and "False" text Save writes reads
                // back.
                if (values.TryGetValue("DarkTheme", out textValue) && bool.TryParse(textValue, out boolValue))
                {
                    preferences.DarkTheme = boolValue;
                }

                if (values.TryGetValue("AutoStart", out textValue) && bool.TryParse(textValue, out boolValue))
                {
                    preferences.AutoStart = boolValue;
                }

                if (values.TryGetValue("CloseToTray", out textValue) && bool.TryParse(textValue, out boolValue))
                {
                    preferences.CloseToTray = boolValue;
                }

                if (values.TryGetValue("HideAbsTelemetry", out textValue) && bool.TryParse(textValue, out boolValue))
                {
                    preferences.HideAbsTelemetry = boolValue;
                }

                if (values.TryGetValue("AbsEnabled", out textValue) && bool.TryParse(textValue, out boolValue))
                {
                    preferences.AbsEnabled = boolValue;
                }

                if (values.TryGetValue("Language", out textValue))
                {
                    // Case-sensitive: "RU" or any other present value gives "en", not the culture
                    // default.
                    preferences.Language = textValue == "ru" ? "ru" : "en";
                }

                if (values.TryGetValue("ExpandedCard", out textValue))
                {
                    // Taken as-is with no check, so an empty value is kept empty.
                    preferences.ExpandedCard = textValue;
                }

                if (values.TryGetValue("SelectedDevice", out textValue) &&
                    (textValue == "M2" || textValue == "CHRONO" || textValue == "HANDBRAKE" || textValue == "ABSLINK"))
                {
                    preferences.SelectedDevice = textValue;
                }

                if (values.TryGetValue("TelemetryPlacementSet", out textValue) && bool.TryParse(textValue, out boolValue))
                {
                    preferences.TelemetryPlacementSet = boolValue;
                }

                // Parsed in invariant culture without thousands separators, so "1,5" fails and
                // keeps the default, while "1.5" reads as 1.5.
                if (values.TryGetValue("TelemetryLeft", out textValue)
                    && double.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
                {
                    preferences.TelemetryLeft = doubleValue;
                }

                if (values.TryGetValue("TelemetryTop", out textValue)
                    && double.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
                {
                    preferences.TelemetryTop = doubleValue;
                }

                if (values.TryGetValue("TelemetryWidth", out textValue)
                    && double.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
                {
                    // Example: 1200 becomes 1000 and 200 becomes 360. Left and Top are not
                    // clamped.
                    preferences.TelemetryWidth = Math.Max(360, Math.Min(1000, doubleValue));
                }

                if (values.TryGetValue("TelemetryHeight", out textValue)
                    && double.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
                {
                    preferences.TelemetryHeight = Math.Max(100, Math.Min(320, doubleValue));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // A read failure lands here with the defaults untouched, because no field is set until
            // all lines have been read.
            return preferences;
        }

        public void Save()
        {
            try
            {
                string path = SettingsPath;
                // Creates the settings folder on first save; File.WriteAllLines then replaces the
                // whole file.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Booleans go out as "True" or "False" through bool's ToString, which Load's
                // TryParse reads back.
                File.WriteAllLines(path, new[]
                {
                    "DarkTheme=" + DarkTheme,
                    "AutoStart=" + AutoStart,
                    "CloseToTray=" + CloseToTray,
                    "HideAbsTelemetry=" + HideAbsTelemetry,
                    "Language=" + Language,
                    "ExpandedCard=" + ExpandedCard,
                    "SelectedDevice=" + SelectedDevice,
                    "AbsEnabled=" + AbsEnabled,
                    "TelemetryPlacementSet=" + TelemetryPlacementSet,
                    "TelemetryLeft=" + TelemetryLeft.ToString(CultureInfo.InvariantCulture),
                    "TelemetryTop=" + TelemetryTop.ToString(CultureInfo.InvariantCulture),
                    "TelemetryWidth=" + TelemetryWidth.ToString(CultureInfo.InvariantCulture),
                    "TelemetryHeight=" + TelemetryHeight.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static string DefaultLanguage()
        {
            // Only "ru" is recognised; every other UI language falls back to "en".
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
        }

        // Follows the Windows app theme; dark when it cannot be read.
        private static bool SystemPrefersDarkTheme()
        {
            const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

            try
            {
                // Registry.GetValue returns null when the key is absent, and the null default also
                // covers a missing value; a DWORD comes back as an int.
                object value = Registry.GetValue(key, "AppsUseLightTheme", null);
                if (value is int)
                {
                    // AppsUseLightTheme 0 means apps use the dark theme, so 0 yields true.
                    return (int)value == 0;
                }
            }
            catch (SecurityException)
            {
            }
            catch (IOException)
            {
            }

            return true;
        }
    }
}
