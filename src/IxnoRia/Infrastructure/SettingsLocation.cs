/*
 * Where the program keeps its settings and downloads: a "Jalvotor" folder under the user's
 * application data. ApplicationDirectory is the folder of the running program.
 */
using System;
using System.IO;

namespace IxnoRia.Infrastructure
{
    internal static class SettingsLocation
    {
        public static string ApplicationDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static string Resolve(string fileName) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalvotor", fileName);
    }
}
