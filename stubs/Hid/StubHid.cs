/*
 * Stand-in for USB HID hardware, for the Linux tests only (no real board can be had here). A
 * StubDeviceList is a HidSharp DeviceList that the tests hand to HidDeviceConnection.DeviceList;
 * it holds StubBoard objects, each a simulated board that one small file per board derives.
 * Opening a board gives a HidStream whose writes reach the board's OnOutputReport and whose reads
 * return the reports the board queued with Send or, with nothing queued, the next report that
 * NextStreamedReport makes (a board that streams reports answers every millisecond). Every board
 * callback runs under the board's lock. Unplug and Reenumerate end the open streams: a pending or
 * later read or write throws IOException, as it does when a real board leaves the bus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace Stubs.Hid
{
    internal sealed class StubDeviceList : DeviceList
    {
        private readonly List<StubBoard> _boards = new List<StubBoard>();

        public T Plug<T>(T board) where T : StubBoard
        {
            lock (_boards) _boards.Add(board);
            board.Bus = this;
            return board;
        }

        internal void Remove(StubBoard board)
        {
            lock (_boards) _boards.Remove(board);
        }

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (_boards) return _boards.Select(board => (Device)new StubHidDevice(board)).ToArray();
        }

        public override bool AreDriversBeingInstalled
        {
            get { return false; }
        }
    }

    internal abstract class StubBoard
    {
        private readonly Queue<byte[]> _queued = new Queue<byte[]>();
        private readonly List<StubHidStream> _streams = new List<StubHidStream>();

        protected StubBoard(int vendorId, int productId, int inputReportLength, int outputReportLength)
        {
            VendorId = vendorId;
            ProductId = productId;
            InputReportLength = inputReportLength;
            OutputReportLength = outputReportLength;
        }

        internal StubDeviceList Bus { get; set; }

        internal object Lock
        {
            get { return _queued; }
        }

        public int VendorId { get; private set; }

        public int ProductId { get; private set; }

        public int InputReportLength { get; private set; }

        public int OutputReportLength { get; private set; }

        /// <summary>A report the host wrote, report-id byte at [0].</summary>
        protected abstract void OnOutputReport(byte[] report);

        /// <summary>The next report of a board that reports without being asked; null waits.</summary>
        protected virtual byte[] NextStreamedReport()
        {
            return null;
        }

        /// <summary>Queues a report for the host, cut or zero-padded to InputReportLength.</summary>
        protected void Send(byte[] report)
        {
            lock (Lock)
            {
                _queued.Enqueue(Fit(report));
                Monitor.PulseAll(Lock);
            }
        }

        protected byte[] Fit(byte[] report)
        {
            var fitted = new byte[InputReportLength];
            Buffer.BlockCopy(report, 0, fitted, 0, Math.Min(report.Length, fitted.Length));
            return fitted;
        }

        /// <summary>The board leaves the bus; open streams end.</summary>
        public void Unplug()
        {
            Bus.Remove(this);
            CloseStreams();
        }

        /// <summary>
        /// The board restarts as another USB device (application or bootloader): open streams end,
        /// queued reports are dropped, and it is found again under the new id and report lengths.
        /// </summary>
        protected void Reenumerate(int productId, int inputReportLength, int outputReportLength)
        {
            lock (Lock)
            {
                CloseStreams();
                _queued.Clear();
                ProductId = productId;
                InputReportLength = inputReportLength;
                OutputReportLength = outputReportLength;
            }
        }

        private void CloseStreams()
        {
            lock (Lock)
            {
                foreach (StubHidStream stream in _streams) stream.Ended = true;
                _streams.Clear();
                Monitor.PulseAll(Lock);
            }
        }

        internal void Attach(StubHidStream stream)
        {
            lock (Lock) _streams.Add(stream);
        }

        internal void Detach(StubHidStream stream)
        {
            lock (Lock)
            {
                stream.Ended = true;
                _streams.Remove(stream);
                Monitor.PulseAll(Lock);
            }
        }

        internal byte[] Read(StubHidStream stream, int timeout)
        {
            DateTime deadline = timeout < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeout);
            lock (Lock)
            {
                while (true)
                {
                    if (stream.Ended) throw new IOException("The device is gone.");
                    if (_queued.Count > 0) return _queued.Dequeue();
                    byte[] streamed = NextStreamedReport();
                    if (streamed != null)
                    {
                        Monitor.Wait(Lock, 1);
                        if (stream.Ended) throw new IOException("The device is gone.");
                        return Fit(streamed);
                    }
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException();
                    Monitor.Wait(Lock, left > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : left);
                }
            }
        }

        internal void Write(StubHidStream stream, byte[] report)
        {
            lock (Lock)
            {
                if (stream.Ended) throw new IOException("The device is gone.");
                OnOutputReport(report);
            }
        }
    }

    internal sealed class StubHidDevice : HidDevice
    {
        private readonly StubBoard _board;
        private readonly int _productId;

        public StubHidDevice(StubBoard board)
        {
            _board = board;
            _productId = board.ProductId;
        }

        public override int VendorID
        {
            get { return _board.VendorId; }
        }

        public override int ProductID
        {
            get { return _productId; }
        }

        public override int ReleaseNumberBcd
        {
            get { return 0; }
        }

        public override string DevicePath
        {
            get { return "stub:" + _board.GetType().Name + ":" + _productId.ToString("X4"); }
        }

        public override string GetFileSystemName()
        {
            return DevicePath;
        }

        public override int GetMaxInputReportLength()
        {
            return _board.InputReportLength;
        }

        public override int GetMaxOutputReportLength()
        {
            return _board.OutputReportLength;
        }

        public override int GetMaxFeatureReportLength()
        {
            return 0;
        }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            if (_board.ProductId != _productId || !_board.Bus.GetAllDevices().OfType<StubHidDevice>().Any(device => device._board == _board))
                throw new IOException("The device is gone.");
            return new StubHidStream(this, _board);
        }
    }

    internal sealed class StubHidStream : HidStream
    {
        private readonly StubBoard _board;

        public StubHidStream(StubHidDevice device, StubBoard board)
            : base(device)
        {
            _board = board;
            board.Attach(this);
            ReadTimeout = 3000;
        }

        internal bool Ended { get; set; }

        public override int ReadTimeout { get; set; }

        public override int WriteTimeout { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] report = _board.Read(this, ReadTimeout);
            int length = Math.Min(count, report.Length);
            Buffer.BlockCopy(report, 0, buffer, offset, length);
            return length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var report = new byte[count];
            Buffer.BlockCopy(buffer, offset, report, 0, count);
            _board.Write(this, report);
        }

        public override void GetFeature(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void SetFeature(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            _board.Detach(this);
            base.Dispose(disposing);
        }
    }
}
