/*
 * Checks for and downloads board firmware. Each board has its manifest under the update server's
 * base address (JALVOTOR_UPDATE_URL): firmware/chrono/manifest.json, firmware/m2/manifest.json,
 * firmware/handbrake/manifest.json and firmware/abslink/manifest.json; the image and notes
 * addresses may be relative to that base address. A check never throws; it reports failure in its
 * result. DownloadAsync keeps the verified image in the settings folder's Firmware folder as
 * DEVICE_VERSION plus the extension of its address (ABSLINK_1.4.bin, M2_1.2.3.05.txt), so that
 * bootloader recovery can offer it again until a flash succeeds and DiscardDownloads removes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxnoRia.Models;

namespace IxnoRia.Infrastructure
{
    internal sealed class FirmwareUpdateService
    {
        private static string DownloadDirectory => SettingsLocation.Resolve("Firmware");

        public Task<FirmwareUpdateCheckResult> CheckChronoAsync(string version, string language, CancellationToken token) =>
            CheckAsync("firmware/chrono/manifest.json", version, language, token);

        public Task<FirmwareUpdateCheckResult> CheckM2Async(string version, string language, CancellationToken token) =>
            CheckAsync("firmware/m2/manifest.json", version, language, token);

        public Task<FirmwareUpdateCheckResult> CheckHandbrakeAsync(string version, string language, CancellationToken token) =>
            CheckAsync("firmware/handbrake/manifest.json", version, language, token);

        public Task<FirmwareUpdateCheckResult> CheckAbsLinkAsync(string version, string language, CancellationToken token) =>
            CheckAsync("firmware/abslink/manifest.json", version, language, token);

        /// <summary>
        /// Returns the path of the downloaded image once its sha256 matches the manifest.
        /// </summary>
        public async Task<string> DownloadAsync(FirmwareUpdateCheckResult check, IProgress<int> progress, CancellationToken token)
        {
            var manifest = check.Manifest;
            var binaryUri = AppUpdateService.ResolveServerUri(manifest.BinaryUrl);
            Directory.CreateDirectory(DownloadDirectory);
            var path = Path.Combine(DownloadDirectory, manifest.Device + "_" + manifest.VersionText + Path.GetExtension(binaryUri.LocalPath));
            await AppUpdateService.DownloadVerifiedAsync(binaryUri, path, manifest.Sha256, progress, token).ConfigureAwait(false);
            return path;
        }

        /// <summary>
        /// The newest kept download matching the pattern, or null.
        /// </summary>
        public static string FindInterruptedDownload(string pattern)
        {
            if (!Directory.Exists(DownloadDirectory))
            {
                return null;
            }
            return new DirectoryInfo(DownloadDirectory).GetFiles(pattern)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => file.FullName)
                .FirstOrDefault();
        }

        public static void DiscardDownloads()
        {
            if (Directory.Exists(DownloadDirectory))
            {
                Directory.Delete(DownloadDirectory, true);
            }
        }

        private async Task<FirmwareUpdateCheckResult> CheckAsync(string manifestPath, string version, string language, CancellationToken token)
        {
            var result = new FirmwareUpdateCheckResult();
            try
            {
                result.CurrentVersion = Version.Parse(version);
                var manifest = await AppUpdateService.ReadManifestAsync<FirmwareUpdateManifest>(manifestPath, token).ConfigureAwait(false);
                result.LatestVersion = Version.Parse(manifest.VersionText);
                result.UpdateAvailable = result.LatestVersion > result.CurrentVersion;
                result.Notes = await AppUpdateService.ReadNotesAsync(language, manifest.NotesRuUrl, manifest.NotesEnUrl, token).ConfigureAwait(false);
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
    }
}
