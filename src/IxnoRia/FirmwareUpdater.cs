/*
 * Checks CHRONO and ABS Link application images against the flash and SRAM layout they must run
 * from, then writes them to the device's bootloader over HID. Validation reads the first two words
 * of the image and, for ABS Link, a manifest at a fixed offset. ProgramCoreAsync waits for the
 * bootloader, checks its status report, sends length and CRC, triggers the erase, streams the
 * image one byte per command, asks for verification and restarts the device. For ABS Link the
 * restarted firmware is then watched as a trial: it must report the expected version and state
 * steadily before it is confirmed, or it is sent back to the bootloader. Failures come back as a
 * FirmwareUpdateResult; cancellation arrives as an exception from the token checks and delays.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxnoRia.Device;

namespace IxnoRia
{
    internal static class FirmwareUpdater
    {
        /// <summary>
        /// CHRONO layout: 190 KB is 0x2F800 bytes, so SettingsPageStart is 0x08010000 + 0x2F800 =
        /// 0x0803F800, and a valid initial stack pointer lies in 0x20000000..0x20007FF0 inclusive.
        /// </summary>
        private const int MaximumApplicationSize = 190 * 1024;
        private const uint ApplicationStart = 0x08010000;
        private const uint SettingsPageStart = ApplicationStart + MaximumApplicationSize;
        private const uint SramStart = 0x20000000;
        private const uint SramEnd = SramStart + 0x7FF0;

        /// <summary>
        /// ABS Link layout: 47 KB is 0xBC00 bytes, and 0x08004000 + 0xBC00 = 0x0800FC00, which is
        /// exactly AbsLinkSettingsPageStart, so a maximum-size image ends at the settings page.
        /// </summary>
        private const int AbsLinkMaximumApplicationSize = 47 * 1024;
        private const uint AbsLinkApplicationStart = 0x08004000;
        private const uint AbsLinkSettingsPageStart = 0x0800FC00;
        private const uint AbsLinkSramEnd = SramStart + 0x4FF8;
        /// <summary>
        /// The manifest covers bytes 0x10C..0x11F, ending at 0x120 (288), which is why ABS Link
        /// images shorter than 288 bytes are rejected before it is read.
        /// </summary>
        private const int AbsLinkFirmwareManifestOffset = 0x10C;
        private const int AbsLinkFirmwareManifestSize = 0x14;
        private const uint AbsLinkFirmwareManifestMagic = 0x4C534241;
        private const ushort AbsLinkFirmwareManifestFormat = 1;
        private const ushort AbsLinkFirmwareManifestModel = 5;

        /// <summary>
        /// Accepts a file of 8 bytes to 190 KB whose first word lies between SramStart and SramEnd
        /// inclusive and whose second word is odd and, with bit 0 cleared, points into
        /// [ApplicationStart, SettingsPageStart). For example, a second word of 0x08010201 gives
        /// 0x08010200 and passes, while 0x08010200 fails the odd test.
        /// </summary>
        public static bool ValidateBinary(string path, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "The selected firmware file does not exist.";
                return false;
            }
            var firmware = File.ReadAllBytes(path);
            // Eight bytes are the minimum because both words below are read with BitConverter,
            // which would throw on a shorter array.
            if (firmware.Length < 8 || firmware.Length > MaximumApplicationSize)
            {
                error = "Select a CHRONO application image no larger than 190 KB.";
                return false;
            }
            var stackPointer = BitConverter.ToUInt32(firmware, 0);
            var resetVector = BitConverter.ToUInt32(firmware, 4);
            var resetAddress = resetVector & ~1U;
            if (stackPointer < SramStart || stackPointer > SramEnd
                || (resetVector & 1U) == 0
                || resetAddress < ApplicationStart || resetAddress >= SettingsPageStart)
            {
                error = "This is not a CHRONO application image for address 0x08010000.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole file and runs the full ABS Link check, discarding the parsed manifest,
        /// so only the verdict and message reach the caller.
        /// </summary>
        public static bool ValidateAbsLinkBinary(string path, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "The selected firmware file does not exist.";
                return false;
            }
            return ValidateAbsLinkBinary(File.ReadAllBytes(path), out _, out error);
        }

        /// <summary>
        /// Applies the vector checks with the smaller ABS Link SRAM and flash bounds, then reads
        /// the manifest fields at offsets 0, 4, 8, 12, 14 and 16..19 from 0x10C. On success the
        /// four version bytes are returned in image for the later bootloader and identity checks.
        /// </summary>
        private static bool ValidateAbsLinkBinary(byte[] firmware, out AbsLinkFirmwareImage image, out string error)
        {
            image = null;
            error = null;
            if (firmware == null || firmware.Length < AbsLinkFirmwareManifestOffset + AbsLinkFirmwareManifestSize
                || firmware.Length > AbsLinkMaximumApplicationSize)
            {
                error = "Select an ABS Link application image between 288 bytes and 47 KB.";
                return false;
            }

            var stackPointer = BitConverter.ToUInt32(firmware, 0);
            var resetVector = BitConverter.ToUInt32(firmware, 4);
            var resetAddress = resetVector & ~1U;
            // Besides the range check, the initial stack pointer must be 8-byte aligned:
            // 0x20004FF8 passes, while 0x20004FF4 fails the & 7 test.
            if (stackPointer < SramStart || stackPointer > AbsLinkSramEnd
                || (stackPointer & 7U) != 0 || (resetVector & 1U) == 0
                || resetAddress < AbsLinkApplicationStart || resetAddress >= AbsLinkSettingsPageStart)
            {
                error = "This is not an ABS Link application image for address 0x08004000.";
                return false;
            }
            var manifest = AbsLinkFirmwareManifestOffset;
            var magic = BitConverter.ToUInt32(firmware, manifest);
            var complement = BitConverter.ToUInt32(firmware, manifest + 4);
            var applicationStart = BitConverter.ToUInt32(firmware, manifest + 8);
            var format = BitConverter.ToUInt16(firmware, manifest + 12);
            var model = BitConverter.ToUInt16(firmware, manifest + 14);
            var firmwareMajor = firmware[manifest + 16];
            var firmwareSerial = firmware[manifest + 17];
            var minimumMajor = firmware[manifest + 18];
            var minimumSerial = firmware[manifest + 19];
            // The second manifest word must be the bitwise complement of the magic, so bytes that
            // merely match the magic are not taken as a manifest. The manifest must name the ABS
            // Link start address, format 1 and model 5, a nonzero firmware major, and a minimum
            // bootloader of at least 1.1.
            if (magic != AbsLinkFirmwareManifestMagic || complement != ~magic
                || applicationStart != AbsLinkApplicationStart || format != AbsLinkFirmwareManifestFormat
                || model != AbsLinkFirmwareManifestModel || firmwareMajor == 0
                || !VersionIsAtLeast(minimumMajor, minimumSerial, 1, 1))
            {
                error = "The BIN does not contain a compatible ABS Link firmware manifest.";
                return false;
            }
            image = new AbsLinkFirmwareImage
            {
                FirmwareMajor = firmwareMajor,
                FirmwareSerial = firmwareSerial,
                MinimumBootloaderMajor = minimumMajor,
                MinimumBootloaderSerial = minimumSerial
            };
            return true;
        }

        /// <summary>
        /// The CHRONO path runs the shared sequence with no image check of its own; the bytes go to
        /// the bootloader exactly as read.
        /// </summary>
        public static async Task<FirmwareUpdateResult> ProgramAsync(string firmwarePath, IProgress<int> progress, CancellationToken cancellationToken)
        {
            return await ProgramCoreAsync(firmwarePath, progress, cancellationToken, false).ConfigureAwait(false);
        }

        public static async Task<FirmwareUpdateResult> ProgramAbsLinkAsync(string firmwarePath, IProgress<int> progress, CancellationToken cancellationToken)
        {
            AbsLinkDevice.ForgetIncompatibleFirmware();
            return await ProgramCoreAsync(firmwarePath, progress, cancellationToken, true).ConfigureAwait(false);
        }

        /// <summary>
        /// ReadAllBytes is outside any try, so a missing or unreadable file throws rather than
        /// producing a result. Only the ABS Link path validates here; absLinkImage stays null on
        /// the CHRONO path and is read only inside absLink branches.
        /// </summary>
        private static async Task<FirmwareUpdateResult> ProgramCoreAsync(string firmwarePath, IProgress<int> progress, CancellationToken cancellationToken, bool absLink)
        {
            var firmware = File.ReadAllBytes(firmwarePath);
            AbsLinkFirmwareImage absLinkImage = null;
            if (absLink && !ValidateAbsLinkBinary(firmware, out absLinkImage, out var validationError))
            {
                return new FirmwareUpdateResult(false, validationError, string.Empty);
            }
            // The CRC is taken over exactly the bytes that will be streamed, so the bootloader's
            // check after command 0x3A compares like with like.
            var crc = CalculateCrc32(firmware);
            IFirmwareHidDevice loader = null;
            string status = string.Empty;
            string deviceName = absLink ? "ABS Link" : "CHRONO";
            // The bootloader is polled for up to 12 seconds at 200 ms intervals. ABS Link reports
            // 2% on every attempt so a progress display moves off zero while it waits.
            var deadline = DateTime.UtcNow.AddSeconds(12);
            while (loader == null && DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                loader = absLink ? (IFirmwareHidDevice)AbsLinkDevice.TryOpenBootloader(out status) : ChronoHidDevice.TryOpenBootloader(out status);
                if (absLink)
                {
                    progress?.Report(2);
                }
                if (loader == null) await Task.Delay(200, cancellationToken);
            }
            if (loader == null) return new FirmwareUpdateResult(false, deviceName + " Bootloader did not appear.", status);
            // Disposing the loader covers every return inside the block, including the refusals
            // before any erase.
            using (loader)
            {
                // Waits up to 5 seconds for BootloaderState to become non-negative; a disconnect
                // ends the wait early. Nothing has been erased yet.
                if (!await WaitForInitialReport(loader, 5, cancellationToken))
                {
                    return new FirmwareUpdateResult(false, "The bootloader was found, but did not return a status report. The application area was not erased.", "Bootloader state: " + loader.BootloaderState);
                }
                // The ABS Link bootloader must be idle (state 0), speak protocol 1, be at least
                // version 1.1 and meet the manifest's minimum. Example: bootloader 1.3 against a
                // required 2.0 fails because 1 < 2, and the application area is left intact.
                if (absLink)
                {
                    var absLinkLoader = (AbsLinkDevice)loader;
                    if (absLinkLoader.BootloaderState != 0)
                    {
                        return new FirmwareUpdateResult(false, "ABS Link Bootloader is not ready for a new transfer. Reconnect the USB cable and try again.", AbsLinkBootloaderDetails(absLinkLoader));
                    }
                    if (absLinkLoader.BootloaderProtocolVersion != AbsLinkDevice.CurrentBootloaderProtocolVersion
                        || !VersionIsAtLeast(
                            absLinkLoader.BootloaderVersionMajor,
                            absLinkLoader.BootloaderVersionSerial,
                            AbsLinkDevice.CurrentBootloaderVersionMajor, AbsLinkDevice.CurrentBootloaderVersionSerial))
                    {
                        return new FirmwareUpdateResult(false, "The ABS Link Bootloader protocol or version is not supported. The application area was not erased.", AbsLinkBootloaderDetails(absLinkLoader));
                    }
                    if (!VersionIsAtLeast(
                        absLinkLoader.BootloaderVersionMajor,
                        absLinkLoader.BootloaderVersionSerial,
                        absLinkImage.MinimumBootloaderMajor,
                        absLinkImage.MinimumBootloaderSerial))
                    {
                        return new FirmwareUpdateResult(false, "This firmware requires ABS Link Bootloader " + absLinkImage.MinimumBootloaderMajor + "." + absLinkImage.MinimumBootloaderSerial + " or newer. The application area was not erased.", AbsLinkBootloaderDetails(absLinkLoader));
                    }
                }
                if (absLink)
                {
                    progress?.Report(15);
                }
                // Length goes out as commands 0x30..0x33 and CRC as 0x34..0x37, low byte first;
                // 0x38 then starts the erase, and state 2 must appear within 12 seconds.
                // WaitForState gives up early on any error state of 0xE0 or above.
                SendUInt32(loader, 0x30, (uint)firmware.Length);
                SendUInt32(loader, 0x34, crc);
                loader.SendCommand(0x38, 0);
                if (!await WaitForState(loader, 2, 12, cancellationToken))
                    return new FirmwareUpdateResult(false, "The bootloader could not erase the application area.", "Bootloader state: " + loader.BootloaderState);
                var lastProgress = -1;
                // Each byte is its own command. On every 128th offset (0, 128, 256, ...) the error
                // state is checked and progress is taken from the bootloader's received count,
                // capped at the image length; an error after the last check is caught by the
                // verify wait below.
                for (var offset = 0; offset < firmware.Length; offset++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    loader.SendCommand(0x39, firmware[offset]);
                    if ((offset & 0x7F) != 0) continue;
                    if (loader.BootloaderState >= 0xE0)
                        return new FirmwareUpdateResult(false, "The bootloader reported a Flash programming error.", "Bootloader state: " + loader.BootloaderState);
                    var received = Math.Min(loader.BootloaderReceivedSize, firmware.Length);
                    // ABS Link progress is scaled into 15..98: with 24064 of 48128 bytes received,
                    // 15 + 24064 * 83 / 48128 = 15 + 41 = 56. The long multiply keeps the
                    // intermediate product wide, and only rising values are reported.
                    var percent = absLink
                        ? 15 + (int)(received * 83L / firmware.Length)
                        : (int)(received * 100L / firmware.Length);
                    if (progress != null && percent > lastProgress)
                    {
                        progress.Report(percent);
                        lastProgress = percent;
                    }
                }
                // Command 0x3A requests verification; state 3 within 5 seconds is the bootloader's
                // acceptance, and any other outcome reports the received count for diagnosis.
                loader.SendCommand(0x3A, 0);
                if (!await WaitForState(loader, 3, 5, cancellationToken))
                    return new FirmwareUpdateResult(false, "Firmware CRC or vector-table verification failed.", "Bootloader state: " + loader.BootloaderState + ", received: " + loader.BootloaderReceivedSize);
                if (progress != null) progress.Report(absLink ? 98 : 100);
                // Command 0x3B restarts the device. I/O and disposal errors from this send are
                // ignored, so a device that drops off while handling it still counts as a
                // successful transfer.
                try { loader.SendCommand(0x3B, 0); } catch (IOException) { } catch (ObjectDisposedException) { }
            }
            // For ABS Link the transfer alone is not success; the restarted firmware must pass the
            // trial and confirm.
            if (absLink)
            {
                return await ConfirmAbsLinkUpdateAsync(absLinkImage, progress, cancellationToken).ConfigureAwait(false);
            }
            return new FirmwareUpdateResult(true, "Firmware was transferred, verified, and the controller was restarted.", string.Empty);
        }

        /// <summary>
        /// Waits up to 8 seconds for the restarted application to open, requires a stable trial,
        /// sends confirmation command 0x2C, then watches up to 3 seconds for update state 2. A
        /// failed stability check, a disconnect, a wrong identity or a timeout sends the device
        /// back to the bootloader with command 0x20.
        /// </summary>
        private static async Task<FirmwareUpdateResult> ConfirmAbsLinkUpdateAsync(AbsLinkFirmwareImage image, IProgress<int> progress, CancellationToken token)
        {
            AbsLinkDevice application = null;
            string status = string.Empty;
            var appearanceDeadline = DateTime.UtcNow.AddSeconds(8);
            while (application == null && DateTime.UtcNow < appearanceDeadline)
            {
                token.ThrowIfCancellationRequested();
                application = AbsLinkDevice.TryOpen(out status);
                if (application == null) await Task.Delay(100, token);
            }
            if (application == null)
            {
                return new FirmwareUpdateResult(false, "The trial ABS Link firmware did not appear after restart.", status);
            }
            using (application)
            {
                var stabilityFailure = await WaitForStableTrialApplicationAsync(application, image, token).ConfigureAwait(false);
                if (stabilityFailure != null)
                {
                    ReturnAbsLinkToBootloader(application);
                    return stabilityFailure;
                }

                try { application.SendCommand(AbsLinkDevice.CommandConfirmUpdate, 0); }
                catch (IOException ex) { return new FirmwareUpdateResult(false, "The trial ABS Link firmware could not be confirmed.", ex.Message); }
                catch (ObjectDisposedException ex) { return new FirmwareUpdateResult(false, "The trial ABS Link firmware disconnected before confirmation.", ex.Message); }

                var confirmationDeadline = DateTime.UtcNow.AddSeconds(3);
                // Only reports whose sequence differs from the value read just after the
                // confirmation command are judged, so a state already cached when the command went
                // out is not taken as its answer.
                var lastSequence = application.ApplicationReportSequence;
                while (DateTime.UtcNow < confirmationDeadline)
                {
                    token.ThrowIfCancellationRequested();
                    if (!application.IsConnected) break;
                    var sequence = application.ApplicationReportSequence;
                    if (sequence != lastSequence)
                    {
                        lastSequence = sequence;
                        // The identity string is major.serial from the manifest bytes, for example
                        // 3.7, compared ordinally; a mismatch ends the wait as a failure.
                        if (!application.TryGetFirmwareVersion(out var confirmedIdentity)
                            || !string.Equals(confirmedIdentity,
                                image.FirmwareMajor + "." + image.FirmwareSerial,
                                StringComparison.Ordinal))
                        {
                            break;
                        }
                        if (application.ApplicationUpdateState == 2)
                        {
                            progress?.Report(100);
                            return new FirmwareUpdateResult(true, "Firmware was transferred, verified, started, and confirmed.", string.Empty);
                        }
                    }
                    await Task.Delay(25, token);
                }
                ReturnAbsLinkToBootloader(application);
                return new FirmwareUpdateResult(false, "ABS Link did not confirm the update journal. The device was returned to the bootloader for recovery.", "Application update state: " + application.ApplicationUpdateState);
            }
        }

        /// <summary>
        /// Returns null when the trial is stable and a failure result otherwise, within 7 seconds
        /// overall. Every new report must show the manifest version and update state 1; the first
        /// good report starts the stability clock, and success needs a later report at least 2
        /// seconds after it. With reports every 50 ms starting at 0.1 s, success comes at about 2.1
        /// s.
        /// </summary>
        private static async Task<FirmwareUpdateResult> WaitForStableTrialApplicationAsync(
            AbsLinkDevice application, AbsLinkFirmwareImage image, CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddSeconds(7);
            var stableSince = DateTime.MinValue;
            var lastReportAt = DateTime.UtcNow;
            // A sequence still at 0 counts as no report yet, so the 300 ms silence rule below
            // applies only once a report has been seen.
            long lastSequence = 0;
            var expectedVersion = image.FirmwareMajor + "." + image.FirmwareSerial;
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                if (!application.IsConnected)
                {
                    return new FirmwareUpdateResult(false, "The trial ABS Link firmware disconnected before confirmation.", string.Empty);
                }
                var sequence = application.ApplicationReportSequence;
                if (sequence != lastSequence)
                {
                    lastSequence = sequence;
                    lastReportAt = DateTime.UtcNow;
                    if (!application.TryGetFirmwareVersion(out var actualVersion)
                        || !string.Equals(actualVersion, expectedVersion, StringComparison.Ordinal)
                        || application.ApplicationUpdateState != 1)
                    {
                        return new FirmwareUpdateResult(false, "The trial ABS Link firmware returned an unexpected identity or update state.", "Expected version/state: " + expectedVersion + "/1; actual: " + (actualVersion ?? "unknown") + "/" + application.ApplicationUpdateState);
                    }
                    if (stableSince == DateTime.MinValue) stableSince = DateTime.UtcNow;
                    if ((DateTime.UtcNow - stableSince).TotalSeconds >= 2.0) return null;
                }
                else if (lastSequence > 0 && (DateTime.UtcNow - lastReportAt).TotalMilliseconds > 300)
                {
                    return new FirmwareUpdateResult(false, "The trial ABS Link firmware stopped sending status reports.", string.Empty);
                }
                await Task.Delay(25, token);
            }
            return new FirmwareUpdateResult(false, "The trial ABS Link firmware did not become stable in time.", string.Empty);
        }

        /// <summary>
        /// Send errors are swallowed so the caller's failure result is returned unchanged even when
        /// the device has already gone.
        /// </summary>
        private static void ReturnAbsLinkToBootloader(AbsLinkDevice application)
        {
            try { application.SendCommand(0x20, 0); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Major decides first and serial only on a tie: 2.0 &gt;= 1.9 is true, 1.0 &gt;= 1.1 is
        /// false.
        /// </summary>
        private static bool VersionIsAtLeast(int actualMajor, int actualSerial, int requiredMajor, int requiredSerial)
        {
            return actualMajor > requiredMajor
                   || actualMajor == requiredMajor && actualSerial >= requiredSerial;
        }

        private static string AbsLinkBootloaderDetails(AbsLinkDevice loader)
        {
            // The state is printed as two hex digits, such as 0x00 or 0xE1, to match the 0xE0
            // error threshold used elsewhere.
            return "Bootloader protocol/version/state: " + loader.BootloaderProtocolVersion + "/" + loader.BootloaderVersionMajor + "." + loader.BootloaderVersionSerial + "/0x" + loader.BootloaderState.ToString("X2") + "; application valid: " + loader.BootloaderApplicationValid + "; journal: " + loader.BootloaderJournalState;
        }

        private static async Task<bool> WaitForInitialReport(IFirmwareHidDevice device, int seconds, CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                if (!device.IsConnected) return false;
                if (device.BootloaderState >= 0) return true;
                await Task.Delay(50, token);
            }
            return false;
        }

        /// <summary>
        /// Splits value into four commands, low byte first: 0x0000BC00 with base 0x30 sends
        /// 0x30:00, 0x31:BC, 0x32:00, 0x33:00.
        /// </summary>
        private static void SendUInt32(IFirmwareHidDevice device, byte commandBase, uint value)
        {
            for (var index = 0; index < 4; index++)
            {
                device.SendCommand((byte)(commandBase + index), (byte)(value >> (index * 8)));
            }
        }

        /// <summary>
        /// Polls every 50 ms; any state of 0xE0 or above ends the wait at once with false rather
        /// than running out the timeout.
        /// </summary>
        private static async Task<bool> WaitForState(IFirmwareHidDevice device, int wanted, int seconds, CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                if (device.BootloaderState == wanted) return true;
                if (device.BootloaderState >= 0xE0) return false;
                await Task.Delay(50, token);
            }
            return false;
        }

        /// <summary>
        /// Reflected CRC-32 with polynomial 0xEDB88320, initial value all ones and final inversion,
        /// as used by zlib; the text 123456789 gives 0xCBF43926. The term 0 - (crc &amp; 1) is all
        /// ones when the low bit is set, which applies the polynomial without a branch.
        /// </summary>
        private static uint CalculateCrc32(byte[] data)
        {
            var crc = 0xFFFFFFFFU;
            foreach (var value in data)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc >> 1) ^ (0xEDB88320U & (0 - (crc & 1U)));
            }
            return ~crc;
        }

        /// <summary>
        /// Carries the manifest's version bytes from validation to the bootloader minimum check and
        /// to the identity compared during the trial.
        /// </summary>
        private sealed class AbsLinkFirmwareImage
        {
            public byte FirmwareMajor;
            public byte FirmwareSerial;
            public byte MinimumBootloaderMajor;
            public byte MinimumBootloaderSerial;
        }
    }
}
