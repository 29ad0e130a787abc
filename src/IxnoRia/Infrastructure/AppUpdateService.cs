/*
 * Checks for and stages the app's own update. The update server's base address comes from the
 * JALVOTOR_UPDATE_URL environment variable; the app manifest is app/manifest.json under it, and
 * the package and notes addresses in a manifest may be relative to that base address. A check
 * never throws: any failure, an unset variable included, comes back as an unsuccessful result.
 * PrepareAsync downloads the package into a staging folder under the settings folder, refuses it
 * when its sha256 differs from the manifest, and unpacks a .zip package there; StartInstaller
 * launches the staged installer. The static helpers are shared with FirmwareUpdateService.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using IxnoRia.Models;

namespace IxnoRia.Infrastructure
{
    internal sealed class AppUpdateService
    {
        internal const string UpdateUrlVariable = "JALVOTOR_UPDATE_URL";
        private const string ManifestPath = "app/manifest.json";

        private static readonly HttpClient Client = new HttpClient();

        public async Task<AppUpdateCheckResult> CheckAsync(string language, CancellationToken token)
        {
            var result = new AppUpdateCheckResult { CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version };
            try
            {
                var manifest = await ReadManifestAsync<AppUpdateManifest>(ManifestPath, token).ConfigureAwait(false);
                var latest = Version.Parse(manifest.VersionText);
                // The dialog shows LatestVersion.ToString(3), which needs a third part: "1.4" is 1.4.0.
                result.LatestVersion = latest.Build < 0 ? new Version(latest.Major, latest.Minor, 0) : latest;
                result.UpdateAvailable = result.LatestVersion > result.CurrentVersion;
                result.Notes = await ReadNotesAsync(language, manifest.NotesRuUrl, manifest.NotesEnUrl, token).ConfigureAwait(false);
                result.Manifest = manifest;
                result.Succeeded = true;
            }
            catch (Exception ex)
            {
                result.UpdateAvailable = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        public async Task<PreparedAppUpdate> PrepareAsync(AppUpdateCheckResult check, IProgress<int> progress, CancellationToken token)
        {
            var manifest = check.Manifest;
            var packageUri = ResolveServerUri(manifest.PackageUrl);
            var stagingDirectory = SettingsLocation.Resolve(Path.Combine("AppUpdate", check.LatestVersion.ToString()));
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, true);
            }
            Directory.CreateDirectory(stagingDirectory);

            var packagePath = Path.Combine(stagingDirectory, Path.GetFileName(packageUri.LocalPath));
            await DownloadVerifiedAsync(packageUri, packagePath, manifest.Sha256, progress, token).ConfigureAwait(false);

            // A .zip package is unpacked and its installer named by "executable"; any other
            // package is itself the installer.
            var launchExecutable = packagePath;
            if (string.Equals(Path.GetExtension(packagePath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(packagePath, stagingDirectory);
                launchExecutable = Path.Combine(stagingDirectory, manifest.Executable ?? string.Empty);
                if (!File.Exists(launchExecutable))
                {
                    throw new FileNotFoundException("The update package holds no installer named \"" + manifest.Executable + "\".");
                }
            }

            return new PreparedAppUpdate
            {
                StagingDirectory = stagingDirectory,
                LaunchExecutable = launchExecutable,
                Version = check.LatestVersion
            };
        }

        public void StartInstaller(PreparedAppUpdate prepared)
        {
            Process.Start(new ProcessStartInfo(prepared.LaunchExecutable)
            {
                WorkingDirectory = prepared.StagingDirectory,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Resolves an address against JALVOTOR_UPDATE_URL (an absolute one is kept as it is);
        /// throws when the variable is unset.
        /// </summary>
        internal static Uri ResolveServerUri(string address)
        {
            var baseAddress = Environment.GetEnvironmentVariable(UpdateUrlVariable);
            if (string.IsNullOrWhiteSpace(baseAddress))
            {
                throw new InvalidOperationException(UpdateUrlVariable + " is not set.");
            }
            return new Uri(new Uri(baseAddress.TrimEnd('/') + "/"), address);
        }

        /// <summary>
        /// A manifest that lacks a required member fails here with a SerializationException.
        /// </summary>
        internal static async Task<T> ReadManifestAsync<T>(string manifestPath, CancellationToken token)
        {
            using (var response = await Client.GetAsync(ResolveServerUri(manifestPath), token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                using (var stream = new MemoryStream(bytes))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
        }

        /// <summary>
        /// Russian notes for "ru", English for any other language; null when the manifest names none.
        /// </summary>
        internal static async Task<string> ReadNotesAsync(string language, string notesRuUrl, string notesEnUrl, CancellationToken token)
        {
            var notesUrl = string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase) ? notesRuUrl : notesEnUrl;
            if (string.IsNullOrWhiteSpace(notesUrl))
            {
                return null;
            }
            using (var response = await Client.GetAsync(ResolveServerUri(notesUrl), token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Downloads to a ".part" file beside the target, reporting 0..100 when the length is
        /// known, and moves it into place only when its sha256 matches; otherwise nothing is left.
        /// </summary>
        internal static async Task DownloadVerifiedAsync(Uri uri, string path, string sha256, IProgress<int> progress, CancellationToken token)
        {
            var partPath = path + ".part";
            try
            {
                using (var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var length = response.Content.Headers.ContentLength;
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = File.Create(partPath))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        var reported = -1;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            received += read;
                            if (progress != null && length > 0)
                            {
                                var percent = (int)(received * 100 / length.Value);
                                if (percent != reported)
                                {
                                    reported = percent;
                                    progress.Report(percent);
                                }
                            }
                        }
                    }
                }

                string actual;
                using (var stream = File.OpenRead(partPath))
                using (var hash = SHA256.Create())
                {
                    actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty);
                }
                if (!string.Equals(actual, (sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The downloaded file failed its sha256 check.");
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(partPath, path);
            }
            finally
            {
                if (File.Exists(partPath))
                {
                    File.Delete(partPath);
                }
            }
        }
    }
}
