/*
 * Starts the program with Windows through the current user's Run key: SetEnabled(true) writes the
 * running program's path under the program's name, SetEnabled(false) removes that entry.
 */
using System.Reflection;
using Microsoft.Win32;

namespace IxnoRia.Infrastructure
{
    internal static class AutoStartService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string EntryName = "Jalvotor";

        public static void SetEnabled(bool enabled)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                {
                    // Quoted, so a path with spaces starts as one program.
                    run.SetValue(EntryName, "\"" + Assembly.GetEntryAssembly().Location + "\"");
                }
                else
                {
                    run.DeleteValue(EntryName, false);
                }
            }
        }
    }
}
