/*
 * Checks AbsSettings persistence inside a SettingsFolder. Load reads "Key=Value" lines from
 * ABS_settings.ini, clamps out-of-range values and keeps defaults for lines it cannot use. Neither
 * Save nor ResetToDefaults touches the disk until EnablePersistence has been called. Tests in the
 * "Settings folder" collection run one after another.
 */
using System.IO;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("Settings folder")]
    public sealed class AbsSettingsTests
    {
        [Fact]
        public void LoadClampsEachValueAndSkipsMalformedLines()
        {
            using (var folder = new SettingsFolder())
            {
                var path = folder.PathOf("ABS_settings.ini");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each line probes one parse rule: 150 and 900 lie above range, 5 below the
                // minimum frequency, -3 is negative, "abc" is not a number, "=20" has an empty
                // key, "MinimumSpeedKmh 50" has no '=', and the asserts still expect
                // MinimumFrequencyHz despite the later lowercase "frequencyhz=45".
                File.WriteAllLines(path, new[]
                {
                    "IntensityPercent = 150",
                    "FrequencyHz=5",
                    "FrequencyVarianceHz=-3",
                    "MinimumBrakePercent=abc",
                    "=20",
                    "MinimumSpeedKmh 50",
                    "MinimumSpeedKmh=900",
                    "frequencyhz=45"
                });

                var settings = AbsSettings.Load();

                // Traced clamps: 150 becomes 100, -3 becomes 0 and 900 becomes 400; 5 is raised to
                // MinimumFrequencyHz.
                Assert.Equal(100, settings.IntensityPercent);
                Assert.Equal(AbsSettings.MinimumFrequencyHz, settings.FrequencyHz);
                Assert.Equal(0, settings.FrequencyVarianceHz);
                // "abc" does not parse, so the default is kept rather than zero being stored.
                Assert.Equal(AbsSettings.DefaultMinimumBrakePercent, settings.MinimumBrakePercent);
                Assert.Equal(400, settings.MinimumSpeedKmh);
            }
        }

        [Fact]
        public void NothingIsWrittenBeforeEnablePersistenceAndSaveRoundTrips()
        {
            using (var folder = new SettingsFolder())
            {
                var settings = AbsSettings.Load();
                settings.FrequencyHz = 55;
                settings.Save();
                settings.ResetToDefaults();
                // Neither the Save nor the ResetToDefaults above created the file, because
                // persistence was not yet enabled.
                Assert.False(File.Exists(folder.PathOf("ABS_settings.ini")));

                settings.EnablePersistence();
                // EnablePersistence creates the file itself, before any further Save.
                Assert.True(File.Exists(folder.PathOf("ABS_settings.ini")));
                settings.IntensityPercent = 70;
                // The reset discarded the earlier 55, so every field is set again, each to a value
                // inside the range Load clamps to, which means Load must return them unchanged.
                settings.FrequencyHz = 55;
                settings.FrequencyVarianceHz = 12;
                settings.MinimumBrakePercent = 25;
                settings.MinimumSpeedKmh = 120;
                settings.Save();

                var loaded = AbsSettings.Load();
                Assert.Equal(70, loaded.IntensityPercent);
                Assert.Equal(55, loaded.FrequencyHz);
                Assert.Equal(12, loaded.FrequencyVarianceHz);
                Assert.Equal(25, loaded.MinimumBrakePercent);
                Assert.Equal(120, loaded.MinimumSpeedKmh);
            }
        }
    }
}
