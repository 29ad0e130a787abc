/*
 * Checks a TI-TXT firmware file and drives the whole M2 update through BslUsbConnection, reporting
 * progress from 2 to 100 and returning a FirmwareUpdateResult with a stage log. ProgramAsync
 * validates the file and parses both it and the embedded RAM BSL into sorted address-to-byte maps.
 * A first connection to the controller's bootloader erases the device and loads and starts the RAM
 * BSL; after the device enumerates again, a second connection erases the Info segments, writes the
 * image, verifies it and may jump to it. BuildRuns cuts a sorted map into contiguous runs, which
 * both writing and CRC verification walk in address order. After validation every failure is
 * returned as a result rather than thrown; only cancellation propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IxnoRia.Device
{
    /// <summary>
    /// Outcome handed back to the caller; Message and Log are never null. RestartUsb is set when
    /// the bootloader never appeared, and when a verified image without the migration marker is
    /// left to start on reconnect.
    /// </summary>
    internal sealed class FirmwareUpdateResult
    {
        public FirmwareUpdateResult(bool succeeded, string message, string log, bool restartUsb = false)
        {
            Succeeded = succeeded;
            Message = message ?? string.Empty;
            Log = log ?? string.Empty;
            RestartUsb = restartUsb;
        }

        public bool Succeeded { get; private set; }
        public string Message { get; private set; }
        public string Log { get; private set; }
        public bool RestartUsb { get; private set; }
    }

    /// <summary>
    /// M2 firmware update over the controller's own USB BSL:
    ///   1. erase Flash with a wrong password,
    ///   2. unlock, load the RAM BSL and start it,
    ///   3. reconnect to the RAM BSL and unlock it again,
    ///   4. toggle the Info Flash lock, then erase the Info segments,
    ///   5. write the firmware, holding the vector table back as the last writes,
    ///   6. compare the CRCs against the image.
    /// The caller confirms the decision before calling this.
    /// </summary>
    internal static class M2FirmwareUpdater
    {
        /// <summary>
        /// Bounds for user firmware: ReadTiTxt rejects any byte outside 0x4400 to 0x243FF, and
        /// ReadApplicationEntry rejects a reset vector below 0x4400.
        /// </summary>
        private const uint ApplicationStart = 0x4400;
        private const uint ApplicationEnd = 0x243FF;
        private const uint LegacyMigrationExitAddress = 0x4400;
        /// <summary>
        /// When these four bytes sit at LegacyMigrationMarkerAddress, the image is started directly
        /// at the end of the update; a source on the older protocol requires them.
        /// </summary>
        private static readonly byte[] LegacyMigrationMarker = { (byte)'L', (byte)'B', (byte)'2', (byte)'M' };
        private const uint LegacyMigrationMarkerAddress = 0x443C;
        /// <summary>
        /// Bytes from 0xFFE0 to 0xFFFF are split off as the vector table and written after
        /// everything else; 0xFFFE and 0xFFFF hold the reset vector.
        /// </summary>
        private const uint PasswordStart = 0xFFE0;
        private const uint PasswordEnd = 0xFFFF;
        /// <summary>
        /// Largest range per CRC request, well within the command's 16-bit length.
        /// </summary>
        private const int ChunkSize = 0x1000;
        /// <summary>
        /// The 30-second wait for the bootloader is mapped onto progress values 2 to 14.
        /// </summary>
        private const int BootloaderWaitSeconds = 30;
        private const int BootloaderWaitProgressStart = 2;
        private const int BootloaderWaitProgressEnd = 14;
        private const string RamBslResource = "/Jalvotor;component/Resources/M2Bsl/RAM_BSL_00.08.09.39.txt";
        private const uint RamBslEntryAddress = 0x2504;
        // The largest data payload of one report.
        private const int BlockSize = 58;
        /// <summary>
        /// Erase and unlock are each tried up to five times, 200 ms apart; the same interval paces
        /// the presence polling.
        /// </summary>
        private const int ExchangeAttempts = 5;
        private const int ExchangeRetryMilliseconds = 200;
        /// <summary>
        /// Opening a present bootloader is retried every 200 ms for up to 20 seconds.
        /// </summary>
        private const int OpenTimeoutSeconds = 20;
        private const int OpenRetryMilliseconds = 200;

        /// <summary>
        /// Returns true only when the file parses as a complete TI-TXT image within application
        /// Flash, holds at least 1024 bytes and has both reset-vector bytes pointing into range.
        /// Any exception, including hex parse errors from ParseTiTxt, becomes the error text
        /// instead of propagating.
        /// </summary>
        public static bool ValidateTiTxt(string path, out string error)
        {
            error = null;
            try
            {
                SortedDictionary<uint, byte> image = ReadTiTxt(path);
                if (image.Count < 1024)
                {
                    throw new InvalidDataException("The selected M2 firmware image is too small.");
                }

                if (!image.ContainsKey(0xFFFE) || !image.ContainsKey(0xFFFF))
                {
                    throw new InvalidDataException("The M2 firmware image has no reset vector.");
                }

                // Called for its range check only; it throws when the vector lies outside
                // application Flash.
                ReadApplicationEntry(image);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns a result for every failure except cancellation, which is rethrown. When
        /// sourceUsesModernProtocol is false the image must carry the migration marker, and the
        /// device is then started at 0x4400 rather than at the reset vector.
        /// </summary>
        public static async Task<FirmwareUpdateResult> ProgramAsync(string firmwarePath,
            IProgress<int> progress, Action onBootloaderNotAppearing, CancellationToken cancellationToken,
            bool sourceUsesModernProtocol)
        {
            string validationError;
            if (!ValidateTiTxt(firmwarePath, out validationError))
            {
                return new FirmwareUpdateResult(false, validationError, string.Empty);
            }

            SortedDictionary<uint, byte> image = ReadTiTxt(firmwarePath);
            SortedDictionary<uint, byte> ramBsl;
            try
            {
                // The RAM BSL comes from the application's resources, with the full 16-bit address
                // range allowed, unlike user firmware.
                ramBsl = ReadRamBsl();
            }
            catch (Exception error)
            {
                return new FirmwareUpdateResult(false,
                    "The built-in Texas Instruments RAM BSL image could not be read: " + error.Message,
                    string.Empty);
            }
            uint applicationEntry = ReadApplicationEntry(image);
            if (!sourceUsesModernProtocol)
            {
                try
                {
                    ValidateLegacyMigrationExit(image);
                }
                catch (Exception migrationError)
                {
                    return new FirmwareUpdateResult(false, migrationError.Message, string.Empty);
                }
            }

            StringBuilder completeLog = new StringBuilder();
            try
            {
                if (progress != null)
                {
                    progress.Report(BootloaderWaitProgressStart);
                }

                // With a callback supplied this wait does not time out. After 30 s it calls the
                // callback once and keeps polling, so it ends only when the device appears or the
                // token is cancelled.
                if (!await WaitForBootloaderAsync(progress, onBootloaderNotAppearing, cancellationToken).ConfigureAwait(false))
                {
                    AppendLog(completeLog, "Bootloader", "The controller never enumerated as a USB BSL device.");
                    return new FirmwareUpdateResult(false, "The M2 USB BSL did not appear.",
                        completeLog.ToString(), restartUsb: true);
                }

                // Opening can take a moment after the device appears, so report progress before
                // the first transfer to keep the bar moving.
                if (progress != null)
                {
                    progress.Report(15);
                }

                // First session, with the controller's own bootloader; the using block closes it
                // before the device enumerates again as the RAM BSL.
                using (BslUsbConnection firmwareBsl = await OpenBootloaderAsync(completeLog, cancellationToken).ConfigureAwait(false))
                {
                    if (firmwareBsl == null)
                    {
                        return Failure("The M2 USB BSL could not be opened.", completeLog);
                    }

                    BslResult erased = await EraseWithRetriesAsync(firmwareBsl, cancellationToken).ConfigureAwait(false);
                    // The erase counts as done only when the controller answers PasswordError; a
                    // success or any other answer means the erase was not confirmed.
                    if (erased.Succeeded || erased.Message != BslMessage.PasswordError)
                    {
                        AppendLog(completeLog, "Mass erase", Describe(erased));
                        AppendTransportError(completeLog, firmwareBsl);
                        return Failure("The M2 memory could not be erased.", completeLog);
                    }

                    // Commands right after the erase may still be refused, so the unlock is retried.
                    BslResult firmwareUnlock = await UnlockWithRetriesAsync(firmwareBsl, cancellationToken).ConfigureAwait(false);
                    if (!firmwareUnlock.Succeeded)
                    {
                        AppendLog(completeLog, "Unlock", Describe(firmwareUnlock));
                        AppendTransportError(completeLog, firmwareBsl);
                        return Failure("The M2 USB BSL stayed locked.", completeLog);
                    }

                    if (progress != null)
                    {
                        progress.Report(20);
                    }

                    // The RAM BSL goes into device memory through fast writes, with no progress
                    // reports and no CRC check; a failed write leaves this connection faulted.
                    if (!await WriteImageAsync(firmwareBsl, ramBsl, null, 0, 0, cancellationToken).ConfigureAwait(false))
                    {
                        AppendLog(completeLog, "RAM BSL", "Transfer failed.");
                        return Failure("The RAM USB BSL could not be loaded.", completeLog);
                    }

                    // Starts the loaded RAM BSL at its entry point. The result is not inspected;
                    // the only sign that it worked is the device reappearing below.
                    await firmwareBsl.LoadProgramCounterAsync(RamBslEntryAddress, cancellationToken).ConfigureAwait(false);
                }

                // A fixed pause before polling, then a wait without a callback, which gives up
                // after 30 seconds.
                await Task.Delay(3000, cancellationToken).ConfigureAwait(false);
                if (!await WaitForBootloaderAsync(null, null, cancellationToken).ConfigureAwait(false))
                {
                    return Failure("The RAM USB BSL did not appear.", completeLog);
                }

                if (progress != null)
                {
                    progress.Report(25);
                }

                // Second session, with the RAM BSL loaded above; it has to be unlocked again
                // before any other command.
                using (BslUsbConnection ramBslConnection = await OpenBootloaderAsync(completeLog, cancellationToken).ConfigureAwait(false))
                {
                    if (ramBslConnection == null)
                    {
                        return Failure("The RAM USB BSL could not be opened.", completeLog);
                    }

                    BslResult ramUnlock = await UnlockWithRetriesAsync(ramBslConnection, cancellationToken).ConfigureAwait(false);
                    if (!ramUnlock.Succeeded)
                    {
                        AppendLog(completeLog, "Unlock", Describe(ramUnlock));
                        AppendTransportError(completeLog, ramBslConnection);
                        return Failure("The RAM USB BSL stayed locked.", completeLog);
                    }

                    // The Info Flash segments, erased once the lock is toggled.
                    uint[] settingsSegments = { 0x1800, 0x1880, 0x1900 };
                    // The toggle's reply is not checked; only the three segment erases decide
                    // whether this step fails.
                    await ramBslConnection.ToggleInfoLockAsync(cancellationToken).ConfigureAwait(false);
                    for (int index = 0; index < settingsSegments.Length; ++index)
                    {
                        BslResult erasedSegment = await ramBslConnection.EraseSegmentAsync(settingsSegments[index], cancellationToken).ConfigureAwait(false);
                        if (!erasedSegment.Succeeded)
                        {
                            AppendLog(completeLog, "Info erase", Describe(erasedSegment));
                            return Failure("M2 settings memory could not be erased.", completeLog);
                        }

                        if (progress != null)
                        {
                            // Reports progress 28, 29 and 30 for the three segments.
                            progress.Report(28 + index);
                        }
                    }

                    // The vector table is written last, after the rest of the image.
                    SortedDictionary<uint, byte> rest = new SortedDictionary<uint, byte>();
                    SortedDictionary<uint, byte> vectors = new SortedDictionary<uint, byte>();
                    // Splits by address: 0xFFE0 to 0xFFFF go into vectors and everything else into
                    // rest, so the two writes below cover the whole image exactly once.
                    foreach (KeyValuePair<uint, byte> entry in image)
                    {
                        if (entry.Key >= PasswordStart && entry.Key <= PasswordEnd)
                        {
                            vectors[entry.Key] = entry.Value;
                        }
                        else
                        {
                            rest[entry.Key] = entry.Value;
                        }
                    }

                    // Progress runs from 32 to 92 for the body, then from 92 to 96 for the
                    // vectors.
                    if (!await WriteImageAsync(ramBslConnection, rest, progress, 32, 60, cancellationToken).ConfigureAwait(false))
                    {
                        AppendTransportError(completeLog, ramBslConnection);
                        return Failure("M2 firmware programming failed.", completeLog);
                    }

                    if (!await WriteImageAsync(ramBslConnection, vectors, progress, 92, 4, cancellationToken).ConfigureAwait(false))
                    {
                        return Failure("M2 interrupt vectors could not be written.", completeLog);
                    }

                    // Reads back CRCs over the whole image, vectors included, in the same RAM BSL
                    // session that wrote it.
                    string verificationError = await VerifyAsync(ramBslConnection, image, cancellationToken).ConfigureAwait(false);
                    if (verificationError != null)
                    {
                        AppendLog(completeLog, "Verification", verificationError);
                        // No jump is made after a failed check, so the message asks for a
                        // reconnect instead.
                        return new FirmwareUpdateResult(false,
                            "The firmware was written, but its checksum could not be confirmed. " +
                            "Reconnect the USB cable to start the controller.", completeLog.ToString());
                    }

                    // Without the marker the device is not started from here; success is returned
                    // with RestartUsb set and a message asking for a reconnect.
                    if (!HasLegacyMigrationExit(image))
                    {
                        if (progress != null)
                        {
                            progress.Report(100);
                        }

                        return new FirmwareUpdateResult(true,
                            "M2 firmware was programmed and verified successfully. " +
                            "Reconnect the USB cable to start the controller.", completeLog.ToString(), true);
                    }

                    // Images carrying the migration marker are started directly.
                    uint startAddress = sourceUsesModernProtocol ? applicationEntry : LegacyMigrationExitAddress;
                    // A legacy source always reaches this point, because
                    // ValidateLegacyMigrationExit already rejected images without the marker. A
                    // legacy source jumps to 0x4400 and a modern one to the image's reset vector.
                    // No reply is read, and the using block closes the connection.
                    await ramBslConnection.LoadProgramCounterAsync(startAddress, cancellationToken).ConfigureAwait(false);
                }

                if (progress != null)
                {
                    progress.Report(100);
                }

                return new FirmwareUpdateResult(true, "M2 firmware was programmed and verified successfully.",
                    completeLog.ToString());
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any stage is rethrown unchanged; every other exception becomes
                // a failed result that carries the log gathered so far.
                throw;
            }
            catch (Exception error)
            {
                return new FirmwareUpdateResult(false, error.Message, completeLog.ToString());
            }
        }

        /// <summary>
        /// Polls for the bootloader every 200 ms. Progress example: after 15 of 30 seconds the
        /// fraction is 0.5, and 2 + 0.5 × 12 reports 8.
        /// </summary>
        private static async Task<bool> WaitForBootloaderAsync(IProgress<int> progress, Action onNotAppearing,
            CancellationToken cancellationToken)
        {
            DateTime start = DateTime.UtcNow;
            TimeSpan timeout = TimeSpan.FromSeconds(BootloaderWaitSeconds);
            bool reported = false;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (BslUsbConnection.IsPresent())
                {
                    return true;
                }

                TimeSpan elapsed = DateTime.UtcNow - start;
                // Past the timeout, a wait without a callback fails. With a callback, the callback
                // runs once and polling continues indefinitely, with no further progress reports.
                if (elapsed >= timeout)
                {
                    if (onNotAppearing == null)
                    {
                        return false;
                    }

                    if (!reported)
                    {
                        reported = true;
                        onNotAppearing();
                    }
                }
                else if (progress != null)
                {
                    double fraction = elapsed.TotalMilliseconds / timeout.TotalMilliseconds;
                    int span = BootloaderWaitProgressEnd - BootloaderWaitProgressStart;
                    progress.Report(BootloaderWaitProgressStart + (int)(Math.Min(1.0, fraction) * span));
                }

                await Task.Delay(ExchangeRetryMilliseconds, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the first success or, after five failed attempts, the last failure; with
        /// ExchangeAttempts above zero the result is never null.
        /// </summary>
        private static async Task<BslResult> UnlockWithRetriesAsync(BslUsbConnection bsl, CancellationToken cancellationToken)
        {
            BslResult result = null;
            for (int attempt = 0; attempt < ExchangeAttempts; ++attempt)
            {
                cancellationToken.ThrowIfCancellationRequested();
                result = await bsl.UnlockAsync(cancellationToken).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    return result;
                }

                await Task.Delay(ExchangeRetryMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Like UnlockWithRetriesAsync with the goal reversed: it stops on the first PasswordError
        /// reply, the expected answer to the wrong password, and otherwise returns the last reply
        /// after five tries.
        /// </summary>
        private static async Task<BslResult> EraseWithRetriesAsync(BslUsbConnection bsl, CancellationToken cancellationToken)
        {
            BslResult result = null;
            for (int attempt = 0; attempt < ExchangeAttempts; ++attempt)
            {
                cancellationToken.ThrowIfCancellationRequested();
                result = await bsl.SendWrongPasswordAsync(cancellationToken).ConfigureAwait(false);
                if (!result.Succeeded && result.Message == BslMessage.PasswordError)
                {
                    return result;
                }

                await Task.Delay(ExchangeRetryMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            return result;
        }

        private static void AppendTransportError(StringBuilder log, BslUsbConnection bsl)
        {
            if (bsl == null || string.IsNullOrEmpty(bsl.LastTransportError))
            {
                return;
            }

            AppendLog(log, "Transport", bsl.LastTransportError);
        }

        /// <summary>
        /// Tries at least once, then every 200 ms until 20 s have passed. On failure the last
        /// status from TryOpen is logged under Open and null is returned; cancellation during the
        /// delay throws.
        /// </summary>
        private static async Task<BslUsbConnection> OpenBootloaderAsync(StringBuilder log,
            CancellationToken cancellationToken)
        {
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(OpenTimeoutSeconds);
            string lastStatus = null;
            while (true)
            {
                BslUsbConnection connection = BslUsbConnection.TryOpen(out lastStatus);
                if (connection != null)
                {
                    return connection;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    break;
                }

                await Task.Delay(OpenRetryMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            AppendLog(log, "Open", lastStatus);
            return null;
        }

        /// <summary>
        /// Sends each contiguous run in 58-byte blocks, addressed as run start plus offset, and
        /// stops at the first failed write. Fast writes get no reply, so true only means every
        /// block left the host; VerifyAsync confirms the contents.
        /// </summary>
        private static async Task<bool> WriteImageAsync(BslUsbConnection bsl, SortedDictionary<uint, byte> image,
            IProgress<int> progress, int progressStart, int progressSpan, CancellationToken cancellationToken)
        {
            List<KeyValuePair<uint, byte[]>> runs = BuildRuns(image);
            // Max keeps the divisor at least 1 when the image is empty.
            int total = Math.Max(1, image.Count);
            int written = 0;
            foreach (KeyValuePair<uint, byte[]> run in runs)
            {
                int offset = 0;
                while (offset < run.Value.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int length = Math.Min(BlockSize, run.Value.Length - offset);
                    BslResult result = await bsl.WriteBlockFastAsync(run.Key + (uint)offset,
                        run.Value, offset, length, cancellationToken).ConfigureAwait(false);
                    if (!result.Succeeded)
                    {
                        return false;
                    }

                    written += length;
                    if (progress != null && progressSpan > 0)
                    {
                        // The long cast keeps written × span from overflowing. Example: 5000 of
                        // 10000 bytes with start 32 and span 60 reports 32 + 30 = 62.
                        progress.Report(progressStart + (int)((long)written * progressSpan / total));
                    }

                    offset += BlockSize;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns the sorted map into runs of consecutive addresses, relying on SortedDictionary's
        /// ascending key order. Keys 0x4400, 0x4401 and 0x4403 give a two-byte run at 0x4400 and a
        /// one-byte run at 0x4403; an empty map gives no runs.
        /// </summary>
        private static List<KeyValuePair<uint, byte[]>> BuildRuns(SortedDictionary<uint, byte> image)
        {
            List<KeyValuePair<uint, byte[]>> runs = new List<KeyValuePair<uint, byte[]>>();
            List<byte> current = new List<byte>();
            uint currentStart = 0;
            uint previous = 0;
            bool first = true;
            foreach (KeyValuePair<uint, byte> entry in image)
            {
                if (first)
                {
                    currentStart = entry.Key;
                    first = false;
                }
                else if (entry.Key != previous + 1)
                {
                    // A gap in the addresses closes the current run and starts a new one at this
                    // key.
                    runs.Add(new KeyValuePair<uint, byte[]>(currentStart, current.ToArray()));
                    current = new List<byte>();
                    currentStart = entry.Key;
                }

                current.Add(entry.Value);
                previous = entry.Key;
            }

            if (current.Count != 0)
            {
                runs.Add(new KeyValuePair<uint, byte[]>(currentStart, current.ToArray()));
            }

            return runs;
        }

        /// <summary>
        /// Returns null when every chunk matches, otherwise a message naming the first failing
        /// address. A 10000-byte run is checked as chunks of 4096, 4096 and 1808 bytes, at the run
        /// start and 0x1000 and 0x2000 past it.
        /// </summary>
        private static async Task<string> VerifyAsync(BslUsbConnection bsl, SortedDictionary<uint, byte> image,
            CancellationToken cancellationToken)
        {
            foreach (KeyValuePair<uint, byte[]> run in BuildRuns(image))
            {
                // The CRC command carries a 16-bit length, so long runs are checked in chunks.
                for (int offset = 0; offset < run.Value.Length; offset += ChunkSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int length = Math.Min(ChunkSize, run.Value.Length - offset);
                    uint address = run.Key + (uint)offset;
                    byte[] chunk = new byte[length];
                    Buffer.BlockCopy(run.Value, offset, chunk, 0, length);
                    ushort? deviceCrc = await bsl.ReadCrcAsync(address, length, cancellationToken).ConfigureAwait(false);
                    // A faulted connection also lands here, since ReadCrcAsync turns NoAnswer into
                    // null.
                    if (!deviceCrc.HasValue)
                    {
                        return "The controller did not return a checksum for 0x" + address.ToString("X5") + ".";
                    }

                    ushort expected = CalculateCrcCcitt(chunk);
                    if (deviceCrc.Value != expected)
                    {
                        return "Checksum mismatch at 0x" + address.ToString("X5") + ": controller reported 0x" +
                            deviceCrc.Value.ToString("X4") + ", expected 0x" + expected.ToString("X4") + ".";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// CRC-CCITT with polynomial 0x1021 and initial value 0xFFFF, most significant bit first,
        /// with no reflection or final XOR. It has to match the controller's calculation for the
        /// comparison in VerifyAsync to pass.
        /// </summary>
        private static ushort CalculateCrcCcitt(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte datum in data)
            {
                crc = (ushort)(crc ^ (datum << 8));
                for (int bit = 0; bit < 8; ++bit)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }

        /// <summary>
        /// Log text for one reply: Success, or the BslMessage value of the failure.
        /// </summary>
        private static string Describe(BslResult result)
        {
            return result.Succeeded ? "Success" : "The controller answered: " + result.Message + ".";
        }

        /// <summary>
        /// Loads the embedded RAM BSL text as a WPF resource and parses it with any address up to
        /// 0xFFFF allowed. A null resource throws, and ProgramAsync turns that into a failed
        /// result.
        /// </summary>
        private static SortedDictionary<uint, byte> ReadRamBsl()
        {
            System.Windows.Resources.StreamResourceInfo resource =
                Application.GetResourceStream(new Uri(RamBslResource, UriKind.Relative));
            if (resource == null)
            {
                throw new InvalidDataException("The RAM BSL image is missing from the application.");
            }

            List<string> lines = new List<string>();
            using (Stream stream = resource.Stream)
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            return ParseTiTxt(lines, 0, 0xFFFF);
        }

        private static uint ReadApplicationEntry(SortedDictionary<uint, byte> image)
        {
            byte low;
            byte high;
            if (!image.TryGetValue(0xFFFE, out low) || !image.TryGetValue(0xFFFF, out high))
            {
                throw new InvalidDataException("The M2 firmware image has no reset vector.");
            }

            // Little-endian from 0xFFFE and 0xFFFF: bytes 0x00 and 0x44 give 0x4400, the lowest
            // entry accepted.
            uint address = (uint)low + ((uint)high << 8);
            if (address < ApplicationStart || address > 0xFFFF)
            {
                throw new InvalidDataException("The M2 firmware reset vector is outside application Flash.");
            }

            return address;
        }

        /// <summary>
        /// True only when all four bytes from 0x443C to 0x443F are present and equal the marker.
        /// </summary>
        private static bool HasLegacyMigrationExit(SortedDictionary<uint, byte> image)
        {
            for (int index = 0; index < LegacyMigrationMarker.Length; ++index)
            {
                byte value;
                uint address = LegacyMigrationMarkerAddress + (uint)index;
                if (!image.TryGetValue(address, out value) || value != LegacyMigrationMarker[index])
                {
                    return false;
                }
            }

            return true;
        }

        private static void ValidateLegacyMigrationExit(SortedDictionary<uint, byte> image)
        {
            if (HasLegacyMigrationExit(image))
            {
                return;
            }

            throw new InvalidDataException(
                "The connected device still runs its old firmware branch, and the selected image has " +
                "no safe USB BSL exit point. Choose an image from the current branch.");
        }

        /// <summary>
        /// User firmware is limited to application Flash, 0x4400 to 0x243FF.
        /// </summary>
        private static SortedDictionary<uint, byte> ReadTiTxt(string path)
        {
            return ReadTiTxt(path, ApplicationStart, ApplicationEnd);
        }

        /// <summary>
        /// Reads a TI-TXT file over an explicit address range.
        /// </summary>
        private static SortedDictionary<uint, byte> ReadTiTxt(string path, uint lowestAddress, uint highestAddress)
        {
            // A missing or blank path becomes a FileNotFoundException, whose message ValidateTiTxt
            // passes on.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("The selected M2 firmware file does not exist.", path);
            }

            return ParseTiTxt(File.ReadAllLines(path), lowestAddress, highestAddress);
        }

        private static SortedDictionary<uint, byte> ParseTiTxt(IEnumerable<string> sourceLines,
            uint lowestAddress, uint highestAddress)
        {
            SortedDictionary<uint, byte> image = new SortedDictionary<uint, byte>();
            uint address = 0;
            bool sawAddress = false;
            bool sawEndMarker = false;
            foreach (string rawLine in sourceLines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (string.Equals(line, "q", StringComparison.OrdinalIgnoreCase))
                {
                    sawEndMarker = true;
                    break;
                }

                if (line[0] == '@')
                {
                    // Any '@' line restarts the address, so sections may appear in any order; the
                    // sorted map puts them back in address order.
                    address = uint.Parse(line.Substring(1), NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture);
                    sawAddress = true;
                    continue;
                }

                if (!sawAddress)
                {
                    throw new InvalidDataException("Invalid TI-TXT: data appears before an address.");
                }

                string[] bytes = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string datum in bytes)
                {
                    // Checked per byte, so a line that runs past the upper bound fails even when
                    // it started inside the range.
                    if (address < lowestAddress || address > highestAddress)
                    {
                        throw new InvalidDataException("The TI-TXT contains data outside the expected range.");
                    }

                    // Overlapping sections are rejected rather than letting one overwrite the
                    // other.
                    if (image.ContainsKey(address))
                    {
                        throw new InvalidDataException("The TI-TXT contains duplicate addresses.");
                    }

                    // Tokens that are not hex or exceed 0xFF throw FormatException or
                    // OverflowException, which ValidateTiTxt reports as the error text.
                    image[address] = byte.Parse(datum, NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture);
                    ++address;
                }
            }

            // A file without the closing marker is a truncated export.
            if (!sawEndMarker || image.Count == 0)
            {
                throw new InvalidDataException("The selected file is not a complete TI-TXT image.");
            }

            return image;
        }

        private static FirmwareUpdateResult Failure(string message, StringBuilder log)
        {
            return new FirmwareUpdateResult(false, message, log.ToString());
        }

        /// <summary>
        /// Each stage entry is a header line followed by the text, with null written as an empty
        /// line.
        /// </summary>
        private static void AppendLog(StringBuilder destination, string stage, string output)
        {
            destination.AppendLine("=== " + stage + " ===");
            destination.AppendLine(output ?? string.Empty);
        }
    }
}
