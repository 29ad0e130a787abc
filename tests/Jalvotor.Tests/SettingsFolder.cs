using System;
using System.IO;
using IxnoRia.Infrastructure;

namespace IxnoRia.Tests
{
    /// <summary>
    /// Points the application-data folder (HOME and XDG_CONFIG_HOME on Linux) at a fresh temporary
    /// folder for the tests that read or write settings; they share one collection so they never
    /// run at the same time.
    /// </summary>
    internal sealed class SettingsFolder : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "jalvotor-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SettingsFolder()
        {
            // GetFolderPath answers "" for a folder that does not exist.
            Directory.CreateDirectory(Path.Combine(_home, ".config"));
            Environment.SetEnvironmentVariable("HOME", _home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, ".config"));
        }

        public string PathOf(string fileName) => SettingsLocation.Resolve(fileName);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            try { Directory.Delete(_home, true); } catch (IOException) { }
        }
    }

    [Xunit.CollectionDefinition("Settings folder", DisableParallelization = true)]
    public sealed class SettingsFolderCollection { }
}
