/*
 * One open USB HID device over HidSharp. TryOpenFirst looks the device up by vendor and product id
 * in DeviceList, skips interfaces whose reports are shorter than the caller needs and opens one
 * HidStream that serves both reads and writes. The report lengths are HidSharp's maximum lengths,
 * report-id byte included. Reads block until a report arrives; Dispose closes the stream, which
 * ends a pending read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace IxnoRia.Device
{
    internal sealed class HidDeviceConnection : IDisposable
    {
        /// <summary>
        /// Where devices are looked up: HidSharp's list of the machine's devices unless replaced.
        /// </summary>
        internal static DeviceList DeviceList
        {
            get { return _deviceList ?? HidSharp.DeviceList.Local; }
            set { _deviceList = value; }
        }

        private static DeviceList _deviceList;

        private readonly HidStream _stream;
        private int _disposed;

        private HidDeviceConnection(HidStream stream, int inputReportLength, int outputReportLength)
        {
            _stream = stream;
            InputReportLength = inputReportLength;
            OutputReportLength = outputReportLength;
        }

        public int InputReportLength { get; private set; }

        public int OutputReportLength { get; private set; }

        public Stream ReadStream
        {
            get { return _stream; }
        }

        public Stream WriteStream
        {
            get { return _stream; }
        }

        public static bool IsPresent(int vendorId, int productId)
        {
            try
            {
                return DeviceList.GetHidDevices(vendorId, productId).Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Never throws: returns null with the reason in status when no matching interface opens.
        /// </summary>
        public static HidDeviceConnection TryOpenFirst(int vendorId, int productId,
            int minimumInputReportLength, int minimumOutputReportLength, out string status)
        {
            status = "Device not found.";
            try
            {
                foreach (HidDevice device in DeviceList.GetHidDevices(vendorId, productId))
                {
                    int inputLength = device.GetMaxInputReportLength();
                    int outputLength = device.GetMaxOutputReportLength();
                    if (inputLength < minimumInputReportLength || outputLength < minimumOutputReportLength)
                    {
                        status = "Device reports are too short.";
                        continue;
                    }

                    HidStream stream;
                    if (!device.TryOpen(out stream))
                    {
                        status = "Device could not be opened.";
                        continue;
                    }

                    stream.ReadTimeout = Timeout.Infinite;
                    status = "Connected";
                    return new HidDeviceConnection(stream, inputLength, outputLength);
                }
            }
            catch (Exception ex)
            {
                status = ex.Message;
            }
            return null;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _stream.Dispose();
        }
    }
}
