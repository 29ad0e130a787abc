/*
 * Wraps one open HID handle to the controller's USB bootloader and turns each BSL command into
 * framed reports and a parsed reply. Each public command builds a byte array (an opcode, a
 * little-endian 24-bit address and any data) and hands it to SendAsync. SendAsync writes the array
 * in report-sized pieces and, when a reply is expected, reads one input report and maps it to a
 * BslResult. Every write and read runs on a worker task raced against a 2000 ms delay; if the
 * delay wins, the session is marked faulted and the handle disposed, and every later command
 * returns NoAnswer without touching the device. Transport exceptions are also reduced to NoAnswer,
 * with their text kept in LastTransportError.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxnoRia.Device
{
    /// <summary>
    /// A session with Texas Instruments' USB HID bootloader. The BSL transport is a 63-byte HID
    /// report carrying at most 62 payload bytes; commands longer than one report are split across
    /// consecutive reports. There is no acknowledgment of fast writes, so callers finish with a
    /// CRC comparison against the source image.
    /// </summary>
    internal sealed class BslUsbConnection : IDisposable
    {
        internal const int VendorId = 0x2047;
        internal const int ProductId = 0x0200;

        /// <summary>
        /// Every report written starts with this id, and ReadResponseAsync rejects any input report
        /// that does not.
        /// </summary>
        private const byte ReportId = 0x3F;
        /// <summary>
        /// TryOpen opens output reports 64 bytes long, which leaves 62 bytes after the report id
        /// and the length byte.
        /// </summary>
        private const int PayloadPerReport = 62;

        private const byte CommandRxPassword = 0x11;
        private const byte CommandEraseSegment = 0x12;
        private const byte CommandToggleInfoLock = 0x13;
        private const byte CommandCrcCheck = 0x16;
        private const byte CommandLoadPc = 0x17;
        private const byte CommandRxDataBlockFast = 0x1B;
        /// <summary>
        /// First payload byte of a reply: ResponseData carries raw bytes such as a CRC, while
        /// ResponseMessage carries one status byte that ReadResponseAsync maps to BslMessage.
        /// </summary>
        private const byte ResponseData = 0x3A;
        private const byte ResponseMessage = 0x3B;
        /// <summary>
        /// Applied separately to each write and each read; a cancelled token ends the wait the same
        /// way an expired timeout does.
        /// </summary>
        private const int TransferTimeoutMilliseconds = 2000;

        private readonly HidDeviceConnection _connection;
        /// <summary>
        /// Set once a write or read outlives the timeout and never cleared, so a faulted instance
        /// has to be discarded and a new one opened through TryOpen.
        /// </summary>
        private bool _faulted;

        private BslUsbConnection(HidDeviceConnection connection)
        {
            _connection = connection;
        }

        internal static bool IsPresent()
        {
            return HidDeviceConnection.IsPresent(VendorId, ProductId);
        }

        /// <summary>
        /// Returns null when no matching device could be opened, with the reason in status; the
        /// updater's OpenBootloaderAsync retries this until its deadline.
        /// </summary>
        internal static BslUsbConnection TryOpen(out string status)
        {
            HidDeviceConnection connection = HidDeviceConnection.TryOpenFirst(
                VendorId, ProductId, 64, 64, out status);
            return connection == null ? null : new BslUsbConnection(connection);
        }

        /// <summary>
        /// Can run more than once: a timeout calls it from inside a transfer, and the updater's
        /// using blocks call it again on exit.
        /// </summary>
        public void Dispose()
        {
            // Closing during a timed-out transfer fails on top of the error being reported; the
            // handle is unusable either way.
            try
            {
                _connection.Dispose();
            }
            catch (System.IO.IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Erases Flash by deliberately presenting the wrong password; the BSL answers with a
        /// password error.
        /// </summary>
        internal async Task<BslResult> SendWrongPasswordAsync(CancellationToken cancellationToken)
        {
            byte[] password = new byte[32]; // all zeros, never the device's password
            // The 32-byte password plus the opcode makes a 33-byte command, which fits in one
            // report; EraseWithRetriesAsync treats a PasswordError reply as the expected outcome.
            return await SendAsync(BuildPassword(password), true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Presents the password of an erased device, all 0xFF bytes.
        /// </summary>
        internal Task<BslResult> UnlockAsync(CancellationToken cancellationToken)
        {
            // Same 33-byte frame as the wrong-password command, differing only in the password
            // bytes.
            byte[] password = new byte[32];
            for (int i = 0; i < password.Length; ++i)
            {
                password[i] = 0xFF;
            }

            return SendAsync(BuildPassword(password), true, cancellationToken);
        }

        /// <summary>
        /// Toggles the Info Flash lock.
        /// </summary>
        internal Task<BslResult> ToggleInfoLockAsync(CancellationToken cancellationToken)
        {
            return SendAsync(new[] { CommandToggleInfoLock }, true, cancellationToken);
        }

        /// <summary>
        /// Sends the opcode and the segment address as three little-endian bytes, then waits for
        /// the status reply.
        /// </summary>
        internal Task<BslResult> EraseSegmentAsync(uint address, CancellationToken cancellationToken)
        {
            return SendAsync(BuildAddressCommand(CommandEraseSegment, address), true, cancellationToken);
        }

        /// <summary>
        /// Writes a block without an acknowledgment. The caller verifies the whole image
        /// afterwards by CRC.
        /// </summary>
        internal Task<BslResult> WriteBlockFastAsync(uint address, byte[] data, int offset, int length,
            CancellationToken cancellationToken)
        {
            // Passes false for expectResponse, so a success here only means every report was
            // written within the timeout.
            return SendAsync(BuildDataCommand(CommandRxDataBlockFast, address, data, offset, length), false,
                cancellationToken);
        }

        internal Task<BslResult> LoadProgramCounterAsync(uint address, CancellationToken cancellationToken)
        {
            // No reply is awaited; after this command the updater closes the handle and either
            // waits for the device to enumerate again or finishes.
            return SendAsync(BuildAddressCommand(CommandLoadPc, address), false, cancellationToken);
        }

        /// <summary>
        /// Reads the CRC-CCITT of a memory range. The answer is little-endian in the payload.
        /// Returns null when the controller answers with anything but the two CRC bytes.
        /// </summary>
        internal async Task<ushort?> ReadCrcAsync(uint address, int length, CancellationToken cancellationToken)
        {
            // Frame: opcode, 24-bit address, 16-bit length, all little-endian. For address 0x4400
            // and length 4096 the bytes are 16 00 44 00 00 10. The length has to fit in 16 bits,
            // which is why VerifyAsync asks in 4096-byte chunks.
            byte[] command = new byte[6];
            command[0] = CommandCrcCheck;
            command[1] = (byte)(address & 0xFF);
            command[2] = (byte)((address >> 8) & 0xFF);
            command[3] = (byte)((address >> 16) & 0xFF);
            command[4] = (byte)(length & 0xFF);
            command[5] = (byte)((length >> 8) & 0xFF);

            BslResult result = await SendAsync(command, true, cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded || result.Data == null || result.Data.Length < 2)
            {
                return null;
            }

            // Little-endian: data bytes 0x34 then 0x12 give 0x1234.
            return (ushort)(result.Data[0] | (result.Data[1] << 8));
        }

        private static byte[] BuildPassword(byte[] password)
        {
            byte[] command = new byte[1 + password.Length];
            command[0] = CommandRxPassword;
            Buffer.BlockCopy(password, 0, command, 1, password.Length);
            return command;
        }

        private static byte[] BuildAddressCommand(byte opcode, uint address)
        {
            return new[]
            {
                opcode,
                (byte)(address & 0xFF),
                (byte)((address >> 8) & 0xFF),
                (byte)((address >> 16) & 0xFF),
            };
        }

        /// <summary>
        /// Four header bytes precede the data, so one 62-byte report payload holds at most 62 - 4 =
        /// 58 data bytes, the block size the updater writes with.
        /// </summary>
        private static byte[] BuildDataCommand(byte opcode, uint address, byte[] data, int offset, int length)
        {
            byte[] command = new byte[4 + length];
            command[0] = opcode;
            command[1] = (byte)(address & 0xFF);
            command[2] = (byte)((address >> 8) & 0xFF);
            command[3] = (byte)((address >> 16) & 0xFF);
            Buffer.BlockCopy(data, offset, command, 4, length);
            return command;
        }

        private async Task<BslResult> SendAsync(byte[] command, bool expectResponse,
            CancellationToken cancellationToken)
        {
            // After a timeout the handle is already disposed, so later commands fail at once
            // instead of using it.
            if (_faulted)
            {
                return BslResult.Failed(BslMessage.NoAnswer, null);
            }

            try
            {
                // A false result means the write timed out or was cancelled; by then the session
                // is faulted.
                if (!await WriteWithTimeoutAsync(command, cancellationToken).ConfigureAwait(false))
                {
                    return BslResult.Failed(BslMessage.NoAnswer, null);
                }

                if (!expectResponse)
                {
                    return BslResult.Ok(null);
                }

                return await ReadResponseAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (System.IO.IOException error)
            {
                // Device errors such as an unplugged cable surface as these exceptions. They
                // become NoAnswer so callers only need to check the result, and the message is
                // kept for the updater's log.
                LastTransportError = error.Message;
                return BslResult.Failed(BslMessage.NoAnswer, null);
            }
            catch (UnauthorizedAccessException error)
            {
                LastTransportError = error.Message;
                return BslResult.Failed(BslMessage.NoAnswer, null);
            }
        }

        internal string LastTransportError { get; private set; }

        private async Task<bool> WriteWithTimeoutAsync(byte[] command, CancellationToken cancellationToken)
        {
            Task write = Task.Run(() =>
            {
                int offset = 0;
                while (offset < command.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each piece goes into a fresh report of the handle's output length: byte 0 is
                    // the report id, byte 1 the piece length, then up to 62 command bytes, with
                    // the rest left zero. A 100-byte command goes out as pieces of 62 and 38.
                    int chunk = Math.Min(PayloadPerReport, command.Length - offset);
                    byte[] report = new byte[_connection.OutputReportLength];
                    report[0] = ReportId;
                    report[1] = (byte)chunk;
                    Buffer.BlockCopy(command, offset, report, 2, chunk);
                    _connection.WriteStream.Write(report, 0, report.Length);
                    _connection.WriteStream.Flush();
                    offset += chunk;
                }
            }, cancellationToken);
            // Races the whole multi-report write against a single 2000 ms delay that shares the
            // token; if the delay finishes first, including by cancellation, the write is
            // abandoned rather than awaited.
            if (await Task.WhenAny(write, Task.Delay(TransferTimeoutMilliseconds, cancellationToken))
                    .ConfigureAwait(false) != write)
            {
                _faulted = true;
                Dispose();
                // Keep the abandoned transfer's outcome observed so its own exception — raised
                // by the Dispose above — is not reported as unobserved.
                Observe(write);
                return false;
            }

            // Rethrows any exception from the write; SendAsync catches IOException and
            // UnauthorizedAccessException, while a cancellation exception propagates to the
            // caller.
            await write.ConfigureAwait(false);
            return true;
        }

        private static void Observe(Task task)
        {
            // Runs only when the task faulted; reading Exception marks it observed, so the
            // unobserved-task-exception event is not raised for it.
            task.ContinueWith(
                completed => GC.KeepAlive(completed.Exception),
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously);
        }

        private async Task<BslResult> ReadResponseAsync(CancellationToken cancellationToken)
        {
            // Only one input report is read, so a reply is limited to what a single report
            // carries.
            byte[] report = new byte[_connection.InputReportLength];
            int read = await ReadWithTimeoutAsync(report, cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                return BslResult.Failed(BslMessage.NoAnswer, null);
            }

            // Only report id 0x3F is valid, the length must cover the header byte, and the
            // declared payload has to be present.
            if (report[0] != ReportId || read < 3)
            {
                return BslResult.Failed(BslMessage.NoAnswer, null);
            }

            // Byte 1 counts the payload including the response-type byte. A status reply 3F 02 3B
            // xx has length 2, and a CRC reply 3F 03 3A lo hi has length 3.
            int payloadLength = report[1];
            if (payloadLength < 1 || payloadLength + 2 > read)
            {
                return BslResult.Failed(BslMessage.NoAnswer, null);
            }

            if (report[2] == ResponseMessage)
            {
                if (payloadLength < 2)
                {
                    return BslResult.Failed(BslMessage.NoAnswer, null);
                }

                // The status byte is cast directly to BslMessage, and any value other than Success
                // becomes a failure carrying that value.
                BslMessage message = (BslMessage)report[3];
                return message == BslMessage.Success ? BslResult.Ok(null) : BslResult.Failed(message, null);
            }

            if (report[2] == ResponseData)
            {
                // Drops the response-type byte, so a CRC reply with length 3 yields two data
                // bytes.
                byte[] data = new byte[payloadLength - 1];
                Buffer.BlockCopy(report, 3, data, 0, data.Length);
                return BslResult.Ok(data);
            }

            return BslResult.Failed(BslMessage.NoAnswer, null);
        }

        private async Task<int> ReadWithTimeoutAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            // Started without the token, so cancellation does not interrupt a blocked Read; the
            // race below abandons it instead.
            Task<int> read = Task.Run(() =>
            {
                try
                {
                    return _connection.ReadStream.Read(buffer, 0, buffer.Length);
                }
                catch (System.IO.IOException error)
                {
                    // A device error, or a blocked Read after a timeout disposed the handle. The
                    // text is kept for the updater's log; returning 0 lets the task finish without
                    // a fault, and the caller treats 0 as no answer.
                    LastTransportError = error.Message;
                    return 0;
                }
                catch (ObjectDisposedException)
                {
                    return 0;
                }
            });
            // A timeout or cancellation faults the session and disposes the handle; returning 0
            // makes ReadResponseAsync report NoAnswer.
            if (await Task.WhenAny(read, Task.Delay(TransferTimeoutMilliseconds, cancellationToken))
                    .ConfigureAwait(false) != read)
            {
                _faulted = true;
                Dispose();
                return 0;
            }

            return await read.ConfigureAwait(false);
        }
    }
}
