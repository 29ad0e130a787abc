/*
 * Tests drive AppUpdateService and FirmwareUpdateService against a local site. UpdateSite writes
 * files into a temporary folder served by UpdateServer and points the update URL variable at it.
 * SettingsFolder redirects settings, so staged and downloaded files land in a throwaway folder.
 * The cases cover version comparison with notes in the requested language, staging a hash-checked
 * zip package, finding and discarding firmware downloads, and failures from a missing field, a
 * stopped server or an unset URL. Environment variables are process-wide, so the class joins the
 * non-parallel "Settings folder" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxnoRia.Infrastructure;
using IxnoRia.Tests.Stubs;
using Xunit;

namespace IxnoRia.Tests
{
    [Collection("Settings folder")]
    public sealed class UpdateServiceTests
    {
        [Fact]
        public async Task AppCheckFindsNewerVersionWithNotesOfTheLanguageAndNoneWhenCurrent()
        {
            using (new SettingsFolder())
            using (var site = new UpdateSite())
            {
                site.Put("app/notes_ru.txt", "Исправления");
                site.Put("app/notes_en.txt", "Fixes");
                // Only the manifest and notes exist; checking for an update does not fetch
                // setup.exe.
                site.Put("app/manifest.json", "{\"version\":\"1.0.1\",\"packageUrl\":\"app/setup.exe\",\"sha256\":\"00\",\"notesRuUrl\":\"app/notes_ru.txt\",\"notesEnUrl\":\"app/notes_en.txt\"}");

                // The test assembly is version 1.0.0.0.
                var newer = await new AppUpdateService().CheckAsync("ru", CancellationToken.None);
                Assert.True(newer.Succeeded, newer.ErrorMessage);
                Assert.True(newer.UpdateAvailable);
                Assert.Equal("1.0.1", newer.LatestVersion.ToString(3));
                // Asking with "ru" selects notesRuUrl.
                Assert.Equal("Исправления", newer.Notes);

                // A two-part version gains a third part and is not newer than 1.0.0.0.
                site.Put("app/manifest.json", "{\"version\":\"1.0\",\"packageUrl\":\"app/setup.exe\",\"sha256\":\"00\",\"notesEnUrl\":\"app/notes_en.txt\"}");
                var current = await new AppUpdateService().CheckAsync("en", CancellationToken.None);
                Assert.True(current.Succeeded, current.ErrorMessage);
                Assert.False(current.UpdateAvailable);
                Assert.Equal("1.0.0", current.LatestVersion.ToString(3));
                Assert.Equal("Fixes", current.Notes);
            }
        }

        [Fact]
        public async Task PrepareAsyncStagesAVerifiedPackageAndRefusesAWrongSha256()
        {
            using (var folder = new SettingsFolder())
            using (var site = new UpdateSite())
            {
                byte[] package;
                using (var buffer = new MemoryStream())
                {
                    // The writer and the archive must both be disposed before ToArray, because
                    // ZipArchive writes its central directory on dispose.
                    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
                    using (var entry = new StreamWriter(zip.CreateEntry("setup.exe").Open()))
                    {
                        entry.Write("installer");
                    }
                    package = buffer.ToArray();
                }
                site.Put("app/package.zip", package);
                // The hash matches the package, and executable names the zip entry to launch after
                // extraction.
                site.Put("app/manifest.json", "{\"version\":\"2.0.0\",\"packageUrl\":\"app/package.zip\",\"sha256\":\"" + Sha256(package) + "\",\"executable\":\"setup.exe\"}");
                var service = new AppUpdateService();
                var progress = new RecordingProgress();

                // PrepareAsync is given the check result, and the staging folder must fall under
                // the redirected settings folder's "AppUpdate".
                var prepared = await service.PrepareAsync(await service.CheckAsync("en", CancellationToken.None), progress, CancellationToken.None);

                Assert.StartsWith(folder.PathOf("AppUpdate"), prepared.StagingDirectory);
                Assert.Equal(Path.Combine(prepared.StagingDirectory, "setup.exe"), prepared.LaunchExecutable);
                Assert.Equal("installer", File.ReadAllText(prepared.LaunchExecutable));
                // The final progress report is expected to be 100.
                Assert.Equal(100, progress.Values[progress.Values.Count - 1]);

                // The hash of a single zero byte cannot match the zip, so preparing fails with
                // InvalidDataException and the staging folder must hold no files afterwards.
                site.Put("app/manifest.json", "{\"version\":\"2.0.0\",\"packageUrl\":\"app/package.zip\",\"sha256\":\"" + Sha256(new byte[1]) + "\",\"executable\":\"setup.exe\"}");
                var check = await service.CheckAsync("en", CancellationToken.None);
                await Assert.ThrowsAsync<InvalidDataException>(() => service.PrepareAsync(check, null, CancellationToken.None));
                Assert.Empty(Directory.GetFiles(prepared.StagingDirectory));
            }
        }

        [Fact]
        public async Task FirmwareDownloadIsFoundForRecoveryUntilDiscarded()
        {
            using (new SettingsFolder())
            using (var site = new UpdateSite())
            {
                var image = Encoding.ASCII.GetBytes("@4400\n31 40 00 24\nq\n");
                site.Put("firmware/m2/image.txt", image);
                site.Put("firmware/m2/manifest.json", "{\"device\":\"M2\",\"version\":\"1.2.3.05\",\"binaryUrl\":\"firmware/m2/image.txt\",\"sha256\":\"" + Sha256(image) + "\"}");
                var service = new FirmwareUpdateService();

                var check = await service.CheckM2Async("1.2.3.04", "en", CancellationToken.None);
                Assert.True(check.Succeeded, check.ErrorMessage);
                Assert.True(check.UpdateAvailable);
                var path = await service.DownloadAsync(check, null, CancellationToken.None);

                Assert.Equal(image, File.ReadAllBytes(path));
                // The pattern picks which kind of leftover download to find: "*.txt" finds this
                // image, and the ABSLINK pattern finds nothing.
                Assert.Equal(path, FirmwareUpdateService.FindInterruptedDownload("*.txt"));
                Assert.Null(FirmwareUpdateService.FindInterruptedDownload("ABSLINK_*.bin"));
                // After discarding, the file is gone and the same search returns null.
                FirmwareUpdateService.DiscardDownloads();
                Assert.False(File.Exists(path));
                Assert.Null(FirmwareUpdateService.FindInterruptedDownload("*.txt"));
            }
        }

        [Fact]
        public async Task MissingFieldUnsetAndUnreachableServerGiveFailedResults()
        {
            using (new SettingsFolder())
            {
                using (var site = new UpdateSite())
                {
                    // This manifest has no sha256, which alone is enough for the check to fail
                    // with a message.
                    site.Put("firmware/abslink/manifest.json", "{\"device\":\"ABSLINK\",\"version\":\"1.5\",\"binaryUrl\":\"firmware/abslink/a.bin\"}");
                    var missingField = await new FirmwareUpdateService().CheckAbsLinkAsync("1.4", "en", CancellationToken.None);
                    Assert.False(missingField.Succeeded);
                    Assert.False(missingField.UpdateAvailable);
                    Assert.NotNull(missingField.ErrorMessage);

                    // Once the server is gone its address refuses connections.
                    site.StopServer();
                    var unreachable = await new AppUpdateService().CheckAsync("en", CancellationToken.None);
                    Assert.False(unreachable.Succeeded);
                    Assert.NotNull(unreachable.ErrorMessage);
                }

                // Disposing UpdateSite cleared the variable, so the error names the variable that
                // needs setting.
                var unset = await new FirmwareUpdateService().CheckChronoAsync("1.0.0.01", "en", CancellationToken.None);
                Assert.False(unset.Succeeded);
                Assert.Contains(AppUpdateService.UpdateUrlVariable, unset.ErrorMessage);
            }
        }

        /// <summary>
        /// Gives the lowercase hex digest without dashes, as the manifests carry it.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            using (var hash = SHA256.Create())
            {
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>Records reports as they come, on the reporting thread.</summary>
        private sealed class RecordingProgress : IProgress<int>
        {
            public readonly List<int> Values = new List<int>();

            public void Report(int value) => Values.Add(value);
        }

        /// <summary>
        /// A folder served by the stand-in server, with JALVOTOR_UPDATE_URL pointing at it until
        /// disposed.
        /// </summary>
        private sealed class UpdateSite : IDisposable
        {
            private readonly string _root = Path.Combine(Path.GetTempPath(), "jalvotor-site-" + Guid.NewGuid().ToString("N"));
            private readonly UpdateServer _server;

            public UpdateSite()
            {
                Directory.CreateDirectory(_root);
                _server = new UpdateServer(_root);
                // The variable is set only once the server exists, since its base address comes
                // from the server.
                Environment.SetEnvironmentVariable(AppUpdateService.UpdateUrlVariable, _server.BaseAddress);
            }

            public void Put(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

            /// <summary>
            /// Creates any subfolders first, so nested paths such as "app/manifest.json" work;
            /// writing again to the same path replaces the file.
            /// </summary>
            public void Put(string path, byte[] bytes)
            {
                var full = Path.Combine(_root, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, bytes);
            }

            public void StopServer() => _server.Dispose();

            public void Dispose()
            {
                _server.Dispose();
                // Clearing the variable lets later checks exercise the unset case.
                Environment.SetEnvironmentVariable(AppUpdateService.UpdateUrlVariable, null);
                Directory.Delete(_root, true);
            }
        }
    }
}
