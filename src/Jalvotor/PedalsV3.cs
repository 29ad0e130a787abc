/*
 * Drives three pedals (throttle, brake and clutch) over HID, each with its own DeviceView held in
 * a OnePedal. Once the device is attached, axis reports are read directly as six 16-bit values:
 * three positions and three linearity readings. Data reports are resized to 65 bytes, decoded into
 * the shared protocolData and copied into the three views. UpdateMCUData gathers the views back
 * into protocolData, and WriteDataToMCU sends it with a command code that is cleared once the
 * report is built. Attachment depends on CheakCodes answering the device's ConfirmDataFromUI with
 * ConfirmDataToUI.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;


namespace Jalvotor
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]


    class PedalsV3 : OneDevice
    {


        //Private Constants
        private const int AxisReportId = 0x01;
        /// <summary>
        /// Report id stamped on every outgoing report.
        /// </summary>
        private const int WriteDataReportId = 0x02;
        private const int DataReportId = 0x03;

        //Связан с Защитой
        static int _vendor = 0x0483, _product = 0x574E;
        public AxisData axisData;
        public TextBlock SoftwareVersionLabel;
        //Свойства для состояний
        public override bool IsAttached { get { return this._isAttached; } set { this._isAttached = value; } }
        public override bool IsCalibrate { get { return this._isCalibrate; } set { this._isCalibrate = value; } }
        public override bool IsSelected { get { return this._isSelected; } set { this._isSelected = value; } }
        /// <summary>
        /// Forwards the flag to all three pedal views, so each pedal's View must already be set.
        /// </summary>
        public override bool IsDebug { get { return this._isDebugMode; } set { this._isDebugMode = value; if(this._isDebugMode){this.Throttle.View.IsDebug = this._isDebugMode;this.Brake.View.IsDebug = this._isDebugMode;this.Clutch.View.IsDebug = this._isDebugMode;}else {this.Throttle.View.IsDebug = this._isDebugMode;this.Brake.View.IsDebug = this._isDebugMode;this.Clutch.View.IsDebug = this._isDebugMode;} } }
        public override bool DebugSpKey { get { return this._debugSpKey;} set { this._debugSpKey= value; if(this._debugSpKey){this.Throttle.View.DebugSpKey = this._debugSpKey; this.Brake.View.DebugSpKey = this._debugSpKey; this.Clutch.View.DebugSpKey = this._debugSpKey; }else  {this.Throttle.View.DebugSpKey = this._debugSpKey; this.Brake.View.DebugSpKey = this._debugSpKey; this.Clutch.View.DebugSpKey = this._debugSpKey; } } }

        //Протокол со всеми значениями(полезными)
        public ProtocolData protocolData = new ProtocolData();

        //Сами педали
        public OnePedal Throttle = new OnePedal() { name = Name.Throttle };
        /// <summary>
        /// name is what CalibrationCycle uses to pick each pedal's calibration codes.
        /// </summary>
        public OnePedal Brake = new OnePedal() { name = Name.Brake };
        public OnePedal Clutch = new OnePedal() { name = Name.Clutch };

        //Конвертеры
        private ArrToStructConverter<AxisData> AxisConverter = new ArrToStructConverter<AxisData>();
        private ArrToStructConverter<ProtocolData> ProtocolConverter = new ArrToStructConverter<ProtocolData>();
        /// <summary>
        /// Serializes protocolData into the outgoing report bytes.
        /// </summary>
        private StructToArrConverter<ProtocolData> ConverterToMCU = new StructToArrConverter<ProtocolData>();

        //Связан со слайдерами
        private int KgValueDevider = 100;
        //Лейбл для калибровки
        private string _calibrLabel = "Fully depress and release the pedal ";
        //Флаги состояний
        private bool _isAttached, _isCalibrate, _isSelected, _isDebugMode, _debugSpKey;



        /// <summary>
        /// Hands the fixed vendor and product ids to the base class fields.
        /// </summary>
        public PedalsV3()
        {
            this.VendorId = _vendor;
            this.ProductId = _product;
        }

        //Парсинг реал тайма
        public override void ParseAndUpdateAxis()
        {
            // Nothing is shown until the handshake in CheakCodes sets _isAttached.
            if (this._isAttached)
            {
                // BitConverter reads in the machine's byte order, so on little-endian hardware
                // bytes 0–1 are the low and high byte of the throttle position. Brake and clutch
                // follow at offsets 2 and 4.
                this.Throttle.View.CurrentAxleValue = BitConverter.ToUInt16(this.hidReport.Data, 0);

                this.Brake.View.CurrentAxleValue = BitConverter.ToUInt16(this.hidReport.Data, 2);

                this.Clutch.View.CurrentAxleValue = BitConverter.ToUInt16(this.hidReport.Data, 4);

                // Bytes 6–11 hold the three linearity readings, in the same pedal order.
                this.Throttle.View.CurrentLinearityValue = BitConverter.ToUInt16(this.hidReport.Data, 6);
                this.Brake.View.CurrentLinearityValue = BitConverter.ToUInt16(this.hidReport.Data, 8);
                this.Clutch.View.CurrentLinearityValue = BitConverter.ToUInt16(this.hidReport.Data, 10);

                // Checks the code from the last data report again; replies clear it through
                // WriteDataToMCU, so each code is handled once.
                this.CheakCodes();
            }

        }
        //Парсинга протокола
        public override void ParseAndUpdateView()
        {
            // Nothing is parsed until a report object exists.
            if (this.hidReport != null)
            {
                byte[] arr = this.hidReport.Data;
                // Array.Resize copies into a new 65-byte array, padding with zeros or cutting off
                // extra bytes; hidReport.Data itself is left unchanged.
                Array.Resize(ref arr, 65);

                this.protocolData.Report_Id = this.hidReport.ReportId;

                this.protocolData = (ProtocolData)this.ProtocolConverter.GetData(arr);

                this.Version = this.protocolData.Version;

                // A zero operation code, or a false CanAttach, leaves the codes and views
                // untouched.
                if ((byte)this.protocolData.operation_code != 0 && this.CanAttach)
                {
                    // Codes are handled before the views are redrawn. A finish echo therefore
                    // clears that pedal's calibrate flag and requests fresh data first.
                    this.CheakCodes();
                    this.UpdateView();
                }
            }
        }

        //Перепись полученного протокола
        public override object UpdateProtocolData(object protocolData, object report)
        {
            ProtocolData pd = (ProtocolData)protocolData;
            HidReport rep = (HidReport)report;
            // Only the Data bytes are replaced; the report id set by the caller stays on rep.
            rep.Data = (byte[])this.ConverterToMCU.GetData(pd);

            return rep;
        }

        //Перевод полученного протокола во вьюху

        public override object ProtocolToView(Object device, Object data)
        {
            // OnePedal is a class, so its view is edited in place and the same object is returned.
            // pd is a copy of the boxed struct and is only read.
            OnePedal pedal = (OnePedal)device;
            PedalData pd = (PedalData)data;

            pedal.View.RangeMinimum = (int)pd.SliderRangeMin;
            pedal.View.RangeMaximum = (int)pd.SliderRangeMax;

            pedal.View.LeftPosition = (int)pd.SliderPosLeft;
            pedal.View.RightPosition = (int)pd.SliderPosRight;

            pedal.View.CalibrDeviceLabel = this._calibrLabel;

            // The four linearity points become a new array. ViewToProtocol reads indexes 0–3 back,
            // so the view must keep at least four entries.
            pedal.View.LinearityArray = new Byte[] { pd.Linearity.Point1, pd.Linearity.Point2, pd.Linearity.Point3, pd.Linearity.Point4, };

            pedal.View.FirstStageBox.SelectedIndex = (int)pd.FirstFilterStageKoeff;
            pedal.View.SecondStageBox.SelectedIndex = (int)pd.SecondFilterStageKoeff;

            return pedal;
        }
        //Обновление вьюхи
        public override void UpdateView()
        {

            this.UpdateSoftwareVersionView(this.protocolData.Version, this.SoftwareVersionLabel);

            // Only the brake carries a load factor; throttle and clutch get range, filter and
            // linearity only.
            this.Throttle = (OnePedal)this.ProtocolToView(this.Throttle, this.protocolData.TrPedal);
            this.Brake = (OnePedal)this.ProtocolToView(this.Brake, this.protocolData.BrPedal);

            // Values up to 10 are multiplied by ten before use: 8 becomes 80 and shows as 0.8, and
            // 10 shows as 1.0. A value of 11 is taken as is and shows as 0.11. The scaled value is
            // also written back into protocolData.
            if (this.protocolData.BrakeKgValue <= 10)
            {
                this.protocolData.BrakeKgValue = (byte)(this.protocolData.BrakeKgValue * 10);
            }

            // Divides by 100, so a stored 50 shows as 0.5.
            this.Brake.View.LoadKgKoeff = (double)this.protocolData.BrakeKgValue / (double)this.KgValueDevider;

            this.Clutch = (OnePedal)this.ProtocolToView(this.Clutch, this.protocolData.ClPedal);
        }

        //Обновление протокола
        public override object ViewToProtocol(object device, object data)
        {
            // pd is an unboxed copy, so the changes reach protocolData only through the returned
            // value, which UpdateMCUData stores. The range fields are kept as received.
            OnePedal pedal = (OnePedal)device;
            PedalData pd = (PedalData)data;

            pd.SliderPosLeft = (ushort)pedal.View.LeftPosition;
            pd.SliderPosRight = (ushort)pedal.View.RightPosition;

            // Needs LinearityArray to have at least four entries.
            pd.Linearity.Point1 = pedal.View.LinearityArray[0];
            pd.Linearity.Point2 = pedal.View.LinearityArray[1];
            pd.Linearity.Point3 = pedal.View.LinearityArray[2];
            pd.Linearity.Point4 = pedal.View.LinearityArray[3];

            pd.FirstFilterStageKoeff = (byte)pedal.View.FirstStageBox.SelectedIndex;
            pd.SecondFilterStageKoeff = (byte)pedal.View.SecondStageBox.SelectedIndex;
            return pd;
        }

        public override void UpdateMCUData(object a)
        {
            // Each pedal's struct is copied out, updated from its view and stored back in its own
            // slot.
            this.protocolData.TrPedal = (PedalData)this.ViewToProtocol(this.Throttle, this.protocolData.TrPedal);
            this.protocolData.BrPedal = (PedalData)this.ViewToProtocol(this.Brake, this.protocolData.BrPedal);
            // Rounds and keeps the low byte. For example, 0.8 × 100 = 80, 0.29 × 100 = 28.999…
            // gives 29, and 3.0 × 100 = 300 is stored as 44.
            this.protocolData.BrakeKgValue = (byte)((int)Math.Round(this.Brake.View.LoadKgKoeff * this.KgValueDevider));
            this.protocolData.ClPedal = (PedalData)this.ViewToProtocol(this.Clutch, this.protocolData.ClPedal);

            // Everything, including the connection byte and stub exactly as last received, is sent
            // under SettingsChange.
            this.WriteDataToMCU(Code.SettingsChange);
        }


        //Запись данных
        public override void WriteDataToMCU(object a)
        {
            Code c = (Code)a;

            // Nothing is built or sent without an existing report object, and the whole
            // protocolData goes out with every command.
            if (this.hidReport != null)
            {
                this.hidReport.ReportId = WriteDataReportId;

                // Cleared once the report is built, so CheakCodes acts only on codes the device
                // sent.
                this.protocolData.operation_code = c;

                //Конвертим протокол в массив байтов
                this.hidReport = (HidReport)this.UpdateProtocolData(this.protocolData, this.hidReport);
                this.protocolData.operation_code = default;

                // The write also requires a device handle.
                if (this.hidDevice != null)
                {
                    this.hidDevice.WriteReport(this.hidReport);
                }
            }
        }
        //Сброс
        public override void ResetSettings()
        {
            this.WriteDataToMCU(Code.ResetSettings);
        }

        //Апдейт
        public override void UpdateCode()
        {
            // Sends the Update command along with the current settings block.
            this.WriteDataToMCU(Code.Update);
        }

        //Запрос даты
        public override void RequestData()
        {
            // The answer arrives as a data report handled by ParseAndUpdateView.
            this.WriteDataToMCU(Code.RequestDataFromUI);
        }

        //Калибровка
        public override void CalibrationCycle(object a, object b)
        {
            // b's text picks the pedal by its exact name, "Throttle", "Brake" or "Clutch"; the
            // first argument is ignored.
            OnePedal dv = new OnePedal();

            if (b.ToString() == "Throttle")
            {
                dv = this.Throttle;

            }
            else if (b.ToString() == "Brake")
            {
                dv = this.Brake;
            }
            else if (b.ToString() == "Clutch")
            {
                dv = this.Clutch;
            }

            // Works as a toggle per pedal. A pedal already calibrating gets its finish code;
            // otherwise its start code is sent and its view is marked. The mark is cleared only
            // when the device echoes the finish code in CheakCodes.
            if (dv.View.IsCalibrate)
            {
                switch (dv.name)
                {
                    case Name.Throttle:
                        this.WriteDataToMCU(Code.TrottleFinishCalibrate);
                        break;
                    case Name.Brake:
                        this.WriteDataToMCU(Code.BrakeFinishCalibrate);
                        break;
                    case Name.Clutch:
                        this.WriteDataToMCU(Code.ClutchFinishCalibrate);
                        break;
                    default:
                        return;
                }

            }
            else
            {
                switch (dv.name)
                {
                    case Name.Throttle:
                        this.WriteDataToMCU(Code.TrottleStartCalibrate);
                        break;
                    case Name.Brake:
                        this.WriteDataToMCU(Code.BrakeStartCalibrate);
                        break;
                    case Name.Clutch:
                        this.WriteDataToMCU(Code.ClutchStartCalibrate);
                        break;
                    default:
                        break;
                }
                dv.View.IsCalibrate = true;
            }

        }

        //Проверка кодов, пришедших из мк
        public void CheakCodes()
        {
            // Acts on the code the device last sent. Each finish echo requests fresh data and
            // clears that pedal's calibrate flag.
            switch (this.protocolData.operation_code)
            {
                case Code.ResetSettings:
                    this.WriteDataToMCU(Code.RequestDataFromUI);
                    break;
                case Code.TrottleFinishCalibrate:
                    this.WriteDataToMCU(Code.RequestDataFromUI);
                    this.Throttle.View.IsCalibrate = false;
                    break;
                case Code.BrakeFinishCalibrate:
                    this.WriteDataToMCU(Code.RequestDataFromUI);
                    this.Brake.View.IsCalibrate = false;
                    break;
                case Code.ClutchFinishCalibrate:
                    this.WriteDataToMCU(Code.RequestDataFromUI);
                    this.Clutch.View.IsCalibrate = false;
                    break;

                case Code.ConfirmDataFromUI:

                    // The handshake is answered and axis parsing enabled only while the base class
                    // allows attaching.
                    if (this.CanAttach)
                    {
                        this.WriteDataToMCU(Code.ConfirmDataToUI);
                        _isAttached = true;
                    }
                    break;

                default:
                    break;
            }
        }


        //Проверить соединения
        public void CheakConnection()
        {
            // Reads only the clutch bit, which decides the clutch checkbox and, when set, also
            // sets CanConnect.
            Connection co = this.protocolData.connection;

            //Clutch
            if ((co & Connection.ClutchConnection) == Connection.ClutchConnection)
            {
                this.Clutch.View.CanConnect = true;
                this.Clutch.View.ConnectCheck.IsChecked = true;
            }
            else if ((co & Connection.ClutchConnection) != Connection.ClutchConnection)
            {
                this.Clutch.View.ConnectCheck.IsChecked = false;
            }




        }



        /// <summary>
        /// Byte-packed data report image of 64 bytes. The code, brake factor and connection sit at
        /// offsets 0–2, and the three 14-byte pedal blocks start at 3, 17 and 31. The stub follows,
        /// then FlashCount at 59, Version at 61 and Report_Id at 63.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public class ProtocolData
        {
            public Code operation_code;
            /// <summary>
            /// Brake load factor in hundredths, except that values up to 10 are rescaled in
            /// UpdateView.
            /// </summary>
            public byte BrakeKgValue;
            public Connection connection;

            public PedalData TrPedal;
            public PedalData BrPedal;
            public PedalData ClPedal;

            /// <summary>
            /// Occupies 14 bytes (8 + 4 + 2) at offsets 45–58.
            /// </summary>
            public Stub stub;

            public UInt16 FlashCount;

            public UInt16 Version;

            //Обязательно должен быть в низу, связан с формирование протокола к МК
            public byte Report_Id;
        }


        /// <summary>
        /// A reference type, so ProtocolToView and CalibrationCycle change the pedal's view through
        /// the shared object.
        /// </summary>
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
        public class OnePedal
        {
            public Name name;
            //Сама вьюшка
            public DeviceView View;
        }




        /// <summary>
        /// Field order follows the three positions at the start of an axis report, which
        /// ParseAndUpdateAxis reads by offset with BitConverter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct AxisData
        {
            public UInt16 ThrottleData;
            public UInt16 BrakeData;
            public UInt16 ClutchData;

            public Byte Report_Id;
        }


        /// <summary>
        /// Start and finish codes come in pairs per pedal, 0xA1 to 0xA6; ConfirmDataFromUI and
        /// ConfirmDataToUI are 0xD2 and 0xD3.
        /// </summary>
        public enum Code : byte
        {
            TrottleStartCalibrate = 0xA1,
            TrottleFinishCalibrate = 0xA2,
            BrakeStartCalibrate = 0xA3,
            BrakeFinishCalibrate = 0xA4,
            ClutchStartCalibrate = 0xA5,
            ClutchFinishCalibrate = 0xA6,
            SettingsChange = 11,
            ResetSettings = 12,
            Update = 14,
            RequestDataFromUI = 0xD1,
            ConfirmDataFromUI = 210,
            ConfirmDataToUI = 211,
        };

        /// <summary>
        /// Flags with one bit per pedal, so several can be set at once; CheakConnection tests only
        /// ClutchConnection.
        /// </summary>
        [Flags]
        public enum Connection : byte
        {
            None = 0,
            ThrottleConnection = 0x01,
            BrakeConnection = 0x02,
            ClutchConnection = 0x04,
  
        };

        /// <summary>
        /// Four linearity points, copied in order to and from the view's LinearityArray.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct LineriatyData
        {
            public byte Point1;
            public byte Point2;
            public byte Point3;
            public byte Point4;
        }

        /// <summary>
        /// Set for each OnePedal when it is created, and used by CalibrationCycle to choose codes.
        /// </summary>
        public enum Name
        {
            Throttle,
            Brake,
            Clutch
        }

        /// <summary>
        /// Takes 14 bytes per pedal. SliderRangeMin and SliderRangeMax are only read from the
        /// device, while the positions, filter indexes and linearity are also written back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct PedalData
        {
            public UInt16 SliderRangeMin;
            public UInt16 SliderRangeMax;
            public UInt16 SliderPosLeft;
            public UInt16 SliderPosRight;
            public byte FirstFilterStageKoeff;
            public byte SecondFilterStageKoeff;
            public LineriatyData Linearity;
        }



        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct Stub
        {
            public UInt64 X8;
            public UInt32 X12;
            public UInt16 X14;
        }



    }
}
