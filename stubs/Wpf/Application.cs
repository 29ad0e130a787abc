/*
 * Stand-in for the two pieces of WPF that Device/M2FirmwareUpdater.cs uses, for the Linux test
 * build only (WPF cannot run there): GetResourceStream reads the file under src/ that a
 * "/Jalvotor;component/..." pack URI names, found by walking up from the test's folder, and
 * answers null where there is none, as WPF does for a missing resource.
 */
using System;
using System.IO;

namespace System.Windows
{
    internal static class Application
    {
        private const string ComponentPrefix = "/Jalvotor;component/";

        public static Resources.StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string path = uriResource.OriginalString;
            if (!path.StartsWith(ComponentPrefix, StringComparison.Ordinal)) return null;
            string relative = path.Substring(ComponentPrefix.Length).Replace('/', Path.DirectorySeparatorChar);
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                string file = Path.Combine(folder.FullName, "src", relative);
                if (File.Exists(file)) return new Resources.StreamResourceInfo(File.OpenRead(file));
            }
            return null;
        }
    }
}

namespace System.Windows.Resources
{
    internal sealed class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }
}
