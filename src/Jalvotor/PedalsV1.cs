  using System;
  using System.Windows.Controls;


  namespace Jalvotor
  {
    using System.Runtime.InteropServices;
    /// <summary>
    /// Auto layout is fine here because this class is never marshalled. Only the nested Sequential,
    /// Pack = 1 types are mapped onto report bytes.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    class PedalsV1 : OneDevice
    {
        /// <summary>
        /// Vendor and product IDs used to match the USB device. PedalsV2 uses the same pair, so the
        /// IDs alone do not tell the two classes apart.
        /// </summary>
        static int _vendor = 0x0483;
        static int _product = 0x574E;

        /// <summary>
        /// Report IDs used by this unit. Only WriteDataReportId is applied in the shown code, to
        /// every outgoing packet.
        /// </summary>
        private const int AxisReportId = 1;
        private const int WriteDataReportId = 2;
        private const int DataReportId = 3;
        public AxisData axisData;
        public TextBlock SoftwareVersionLabel;

        private bool _isAttached = false;
        public override bool IsAttached
        {
            get { return _isAttached; }
            set { _isAttached = value; }
        }
        private bool _isCalibrate = false;
        public override bool IsCalibrate
        {
            get { return _isCalibrate; }
            set { _isCalibrate = value; }
        }

        private bool _isSelected = false;
        public override bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
            }
        }
        private bool _isDebugMode = false;
        public override bool IsDebug
        {
            get
            {
                return _isDebugMode;
            }
            set
            {
                _isDebugMode = value;
                // Both branches assign the same value, so the three pedal views always end up
                // matching _isDebugMode.
                if (_isDebugMode)
                {
                    Throttle.View.IsDebug = _isDebugMode;
                    Brake.View.IsDebug = _isDebugMode;
                    Clutch.View.IsDebug = _isDebugMode;
                }
                else
                {
                    Throttle.View.IsDebug = _isDebugMode;
                    Brake.View.IsDebug = _isDebugMode;
                    Clutch.View.IsDebug = _isDebugMode;
                }


            }
        }

        private bool _debugSpKey = false;
        public override bool DebugSpKey
        {
            get => _debugSpKey;
            set
            {
                _debugSpKey = value;
                // Both branches pass the same value to all three pedal views.
                if (_debugSpKey)
                {
                    Throttle.View.DebugSpKey = _debugSpKey;
                    Brake.View.DebugSpKey = _debugSpKey;
                    Clutch.View.DebugSpKey = _debugSpKey;
                }
                else
                {
                    Throttle.View.DebugSpKey = _debugSpKey;
                    Brake.View.DebugSpKey = _debugSpKey;
                    Clutch.View.DebugSpKey = _debugSpKey;
                }

            }
        }

        /// <summary>
        /// One byte on the wire, the first byte of ProtocolData. The value 0 is not a member, and
        /// ParseAndUpdateView treats 0 as "no command".
        /// </summary>
        public enum Code : byte
        {
            TrottleStartCalibrate = 0xA1,      //Hid репорт для запуска калибровки газа
            TrottleFinishCalibrate = 0xA2,     //Hid репорт для завершения калибровки газа
            BrakeStartCalibrate = 0xA3,        //Hid репорт для запуска калибровки тормоза
            BrakeFinishCalibrate = 0xA4,       //Hid репорт для завершения калибровки тормоза
            ClutchStartCalibrate = 0xA5,       //Hid репорт для запуска калибровки сцепления
            ClutchFinishCalibrate = 0xA6,      //Hid репорт для завершения калибровки сцепления
            SettingsChange = 0x0B,             //Hid репорт для смены настроек
            ResetSettings = 0x0C,              //Hid репорт для сброса настроек
            RequestDataFromUI = 0xD1,          //Hid репорт для запроса данных из MCU
            ConfirmDataFromUI = 0xD2,          //Hid репорт для подтверждения перезагрузки MCU и передачи данных на UI  
            ConfirmDataToUI = 0xD3             //Hid репорт для подтверждения перезагрузки MCU
        }

        public enum Name
        {
            Throttle,                           //Педаль газа
            Brake,                              //Педаль тормоза
            Clutch                              //Педаль сцепления
        }


        /// <summary>
        /// Pack = 1 with Sequential layout gives no padding, so this struct is 1 + 2*6 + 1 + 1 +
        /// 2*2 = 19 bytes. Field order and types must match the firmware byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct PedalData
        {
            public byte ConnectStatus;            //Статус подключения
            public ushort ProgressBarValMin;      //Минимальное значение прогресс бара
            public ushort ProgressBarValMax;      //Максимальное значение прогресс бара
            public ushort SliderRangeMin;         //Минимальный порог реагирования педали (0 - 1023)
            public ushort SliderRangeMax;         //Максимальный порог реагирования педали(0 - 1023)
            public ushort SliderPosLeft;          //Левое положение сдайдера для установки
            public ushort SliderPosRight;         //Правое положение сдайдера для установки
            public byte FirstFilterStageKoeff;    //Первая ступень фильтрации
            public byte SecondFilterStageKoeff;   //Вторая ступень фильтрации
            public ushort DACRangeMin;            //Минимальное значение на выходе с ЦАП
            public ushort DACRangeMax;            //Максимальное значение на выходе с ЦАП
        }

        /// <summary>
        /// Wire packet: code (1) + kg (1) + three PedalData (3 * 19 = 57) + FlashCount (2) +
        /// Version (2) + Report_Id (1) = 64 bytes. Reordering or retyping any field shifts
        /// everything after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class ProtocolData
        {
            public Code operation_code;           //Код операции

            /// <summary>
            /// Stored as hundredths of the view coefficient. KgValueDevider (100) converts in both
            /// directions.
            /// </summary>
            public byte BrakeKgValue;             //Сила нажатия

            public PedalData TrPedal;             //Педаль газа
            public PedalData BrPedal;             //Педаль тормоза
            public PedalData ClPedal;             //Педаль сцепления

            public ushort FlashCount;             //Счетчик перезаписей

            public ushort Version;                //Версия прошивки

            public byte Report_Id;
        }

        /// <summary>
        ///Структура данных для парсинга принятых данных
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct AxisData
        {
            public ushort ThrottleData;             //Поле для парсинга данных газа
            public ushort BrakeData;                //Поле для парсинга данных тормоза
            public ushort ClutchData;               //Поле для парсинга данных сцепления
            public byte Report_Id;                  //ID репорта
        }

        public ProtocolData protocolData = new ProtocolData();

        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
        public class OnePedal
        {
            public Name name;
            public DeviceView View;
        }

        /// <summary>
        /// Each View must be assigned before debug toggles, parsing or calibration run, because all
        /// of them dereference View without checks.
        /// </summary>
        public OnePedal Throttle = new OnePedal() { name = Name.Throttle };
        public OnePedal Brake = new OnePedal() { name = Name.Brake };
        public OnePedal Clutch = new OnePedal() { name = Name.Clutch };

        ArrToStructConverter<AxisData> AxisConverter = new ArrToStructConverter<AxisData>();
        ArrToStructConverter<ProtocolData> ProtocolConverter = new ArrToStructConverter<ProtocolData>();
        StructToArrConverter<ProtocolData> ConverterToMCU = new StructToArrConverter<ProtocolData>();

        /// <summary>
        /// Scale between BrakeKgValue and LoadKgKoeff. For example, 50 in the packet gives 0.5 in
        /// the view.
        /// </summary>
        int KgValueDevider = 100;
        string _calibrLabel = "Fully depress and release the pedal ";

        public PedalsV1()
        {
            this.VendorId = _vendor;
            this.ProductId = _product;
        }

        /// <summary>
        /// Метод для парсинга данных значений осей
        /// </summary>
        public override void ParseAndUpdateAxis()
        {
            // Axis values are shown only after the attach handshake (ConfirmDataFromUI) has set
            // _isAttached. Before that, incoming data is ignored.
            if (_isAttached)
            {
                // Reads little-endian ushorts at offsets 0, 2 and 4 of the report data, matching
                // the AxisData field order.
                Throttle.View.CurrentAxleValue = System.BitConverter.ToUInt16(hidReport.Data, 0);
                Brake.View.CurrentAxleValue = System.BitConverter.ToUInt16(hidReport.Data, 2);
                Clutch.View.CurrentAxleValue = System.BitConverter.ToUInt16(hidReport.Data, 4);
                // Re-runs the handling for the last parsed operation_code. Any code still stored
                // there is acted on again with every axis report.
                CheakCodes();
            }
        }

        /// <summary>
        /// Метод для проверки валидности считынных данных и их передачи
        /// </summary>
        public override void ParseAndUpdateView()
        {
            if (hidReport != null)
            {
                var data = hidReport.Data;
                // Forces the buffer to 65 bytes, zero-padding a short report or cutting a long
                // one, so the converter always sees a fixed-size input.
                Array.Resize(ref data, 65);
                protocolData.Report_Id = hidReport.ReportId;
                protocolData = ProtocolConverter.GetData(data) as ProtocolData;

                Version = protocolData.Version;

                // A zero code means the packet carries no command, so neither CheakCodes nor the
                // view refresh runs.
                if (protocolData.operation_code != default && CanAttach)
                {
                    CheakCodes();
                    UpdateView();
                }
            }
        }

        /// <summary>
        /// Метод для обновления полей структуры для отправки на MCU
        /// </summary>
        public override object UpdateProtocolData(object protocolData, object report)
        {
            var packet = protocolData as ProtocolData;
            var hidReport = report as HidReport;

            if (hidReport != null)
            {
                // Serialises the whole ProtocolData, so every write sends the full current
                // settings along with the operation code.
                hidReport.Data = ConverterToMCU.GetData(packet) as byte[];
            }

            return hidReport;
        }

        /// <summary>
        /// Метод для парсинга структуры данных с MCU в структуру с параметрами для View
        /// </summary>
        public override object ProtocolToView(object device, object data)
        {
            var onePedal = device as OnePedal;
            // Unboxes a PedalData. Passing any other type throws InvalidCastException.
            var parsingData = (PedalData)data;

            onePedal.View.RangeMinimum = parsingData.SliderRangeMin;
            onePedal.View.RangeMaximum = parsingData.SliderRangeMax;

            onePedal.View.LeftPosition = parsingData.SliderPosLeft;
            onePedal.View.RightPosition = parsingData.SliderPosRight;

            onePedal.View.CalibrDeviceLabel = _calibrLabel;

            // The filter coefficient is used directly as a combo-box index, so the values the
            // firmware sends must line up with the item order in the view.
            onePedal.View.FirstStageBox.SelectedIndex = parsingData.FirstFilterStageKoeff;
            onePedal.View.SecondStageBox.SelectedIndex = parsingData.SecondFilterStageKoeff;

            onePedal.View.linearity.IsEnabled = false;

            return onePedal;
        }

        /// <summary>
        /// Метод для вывода нужных значений на экран
        /// </summary>
        public override void UpdateView()
        {
            UpdateSoftwareVersionView(protocolData.Version, SoftwareVersionLabel);
            Throttle = ProtocolToView(Throttle, protocolData.TrPedal) as OnePedal;
            Brake = ProtocolToView(Brake, protocolData.BrPedal) as OnePedal;

            // Values up to 10 are multiplied by 10 before scaling. For example, 5 becomes 50 and
            // shows as 0.5, and 10 becomes 100 and shows as 1.0. A value of 11 is left unchanged
            // and shows as 0.11.
            if (protocolData.BrakeKgValue <= KgValueDevider / 10)
            {
                protocolData.BrakeKgValue = (byte)(protocolData.BrakeKgValue * (KgValueDevider / 10));
            }
            // Divides by 100. For example, 75 becomes 0.75.
            Brake.View.LoadKgKoeff = (double)protocolData.BrakeKgValue / KgValueDevider;
            Clutch = ProtocolToView(Clutch, protocolData.ClPedal) as OnePedal;
        }
        /// <summary>
        /// Метод для парсинга структуры данных с View в структуру с параметрами для MCU
        /// </summary>
        public override object ViewToProtocol(object device, object data)
        {
            var onePedal = device as OnePedal;
            var parsingData = (PedalData)data;

            parsingData.SliderPosLeft = (ushort)onePedal.View.LeftPosition;
            parsingData.SliderPosRight = (ushort)onePedal.View.RightPosition;

            parsingData.FirstFilterStageKoeff = (byte)onePedal.View.FirstStageBox.SelectedIndex;
            parsingData.SecondFilterStageKoeff = (byte)onePedal.View.SecondStageBox.SelectedIndex;

            return parsingData;
        }

        /// <summary>
        /// Метод для обновления переменных хранящих данные с View и записи их в структуру для MCU
        /// </summary>
        public override void UpdateMCUData(object a)
        {
            protocolData.TrPedal = (PedalData)ViewToProtocol(Throttle, protocolData.TrPedal);
            protocolData.BrPedal = (PedalData)ViewToProtocol(Brake, protocolData.BrPedal);
            // Inverse of UpdateView: 0.5 becomes 50. The product is rounded, so 0.29, whose
            // binary product is 28.999…, gives 29 and 0.759 gives 76. Coefficients above 2.55
            // wrap when cast to byte.
            protocolData.BrakeKgValue = (byte)(int)Math.Round(Brake.View.LoadKgKoeff * KgValueDevider);
            protocolData.ClPedal = (PedalData)ViewToProtocol(Clutch, protocolData.ClPedal);

            WriteDataToMCU(Code.SettingsChange);
        }

        /// <summary>
        /// Метод для записи данных в помощью репорта
        /// </summary>
        public override void WriteDataToMCU(object a)
        {
            // The argument must be a boxed Code. Anything else throws InvalidCastException.
            var code = (Code)a;

            if (hidReport != null)
            {
                hidReport.ReportId = WriteDataReportId;
            }

            // The code goes out through protocolData and is cleared once the report is built, so
            // CheakCodes acts only on codes the device sent.
            protocolData.operation_code = code;

            hidReport = UpdateProtocolData(protocolData, hidReport) as HidReport;
            protocolData.operation_code = default;

            if (hidDevice != null)
                hidDevice.WriteReport(hidReport);

        }

        /// <summary>
        /// Метод для сброса настроек устройства
        /// </summary>
        public override void ResetSettings()
        {
            WriteDataToMCU(Code.ResetSettings);
        }

        /// <summary>
        /// Метод для обновления кода генерируемого устройством в зависимости от действий пользвателя
        /// </summary>
        public override void UpdateCode()
        {

        }

        /// <summary>
        /// Метод для запроса данных
        /// </summary>
        public override void RequestData()
        {
            WriteDataToMCU(Code.RequestDataFromUI);
        }

        /// <summary>
        /// Метод для чтения взависимости от отправленного кода
        /// </summary>
        public void CheakCodes()
        {
            // Each finish-calibration or reset acknowledgement triggers a fresh data request, so
            // the view is reloaded with the values the device now holds.
            switch (protocolData.operation_code)
            {
                case Code.ResetSettings:
                    WriteDataToMCU(Code.RequestDataFromUI);
                    break;
                case Code.TrottleFinishCalibrate:
                    WriteDataToMCU(Code.RequestDataFromUI);
                    Throttle.View.IsCalibrate = false;
                    break;
                case Code.BrakeFinishCalibrate:
                    WriteDataToMCU(Code.RequestDataFromUI);
                    Brake.View.IsCalibrate = false;
                    break;
                case Code.ClutchFinishCalibrate:
                    WriteDataToMCU(Code.RequestDataFromUI);
                    Clutch.View.IsCalibrate = false;
                    break;
                // Handshake step: the reply goes out first, and only then are axis updates enabled
                // through IsAttached.
                case Code.ConfirmDataFromUI:
                    if (CanAttach)
                    {
                        WriteDataToMCU(Code.ConfirmDataToUI);
                        IsAttached = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Toggles calibration for the pedal whose name matches b.ToString(). A first call sends
        /// the start code, and a second call sends the finish code. The view flag is cleared only
        /// when the device echoes the finish code back through CheakCodes.
        /// </summary>
        public override void CalibrationCycle(object a, object b)
        {
            // If b matches no name, this placeholder has no View, so the next line throws.
            OnePedal pedal = new OnePedal();
            if (b.ToString() == Name.Throttle.ToString())
            {
                pedal = Throttle;
            }
            else if (b.ToString() == Name.Brake.ToString())
            {
                pedal = Brake;
            }
            else if (b.ToString() == Name.Clutch.ToString())
            {
                pedal = Clutch;
            }


            if (pedal.View.IsCalibrate)
            {
                switch (pedal.name)
                {
                    case Name.Throttle:
                        WriteDataToMCU(Code.TrottleFinishCalibrate);
                        break;
                    case Name.Brake:
                        WriteDataToMCU(Code.BrakeFinishCalibrate);
                        break;
                    case Name.Clutch:
                        WriteDataToMCU(Code.ClutchFinishCalibrate);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (pedal.name)
                {
                    case Name.Throttle:
                        WriteDataToMCU(Code.TrottleStartCalibrate);
                        break;
                    case Name.Brake:
                        WriteDataToMCU(Code.BrakeStartCalibrate);
                        break;
                    case Name.Clutch:
                        WriteDataToMCU(Code.ClutchStartCalibrate);
                        break;
                    default:
                        break;
                }

                pedal.View.IsCalibrate = true;
            }
        }
      }
  }
