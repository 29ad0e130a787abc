/*
 * Holds the ABS vibration settings as public fields, loads them from a key=value file and writes
 * them back only after persistence is switched on. Load never throws for I/O or access errors and
 * clamps each value it parses. Save, ResetToDefaults and EnablePersistence all pass the
 * _persistenceEnabled gate, so changes made before EnablePersistence live only in memory.
 */
using System;
using System.Globalization;
using System.IO;
using IxnoRia.Infrastructure;

namespace IxnoRia
{
    internal sealed class AbsSettings
    {
        internal const int DefaultIntensityPercent = 100;
        internal const int DefaultFrequencyHz = 40;
        internal const int DefaultFrequencyVarianceHz = 30;
        internal const int DefaultMinimumBrakePercent = 15;
        internal const int DefaultMinimumSpeedKmh = 10;
        internal const int MinimumFrequencyHz = 10;
        internal const int MaximumFrequencyHz = 60;
        internal const int MaximumSpeedKmh = 400;

        /// <summary>
        /// Callers assign these directly and only Load clamps, so an out-of-range value set in code
        /// is saved as given.
        /// </summary>
        public int IntensityPercent = DefaultIntensityPercent;
        public int FrequencyHz = DefaultFrequencyHz;
        public int FrequencyVarianceHz = DefaultFrequencyVarianceHz;
        public int MinimumBrakePercent = DefaultMinimumBrakePercent;
        public int MinimumSpeedKmh = DefaultMinimumSpeedKmh;

        /// <summary>
        /// False after Load; EnablePersistence sets it once and nothing in this class clears it.
        /// </summary>
        private bool _persistenceEnabled;

        private static string SettingsPath => SettingsLocation.Resolve("ABS_settings.ini");

        /// <summary>
        /// Reads ABS_settings.ini. A missing file, malformed lines or unknown keys leave the
        /// defaults in place; I/O and access errors are ignored. Values are clamped to their
        /// allowed ranges.
        /// </summary>
        public static AbsSettings Load()
        {
            var settings = new AbsSettings();
            try
            {
                var path = SettingsPath;
                if (!File.Exists(path)) return settings;

                foreach (var line in File.ReadAllLines(path))
                {
                    // The line is split at its first '=': "FrequencyHz = 45" gives key FrequencyHz
                    // and value 45. A line without '=' or starting with it is skipped, keys are
                    // case-sensitive, and a repeated key overwrites the earlier value.
                    var separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    var key = line.Substring(0, separator).Trim();
                    var value = line.Substring(separator + 1).Trim();
                    int parsed;

                    // Loaded ranges: intensity, frequency variance and minimum brake 0..100,
                    // frequency 10..60 Hz, minimum speed 0..400 km/h; FrequencyHz=75 loads as 60.
                    if (key == "IntensityPercent" && TryReadInteger(value, out parsed)) settings.IntensityPercent = Clamp(parsed, 0, 100);
                    else if (key == "FrequencyHz" && TryReadInteger(value, out parsed)) settings.FrequencyHz = Clamp(parsed, MinimumFrequencyHz, MaximumFrequencyHz);
                    else if (key == "FrequencyVarianceHz" && TryReadInteger(value, out parsed)) settings.FrequencyVarianceHz = Clamp(parsed, 0, 100);
                    else if (key == "MinimumBrakePercent" && TryReadInteger(value, out parsed)) settings.MinimumBrakePercent = Clamp(parsed, 0, 100);
                    else if (key == "MinimumSpeedKmh" && TryReadInteger(value, out parsed)) settings.MinimumSpeedKmh = Clamp(parsed, 0, MaximumSpeedKmh);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return settings;
        }

        /// <summary>
        /// Activates persistence and writes once. Loading stays side-effect free: no file is
        /// written until persistence is enabled.
        /// </summary>
        public void EnablePersistence()
        {
            if (_persistenceEnabled) return;
            _persistenceEnabled = true;
            Save();
        }

        public void Save()
        {
            if (!_persistenceEnabled) return;
            try
            {
                var path = SettingsPath;
                var directory = Path.GetDirectoryName(path);
                // The folder is created first so the first save into a fresh location succeeds.
                Directory.CreateDirectory(directory);

                // Rewrites the whole file with all five keys in fixed order and invariant digits,
                // so unknown keys or comments in an existing file are not kept.
                File.WriteAllLines(path, new[]
                {
                    "IntensityPercent=" + IntensityPercent.ToString(CultureInfo.InvariantCulture),
                    "FrequencyHz=" + FrequencyHz.ToString(CultureInfo.InvariantCulture),
                    "FrequencyVarianceHz=" + FrequencyVarianceHz.ToString(CultureInfo.InvariantCulture),
                    "MinimumBrakePercent=" + MinimumBrakePercent.ToString(CultureInfo.InvariantCulture),
                    "MinimumSpeedKmh=" + MinimumSpeedKmh.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The reset reaches disk only when persistence is already enabled.
        /// </summary>
        public void ResetToDefaults()
        {
            IntensityPercent = DefaultIntensityPercent;
            FrequencyHz = DefaultFrequencyHz;
            FrequencyVarianceHz = DefaultFrequencyVarianceHz;
            MinimumBrakePercent = DefaultMinimumBrakePercent;
            MinimumSpeedKmh = DefaultMinimumSpeedKmh;
            Save();
        }

        /// <summary>Culture-invariant parser for the INI values. Returns false instead of
        /// throwing so a malformed value leaves the default in place.</summary>
        private static bool TryReadInteger(string value, out int result) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static int Clamp(int value, int minimum, int maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }
    }
}
