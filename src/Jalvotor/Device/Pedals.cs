/*
 * Drives a USB HID pedal device by listening to the HID object's connect, disconnect and
 * incoming-data events, tracking a connection status and exchanging 64-byte ReportBase reports. A
 * request goes out as report ID 2 with a code. A reply that arrives as report ID 3 is converted
 * into _protocol, and later writes send that same report back with only its ID and code replaced.
 * StatusChanged and ConnectionChanged handlers run synchronously on the thread that raised the HID
 * event.
 */
using System;
using Jalvotor.DataSource.HID;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using Jalvotor.Device.Report.Pedals;
using g29_ui.Models;


namespace Jalvotor.Device
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    class Pedals : Device
    {
        /// <summary>
        /// Values of the first byte of each report: DataArrived dispatches on it, and WriteData
        /// stamps WriteData into every outgoing report.
        /// </summary>
        public enum ReportID : byte
        {
            ReadAxis = 1,
            WriteData = 2,
            ReadData = 3
        }
		public enum Name
        {
            Throttle,
            Brake,
            Clutch
        }

        public enum BaseCode : byte
        {
            RequestDataFromUI = 0xd1,
            ConfirmDataFromUI = 0xd2,
            ConfirmDataToUI = 0xd3
        }
        /// <summary>
        /// Pack = 1 leaves no padding, so the fields add up to 64 bytes (1 + 1 + 2 + 4 + 48 + 4 + 1
        /// + 1 + 2). Both converters map between this layout and the raw report array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class ReportBase
        {
            public byte ReportID;
            public BaseCode code;
            public UInt16 X4;
            public UInt32 X8;
            public UInt64 X16;
            public UInt64 X24;
            public UInt64 X32;
            public UInt64 X40;
            public UInt64 X48;
            public UInt64 X56;
            public UInt32 X60;
            public byte X61;
            public byte X64;
            public UInt16 Version;
        }

        ArrToStructConverter<ReportBase> ReadConverter = new ArrToStructConverter<ReportBase>();
        StructToArrConverter<ReportBase> WriteConverter = new StructToArrConverter<ReportBase>();

        private static int _vendor = 0x483;
        private static int _product = 0x574E;
        private HID _hidDevice = new HID(_vendor, _product);
        private BackgroundWorker pedalsWorker;
        public event EventHandler StatusChanged;
        public event EventHandler ConnectionChanged;

        public const int DISCONNECTED = 0;
        public const int CONNECTED = 1;
        public const int SENDINGDATA = 2;
        public const int CANCELED = 3;
        public const int COMPLETE = 4;

        private ReportBase _protocol = new ReportBase();
        int status;
        /// <summary>
        /// StatusChanged is raised only when the value actually changes. DataArrived sets CONNECTED
        /// on every incoming report, but the event fires just once, on the first report after
        /// DISCONNECTED.
        /// </summary>
        public int Status
        {
            get { return status; }
            set
            {
                if (status != value)
                {
                    status = value;
                    OnStatusChanged(new EventArgs());
                }
            }
        }

        public Pedals()
        {
            _hidDevice.Connected += OnUSBConnected;
            _hidDevice.Disconnected += OnUSBDisconnected;
            _hidDevice.NewIncommingData += this.DataArrived;
            // Handlers are attached first. A device that is already present at construction gets
            // its CONNECTED status and its first data request here.
            if (_hidDevice.IsConnected)
            {
                Status = CONNECTED;
                RequestData();                
            }
        }

        public override void UpdateProtocolData(object a)
        {
        }

        /// <summary>
        /// Any reply with report ID 3 is picked up by DataArrived and stored through ReadData.
        /// </summary>
        public override void RequestData()
        {
            WriteData(BaseCode.RequestDataFromUI);
        }

        public override void ReadData()
        {
            // Replaces the whole stored report with the bytes just received, including its
            // ReportID and code fields, which WriteData overwrites before sending.
            _protocol = (ReportBase)ReadConverter.GetData(_hidDevice.DataIn);
        }

        /// <summary>
        /// The argument is cast straight to BaseCode, so a boxed value of an unrelated type throws
        /// here. The report is taken once, so a ReadData on the read thread that replaces
        /// _protocol meanwhile cannot change what is sent.
        /// </summary>
        public override void WriteData(object a)
        {
            ReportBase protocol = _protocol;
            // protocol refers to the same object as _protocol, so these assignments also change
            // the stored report.
            protocol.ReportID = (byte)ReportID.WriteData;
            protocol.code = (BaseCode)a;
            
            _hidDevice.write((byte[])WriteConverter.GetData(protocol));
        }

        void pedalsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Status = Pedals.CONNECTED;
        }

        void pedalsWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        private void DataArrived(object sender, EventArgs e)
        {
            // Any arriving report counts as a sign of connection, whatever its ID.
            Status = Pedals.CONNECTED;
            // The first byte of DataIn selects the report type. Only report 3 is stored; any ID
            // outside the enum falls to default and is ignored.
            switch ((ReportID)_hidDevice.DataIn[0])
            {
                case ReportID.ReadAxis:
                case ReportID.WriteData:
                    break;
                case ReportID.ReadData:
                    ReadData();
                    break;
                default:
                    break;
            }
        }

        private void OnUSBConnected(object sender, EventArgs e)
        {
            // Status is left unchanged here and becomes CONNECTED when the first report arrives
            // after this request.
            OnConnectionChanged(new EventArgs());
            RequestData();
        }

        private void OnUSBDisconnected(object sender, EventArgs e)
        {
            // Set before ConnectionChanged is raised, so its handlers already see DISCONNECTED.
            Status = Pedals.DISCONNECTED;
            OnConnectionChanged(new EventArgs());
        }

        private void OnStatusChanged(EventArgs e)
        {
            // Copied into a local, so a handler removed on another thread between the null check
            // and the call cannot cause a null dereference.
            EventHandler handler = StatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        private void OnConnectionChanged(EventArgs e)
        {
            EventHandler handler = ConnectionChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

    }
}
