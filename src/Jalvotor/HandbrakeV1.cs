/*
 * Drives a single-axis handbrake over HID. Incoming data reports are resized to 65 bytes and
 * decoded into the ProtocolData layout, then pushed into one DeviceView and one LEDView. Axis
 * reports only refresh the live axle value, and only once the device is attached. Settings flow
 * the other way: UpdateMCUData gathers the view, the connection bits and the LED colour into the
 * shared protocolData, and WriteDataToMCU sends them with a command code. Attachment is a
 * handshake: CheakCodes answers the device's ConfirmDataFromUI with ConfirmDataToUI, and only then
 * does ParseAndUpdateAxis start working.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


 //Протокол хэндбрейка версии 1


namespace Jalvotor
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    class HandbrakeV1 : OneDevice
    {
        //Private Constants
        private const int AxisReportId = 0x01;
        /// <summary>
        /// Report id stamped on every outgoing report by WriteDataToMCU.
        /// </summary>
        private const int WriteDataReportId = 0x02;
        private const int DataReportId = 0x03;

        //Связан с Защитой
        static int _vendor = 0x0483, _product = 0x574D;
        /// <summary>
        /// Last decoded axis report; only HandbrakeData from it reaches the view.
        /// </summary>
        public AxisData axisData;
        public DeviceView View; 

        /// <summary>
        /// Shows and edits the LED colour, brightness and enable flag. UpdateLedData and
        /// UpdateConnection read it; ParseLedColors and CheakConnection write to it.
        /// </summary>
        public LEDView LedView;
        public TextBlock SoftwareVersionLabel;

        //Свойства для состояний
        public override bool IsAttached { get { return this._isAttached; } set { this._isAttached = value; } }
        public override bool IsCalibrate { get { return this._isCalibrate; } set { this._isCalibrate = value; } }
        public override bool IsSelected { get { return this._isSelected; } set { this._isSelected = value; } }
        /// <summary>
        /// Forwards the flag to the view, so View must already be set before this property is
        /// assigned.
        /// </summary>
        public override bool IsDebug { get { return this._isDebugMode; } set { this._isDebugMode = value; if(this._isDebugMode){this.View.IsDebug = this._isDebugMode;}else {this.View.IsDebug = this._isDebugMode;} } }
        public override bool DebugSpKey { get { return this._debugSpKey;} set { this._debugSpKey= value; if(this._debugSpKey){this.View.DebugSpKey = this._debugSpKey; }else  {this.View.DebugSpKey = this._debugSpKey; } } }


        /// <summary>
        /// Shared state for both directions. Each parsed data report replaces it wholesale, and it
        /// is edited in place before each write. Anything UpdateMCUData does not overwrite is
        /// therefore sent back exactly as the device last reported it.
        /// </summary>
        public ProtocolData protocolData = new ProtocolData();

        /// <summary>
        /// Scratch colour reused by ParseLedColors; its alpha comes from the view's brightness.
        /// </summary>
        public Color _color;

        private ArrToStructConverter<AxisData> AxisConverter = new ArrToStructConverter<AxisData>();
        private ArrToStructConverter<ProtocolData> ProtocolConverter = new ArrToStructConverter<ProtocolData>();
        /// <summary>
        /// Serializes protocolData into the outgoing report bytes.
        /// </summary>
        private StructToArrConverter<ProtocolData> ConverterToMCU = new StructToArrConverter<ProtocolData>();

        //Связан со слайдерами
        private int KgValueDevider = 10;
        //Лейбл для калибровки
        private string _calibrLabel = "Fully depress and release the handbrake ";
        //Связан с цветом
        private bool _ifColorsliderLoaded = true;
        //Флаги состояний
        private bool _isAttached, _isCalibrate, _isSelected, _isDebugMode, _debugSpKey;
        //Цвет
        private byte _r = 0;
        /// <summary>
        /// Working channels for the fade helpers: setRGB loads them, _fade8local scales them in
        /// place, and setRGB reads them back.
        /// </summary>
        private byte _g = 0;
        private byte _b = 0;


        /// <summary>
        /// Hands the fixed vendor and product ids to the base class fields.
        /// </summary>
        public HandbrakeV1()
        {
            this.VendorId = _vendor;
            this.ProductId = _product;
        }

        //Парсинг реал тайма
        public override void ParseAndUpdateAxis()
        {
            // Axis reports are ignored until the ConfirmDataFromUI handshake in CheakCodes sets
            // _isAttached.
            if (this._isAttached)
            {
                this.axisData = (AxisData)this.AxisConverter.GetData(this.hidReport.Data);
                this.View.CurrentAxleValue = this.axisData.HandbrakeData;  

                // _ifColorsliderLoaded starts true, so the connection state is copied into the
                // view once, on the first axis report after attaching. The flag is cleared before
                // the call so that CheakConnection also applies the LED bit this time.
                if (this._ifColorsliderLoaded)
                {
                    this._ifColorsliderLoaded = false;
                    this.CheakConnection();
                }

                // Runs on every axis report against the code from the last data report. The
                // replies in CheakCodes go through WriteDataToMCU, which resets operation_code, so
                // a handled code is not acted on again.
                this.CheakCodes();
            }

        }
        //Парсинга протокола
        public override void ParseAndUpdateView()
        {
            byte[] arr = this.hidReport.Data;
            // Array.Resize copies into a new 65-byte array, padding with zeros or cutting off
            // extra bytes. The converter always gets the same length, and hidReport.Data itself is
            // left untouched.
            Array.Resize(ref arr, 65);

            this.protocolData.Report_Id = this.hidReport.ReportId;

            // Replaces the whole protocolData instance with the decoded report.
            this.protocolData = (ProtocolData)this.ProtocolConverter.GetData(arr);

            this.Version = this.protocolData.Version;


            // A report whose operation code is zero leaves the LEDs, codes and view untouched, and
            // so does any report that arrives while CanAttach is false.
            if ((byte)this.protocolData.operation_code != 0 && this.CanAttach)
            {
                this.ParseLedColors();
                this.CheakCodes();

                this.UpdateView();
                // The LED part of CheakConnection only takes effect once the first attached axis
                // report has cleared _ifColorsliderLoaded.
                this.CheakConnection();
            }
        }

        //Перепись полученного протокола
        public override object UpdateProtocolData(object protocolData, object report)
        {
            ProtocolData pd = (ProtocolData)protocolData;
            HidReport rep = (HidReport)report;
            // Only the Data bytes are replaced; the report id already set by the caller stays on
            // rep.
            rep.Data = (byte[])this.ConverterToMCU.GetData(pd);

            return rep;
        }

        //Перевод полученного протокола во вьюху

        public override object ProtocolToView(Object device, Object data)
        {
            // Copies the stored range, slider positions and filter coefficients into the view. The
            // coefficients are used directly as combo box indexes.
            DeviceView devView = (DeviceView)device;
            ViewData vd = (ViewData)data;

            devView.RangeMinimum = (int)vd.SliderRangeMin;
            devView.RangeMaximum = (int)vd.SliderRangeMax;

            devView.LeftPosition = (int)vd.SliderPosLeft;
            devView.RightPosition = (int)vd.SliderPosRight;

            devView.CalibrDeviceLabel = this._calibrLabel;

            devView.FirstStageBox.SelectedIndex = (int)vd.FirstFilterStageKoeff;
            devView.SecondStageBox.SelectedIndex = (int)vd.SecondFilterStageKoeff;

            return devView;
        }
        //Обновление вьюхи
        public override void UpdateView()
        {

            this.UpdateSoftwareVersionView(this.protocolData.Version, this.SoftwareVersionLabel);

            this.View = (DeviceView)this.ProtocolToView(this.View, this.protocolData.Handbrake);

            // The device sends the load factor in tenths: a KgValue of 25 becomes 2.5 in the view.
            this.View.LoadKgKoeff = (double)this.protocolData.KgValue / (double)this.KgValueDevider;

            // Thickness is a struct returned by value, so the margin is copied, edited and
            // assigned back; only the left edge is moved, to 125.
            Thickness m;
            m = new Thickness();
            m = this.View.loadValue.Margin;
            m.Left = 125;
            this.View.loadValue.Margin = m;

        }

        //Обновление протокола
        public override object ViewToProtocol(object device, object data)
        {
            // vd is an unboxed copy, so the slider positions and filter indexes reach protocolData
            // only through the returned value, which callers must store as UpdateMCUData does. The
            // range, progress bar and DAC fields are kept as received.
            DeviceView devView = (DeviceView)device;
            ViewData vd = (ViewData)data;

            vd.SliderPosLeft = (ushort)devView.LeftPosition;
            vd.SliderPosRight = (ushort)devView.RightPosition;

            vd.FirstFilterStageKoeff = (byte)devView.FirstStageBox.SelectedIndex;
            vd.SecondFilterStageKoeff = (byte)devView.SecondStageBox.SelectedIndex;
            return vd;
        }

        public override void UpdateMCUData(object a)
        {
            // The connection bits are written into Handbrake first, and ViewToProtocol then copies
            // that same struct, so the value it returns carries both changes.
            this.protocolData.Handbrake.connection = (Connection)this.UpdateConnection(this.protocolData.Handbrake.connection);

            this.protocolData.Handbrake = (ViewData)this.ViewToProtocol(this.View, this.protocolData.Handbrake);

            this.protocolData.LED = (LEDdata)this.UpdateLedData(this.protocolData.LED);

            // Turns the factor back into tenths, truncating: 2.57 becomes 25. Results above 255
            // wrap in the byte cast, so 26.0 gives 260, stored as 4.
            this.protocolData.KgValue = (byte)((int)(this.View.LoadKgKoeff * this.KgValueDevider));

            // All settings go out together under SettingsChange.
            this.WriteDataToMCU(Code.SettingsChange);
        }

        //Запись данных
        public override void WriteDataToMCU(object a)
        {
            Code c = (Code)a;

            // The report's bytes are rebuilt here from protocolData, so the whole settings block
            // goes out with every command.
            if (this.hidReport != null)
            {
                this.hidReport.ReportId = WriteDataReportId;

                // The command code goes out through the shared protocolData and is cleared once
                // the report is built, so CheakCodes acts only on codes the device sent.
                this.protocolData.operation_code = c;

                this.hidReport = (HidReport)this.UpdateProtocolData(this.protocolData, this.hidReport);
                this.protocolData.operation_code = default;

            }
            // The report is written whenever a device handle exists.
            if (this.hidDevice != null)
            {
                this.hidDevice.WriteReport(this.hidReport);
            }
        }
        //Сброс
        public override void ResetSettings()
        {
            // The device's echo of ResetSettings makes CheakCodes request fresh data.
            this.WriteDataToMCU(Code.ResetSettings);
        }

        //Апдейт
        public override void UpdateCode()
        {

        }

        //Запрос даты
        public override void RequestData()
        {
            // The answer arrives as a data report that ParseAndUpdateView handles.
            this.WriteDataToMCU(Code.RequestDataFromUI);
        }

        //Калибровка
        public override void CalibrationCycle(object a, object b)
        {
            // Acts as a toggle on the view's flag: the first call sends StartCalibrate and marks
            // the view, and the next asks the device to finish. The flag is cleared only when the
            // device echoes FinishCalibrate in CheakCodes. Both arguments are ignored.
            DeviceView dv = this.View;

            if (dv.IsCalibrate)
            {
                this.WriteDataToMCU(Code.FinishCalibrate);
            }
            else
            {
                this.WriteDataToMCU(Code.StartCalibrate);
                dv.IsCalibrate = true;
            }
        }



        //Проверка кодов, пришедших из мк
        private void CheakCodes()
        {
            // Reacts to the command the device last sent; each handled case answers through
            // WriteDataToMCU.
            switch (this.protocolData.operation_code)
            {
                case Code.ResetSettings:
                    // After a reset, the new settings are requested so that the view shows them.
                    this.WriteDataToMCU(Code.RequestDataFromUI);
                    break;
                case Code.FinishCalibrate:
                    this.WriteDataToMCU(Code.RequestDataFromUI);
                    this.View.IsCalibrate = false;
                    break;

                case Code.ConfirmDataFromUI:
                    // The handshake is answered and axis parsing enabled only while the base class
                    // allows attaching; otherwise the code stays in protocolData until the next
                    // data report replaces it.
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
        private void CheakConnection()
        {
            // Maps the handbrake bit to the checkbox. This method sets CanConnect to true but
            // never clears it.
            Connection co = this.protocolData.Handbrake.connection;

            //Handbrake
            if ((co & Connection.HandbrakeConnection) == Connection.HandbrakeConnection)
            {
                this.View.CanConnect = true;
                this.View.ConnectCheck.IsChecked = true;
            }
            else if ((co & Connection.HandbrakeConnection) != Connection.HandbrakeConnection)
            {
                this.View.ConnectCheck.IsChecked = false;
            }



            // LED state is applied only after _ifColorsliderLoaded has been cleared by the first
            // attached axis report.
            if (!this._ifColorsliderLoaded)
            {

                //LED Status
                if ((co & Connection.LEDStatus) == Connection.LEDStatus)
                {
                    this.LedView.LED_Enable = true;
                }
                else if ((co & Connection.LEDStatus) != Connection.LEDStatus)
                {
                    this.LedView.LED_Enable = false;
                }
            }

        }

        /// <summary>
        /// Sets or clears each bit from the UI and leaves any other bits as they were. Starting
        /// from 0x00 with the box checked and LEDs enabled gives 0x02 | 0x10 = 0x12; unchecking the
        /// box then gives 0x10. IsChecked.Value needs the checkbox to hold true or false, not null.
        /// </summary>
        private object UpdateConnection(object a)
        {
            Connection conct = (Connection)a;


            //Handbrake
            if (this.View.ConnectCheck.IsChecked.Value)
            {
                conct |= Connection.HandbrakeConnection;
            }
            else
            {
                conct &= ~Connection.HandbrakeConnection;
            }

            //LED
            if (this.LedView.LED_Enable)
            {
                conct |= Connection.LEDStatus;
            }
            else
            {
                conct &= ~Connection.LEDStatus;
            }


            return conct;
        }

        #region LEDCode
        //Работа со свойствами цвета и яркости
        void ParseLedColors()
        {
            // Brightness is reset to full on each data report, so the device's colour is shown
            // unscaled, and the alpha is taken from that brightness.
            this.LedView.CurrentBrightness = 255;
            this._color.A = this.LedView.CurrentBrightness;
            this._color.R = this.protocolData.LED.Red;
            this._color.G = this.protocolData.LED.Green;
            this._color.B = this.protocolData.LED.Blue;

            this.LedView.Colorslider.SelectedColour = this._color;
        }

        Object UpdateLedData(Object a)
        {
            Color co = this.LedView.Colorslider.SelectedColour;

            LEDdata LedData = (LEDdata)a;


            co = this.LedView.Colorslider.SelectedColour;
            // Scales the picked colour by the view's brightness before storing it, so the device
            // receives the dimmed values: at brightness 127, a red of 200 is sent as 100.
            co = (Color)this.setRGB(co.R, co.G, co.B, this.LedView.CurrentBrightness);

            LedData.Red = co.R;
            LedData.Green = co.G;
            LedData.Blue = co.B;

            return LedData;
        }

        /// <summary>
        /// Scales x by (br + 1) / 256 using a shift. A br of 255 keeps x unchanged (200 × 256
        /// &gt;&gt; 8 = 200), 127 halves it (200 × 128 &gt;&gt; 8 = 100), and 0 gives 0 for any
        /// byte.
        /// </summary>
        int _fade8(int x, byte br)
        {
            x = ((x * (br + 1) >> 8));
            return x;
        }

        /// <summary>
        /// A negative brightness, the default in setRGB, leaves the channels as they are.
        /// </summary>
        void _fade8local(int br)
        {
            if (br >= 0)
            {
                _r = (byte)_fade8(this._r, (byte)br);
                _g = (byte)_fade8(this._g, (byte)br);
                _b = (byte)_fade8(this._b, (byte)br);
            }
        }

        /// <summary>
        /// Returns a Color with only R, G and B set; its alpha stays 0, and UpdateLedData reads
        /// only the three channels.
        /// </summary>
        Object setRGB(byte r, byte g, byte b, int br = -1)
        {


            Color co;
            co = new Color();

            this._r = r;
            this._g = g;
            this._b = b;

            this._fade8local(br);

            co.R = this._r;
            co.G = this._g;
            co.B = this._b;

            return co;
        }

        #endregion //LEDCode

        /// <summary>
        /// Byte-packed image of a data report. With Pack = 1 the fields add up to 64 bytes:
        /// FlashCount sits at offset 59, Version at 61 and Report_Id at 63. Changing any field's
        /// size shifts every later offset in the report.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public class ProtocolData
        {
            public Code operation_code;

            /// <summary>
            /// Load factor in tenths, divided by KgValueDevider for the view.
            /// </summary>
            public byte KgValue;

            public ViewData Handbrake;


            public LEDdata LED;

            /// <summary>
            /// Occupies 35 bytes (four 8-byte, one 2-byte and one 1-byte field) between LED at
            /// offsets 21–23 and FlashCount at 59.
            /// </summary>
            public Stub Stub;

            public UInt16 FlashCount;

            public UInt16 Version;

            //Обязательно должен быть в низу, связан с формирование протокола к МК
            public byte Report_Id;
        }






        /// <summary>
        /// Decoded from axis reports, where the first two bytes are the handbrake position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct AxisData
        {
            //Для хендбрейка
            public UInt16 HandbrakeData;

            public Byte Report_Id;
        }


        /// <summary>
        /// Command codes carried in operation_code in both directions. The values 210 and 211 are
        /// 0xD2 and 0xD3, right after RequestDataFromUI.
        /// </summary>
        public enum Code : byte
        {
            StartCalibrate = 0xA3,
            FinishCalibrate = 0xA4,
            SettingsChange = 11,
            ResetSettings = 12,
            RequestDataFromUI = 0xD1,
            ConfirmDataFromUI = 210,
            ConfirmDataToUI = 211,
        };

        /// <summary>
        /// Bit values combined with | and &amp; ~ in UpdateConnection; both fit in ViewData's
        /// single connection byte.
        /// </summary>
        public enum Connection : byte
        {
            None = 0,


            //Handbrake
            HandbrakeConnection = 0x02,

            LEDStatus = 0x10,
        };



        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct LEDdata
        {
            public byte Red;
            public byte Green;
            public byte Blue;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct Stub
        {
            public UInt64 X8;
            public UInt64 X16;
            public UInt64 X24;
            public UInt64 X32;
            public UInt16 X34;
            public byte X35;
        }

        /// <summary>
        /// Sits at offsets 2–20 of ProtocolData, 19 bytes in all. This class reads or writes only
        /// the connection, slider range, slider position and filter fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct ViewData
        {
            public Connection connection;
            public UInt16 ProgressBarValMin;
            public UInt16 ProgressBarValMax;
            public UInt16 SliderRangeMin;
            public UInt16 SliderRangeMax;
            public UInt16 SliderPosLeft;
            public UInt16 SliderPosRight;
            public byte FirstFilterStageKoeff;
            public byte SecondFilterStageKoeff;
            public UInt16 DACRangeMin;
            public UInt16 DACRangeMax;
        }


    }
}
