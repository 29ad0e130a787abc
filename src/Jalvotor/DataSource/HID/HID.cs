using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using System.Linq;

namespace Jalvotor.DataSource.HID
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class HID : INotifyPropertyChanged
    {
        #region FIELDS

        private object ReadLock = new object();
        private object WriteLock = new object();

        private int vid;
        private int pid;

        private HidDevice _selectedDevice;


        private byte[] _dataIn;

        private bool sendingData;

        List<byte[]> packetsOut = new List<byte[]>();
        BackgroundWorker connectionWorker = new BackgroundWorker();

        int writeFailuresInARow;

        public const string NOTIFY_CONNECTION_STATE = "notifyConnectionState";

        #endregion

        #region PROPERTIES

        public bool IsConnected
        {
            get
            {
                if (_selectedDevice == null)
                {
                    return false;
                }
                else
                {
                    if (!_selectedDevice.IsOpen || !_selectedDevice.IsConnected)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public List<byte[]> PacketsOut
        {
            // The lock guards only fetching the reference; callers that change the returned list
            // are not protected by WriteLock.
            get { lock (WriteLock) { return packetsOut; } }
        }

        public byte[] DataIn
        {
            get { lock (ReadLock) { return _dataIn; } }
        }

        public int Version
        {
            get
            {
                lock (ReadLock)
                {
                    // Throws when no device has been found yet, because _selectedDevice is then
                    // null.
                    return _selectedDevice.Attributes.Version;
                }
            }
        }

        #endregion

        #region STANDARD_FUNCTIONS_AND_FUNCTION_OVERLOADS

        /// <summary>
        /// Constructor for the HID class
        /// </summary>
        public HID(int vid, int pid)
        {
            this.vid = vid;
            this.pid = pid;

            //Initialize the connectionWorker
            {
                connectionWorker.WorkerSupportsCancellation = true;
                connectionWorker.DoWork += new DoWorkEventHandler(connectionWorker_DoWork);
            }

            //Search for any connected devices matching the given VendorID & ProductID
            autoReconnectToHidDevice();

            // The background search starts only when the first attempt found nothing, so a device
            // present at construction never starts the worker.
            if (_selectedDevice == null || !_selectedDevice.IsConnected)
            {
                connectionWorker.RunWorkerAsync();
            }
        }


        #endregion


        #region HID_LOW_LEVEL_HANDLER

        /// <summary>
        /// This function is used to gracefully close the HID connection
        /// </summary>
        public void Close()
        {
            //Stop the possibly running connectionWorker
            connectionWorker.CancelAsync();
            //Then close the device and unsubscribe any events
            if (_selectedDevice != null)
            {
                // The handlers are removed before the device is closed so no insertion or removal
                // event reaches this object after Close.
                _selectedDevice.Inserted -= new InsertedEventHandler(Device_Inserted);
                _selectedDevice.Removed -= new RemovedEventHandler(Device_Removed);
                _selectedDevice.CloseDevice();
            }
            // After this, IsConnected reports false, while Version and write would fail on the
            // null device.
            _selectedDevice = null;
        }

        /// <summary>
        /// ResetConnection will reset the connection by closing the current device (if any - ofcourse), and then search for another
        /// of the device pid/vid. This is useful when connecting to multiple HID devices at once is needed. On the flip side, it won't
        /// allow messaging mutliple devices with the same vid/pid.
        /// </summary>
        private void ResetConnection()
        {
            //Close the current device
            Close();

            //Then try to auto - connect to a another device
            autoReconnectToHidDevice();

            // RunWorkerAsync throws if the worker is still busy; Close only requests cancellation,
            // so the previous loop may not have ended yet.
            if (_selectedDevice == null || !_selectedDevice.IsConnected)
            {
                connectionWorker.RunWorkerAsync();
            }
        }

        private void autoReconnectToHidDevice()
        {
            if (_selectedDevice == null || !_selectedDevice.IsConnected)
            {
                // Only the first matching device is taken, so with several devices sharing this
                // vid/pid the others are never addressed.
                _selectedDevice = HidDevices.Enumerate(vid, new int[] { pid }).FirstOrDefault();

                if (_selectedDevice != null)
                {
                    // The events are hooked up only after the device is opened, and monitoring is
                    // turned on last so no insertion or removal is raised before the handlers
                    // exist.
                    _selectedDevice.OpenDevice();
                    _selectedDevice.Inserted += new InsertedEventHandler(Device_Inserted);
                    _selectedDevice.Removed += new RemovedEventHandler(Device_Removed);
                    _selectedDevice.MonitorDeviceEvents = true;
                }
            }
        }

        private void connectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The loop polls every half second until a device is connected or Close has asked for
            // cancellation.
            while ((_selectedDevice == null || !_selectedDevice.IsConnected) &&
                   (!connectionWorker.CancellationPending))
            {
                autoReconnectToHidDevice();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// This function write a given dataarray out to the HID interface
        /// </summary>
        /// <param name="data">The data to write (in a byte array)</param>
        public virtual void write(byte[] data)
        {
            // An empty array is ignored without touching the device.
            if (data.Length == 0)
            {
                return;
            }
            // The lock keeps writes from several threads from being issued to the device at the
            // same time.
            lock (WriteLock)
            {
                //Write the data out to the device
                _selectedDevice.Write(data, OnWriteReport);
            }
        }

        private void OnReadReport(HidReport report)
        {
            //Get the length of the report, and prepare a byte array for it
            int dataLen = report.Data.Length;
            // An empty report raises no event and leaves DataIn unchanged, but the next read is
            // still started below.
            if (dataLen > 0)
            {
                // The buffer is one byte longer than the report so the report id can sit at index
                // 0; a 3-byte report with id 2 becomes { 2, d0, d1, d2 }.
                byte[] dataIn = new byte[dataLen + 1];

                //Insert the ReportID at position 0, and the rest from the report data
                dataIn[0] = report.ReportId;
                for (int i = 1; i <= dataLen; i++)
                {
                    dataIn[i] = report.Data[i - 1];
                }
                //Assign the new data, and send an event to the main program, that a new incoming dataframe is ready
                _dataIn = dataIn;
                OnNewIncommingData(new EventArgs());
            }

            //Begin listening for the next incoming report
            if (_selectedDevice != null)
            {
                // Each completed read starts the next one, so reading continues in a chain only as
                // long as this call succeeds; an exception here is swallowed and the chain stops
                // until the device is inserted again.
                try
                {
                    // Zero is passed as the read timeout for every read after the first.
                    _selectedDevice.ReadReport(OnReadReport, 0);
                }
                catch
                {

                }
            }
        }

        private void OnWriteReport(bool success)
        {
        }

        private void Device_Inserted()
        {
            //Begin listening for the first incoming report
            _selectedDevice.ReadReport(OnReadReport);
            //Notify the main program that we're connected
            OnConnected(new EventArgs());
        }

        private void Device_Removed()
        {
            sendingData = false;
            OnDisconnected(new EventArgs());
        }

        #endregion

        #region EVENTS
        //These event (pipes) are how we talk to the other classes

        /// <summary>
        /// Triggered whenever the class receives data from a connected device or applications
        /// </summary>
        public event EventHandler NewIncommingData;

        /// <summary>
        /// Triggered whenever the class has established a successfull has connected to an HID device
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// Triggered whenever the class has lost connection to a former (via this class) connected device
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// Triggered whenever the class has changed a property, eg. Reconnected to a different device
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region INVOCATION_METHODS

        private void OnConnected(EventArgs e)
        {
            // The handler is copied to a local first so an unsubscribe on another thread between
            // the null check and the call cannot cause a null reference.
            EventHandler handler = Connected;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        private void OnDisconnected(EventArgs e)
        {
            EventHandler handler = Disconnected;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnNewIncommingData(EventArgs e)
        {
            EventHandler handler = NewIncommingData;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
        #endregion


        #region DLL_IMPORTS
        // gets the number of buffers the system stores internally - 
        // if all buffers are full, additional data is lost.
        [DllImport("hid.dll", EntryPoint = "HidD_GetNumInputBuffers", SetLastError = true, CharSet = CharSet.Unicode)]
        protected static extern bool HidD_GetNumInputBuffers(int HidDeviceObject,
                                                             ref int NumberBuffers);

        // sets the number of buffers the system stores internally - 
        // if all buffers are full, additional data is lost.
        [DllImport("hid.dll", EntryPoint = "HidD_SetNumInputBuffers", SetLastError = true, CharSet = CharSet.Unicode)]
        protected static extern bool HidD_SetNumInputBuffers(IntPtr HidDeviceObject,
                                                             int NumberBuffers);
        #endregion
    }
}
