/*
 * Wraps one HID connection to the CHRONO bootloader. A background thread reads its status reports
 * (marker 0xB0, state, received size) into integers guarded by Interlocked, which FirmwareUpdater
 * polls; commands go out as three-byte reports under a write lock.
 */
using System;
using System.IO;
using System.Threading;

namespace IxnoRia.Device
{
    /// <summary>CHRONO bootloader HID connection.</summary>
    internal sealed class ChronoHidDevice : IFirmwareHidDevice
    {
        private const int VendorId = 0x0483;
        private const int BootloaderProductId = 0x5773;
        /// <summary>
        /// Both lengths count byte 0 as the report ID, so decoded fields start at index 1 and
        /// outgoing reports put 0 there.
        /// </summary>
        private const int InputReportLength = 17;
        private const int OutputReportLength = 3;
        private const byte BootloaderReportMarker = 0xB0;

        private readonly object _writeLock = new object();
        private readonly HidDeviceConnection _connection;
        private readonly Thread _readerThread;
        private volatile bool _running;
        private int _bootloaderReceivedSize;
        /// <summary>
        /// -1 until the first status report has been decoded.
        /// </summary>
        private int _bootloaderState = -1;

        private ChronoHidDevice(HidDeviceConnection connection)
        {
            _connection = connection;
            _running = true;
            _readerThread = new Thread(ReadLoop) { IsBackground = true, Name = "CHRONO bootloader" };
            _readerThread.Start();
        }

        public bool IsConnected { get { return _running; } }
        public int BootloaderState { get { return Interlocked.CompareExchange(ref _bootloaderState, 0, 0); } }
        public int BootloaderReceivedSize { get { return Interlocked.CompareExchange(ref _bootloaderReceivedSize, 0, 0); } }

        internal static ChronoHidDevice TryOpenBootloader(out string status)
        {
            var connection = HidDeviceConnection.TryOpenFirst(VendorId, BootloaderProductId,
                InputReportLength, OutputReportLength, out status);
            return connection == null ? null : new ChronoHidDevice(connection);
        }

        private void ReadLoop()
        {
            byte[] report = new byte[_connection.InputReportLength];
            try
            {
                while (_running)
                {
                    if (_connection.ReadStream.Read(report, 0, report.Length) == 0)
                    {
                        throw new IOException("CHRONO bootloader is disconnected.");
                    }
                    if (report[1] != BootloaderReportMarker)
                    {
                        continue;
                    }
                    // Little-endian 32-bit count from bytes 3 to 6; the state is stored last, so a
                    // poller that sees it also sees the count of the same report.
                    int receivedSize = report[3] | (report[4] << 8) | (report[5] << 16) | (report[6] << 24);
                    Interlocked.Exchange(ref _bootloaderReceivedSize, receivedSize);
                    Interlocked.Exchange(ref _bootloaderState, report[2]);
                }
            }
            catch (Exception)
            {
                _running = false;
            }
        }

        /// <summary>Sends a command and throws if the device is not connected.</summary>
        public void SendCommand(byte command, byte value)
        {
            lock (_writeLock)
            {
                if (!_running)
                {
                    throw new IOException("CHRONO bootloader is disconnected.");
                }
                byte[] report = new byte[_connection.OutputReportLength];
                report[1] = command;
                report[2] = value;
                _connection.WriteStream.Write(report, 0, report.Length);
                _connection.WriteStream.Flush();
            }
        }

        public void Dispose()
        {
            _running = false;
            try
            {
                _connection.Dispose();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (!ReferenceEquals(Thread.CurrentThread, _readerThread))
            {
                _readerThread.Join(500);
            }
        }
    }
}
