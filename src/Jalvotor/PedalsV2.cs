  using System;
  using System.Windows.Controls;


  namespace Jalvotor
  {
    using System.Runtime.InteropServices;
    /// <summary>
    /// Same flow as PedalsV1, with a different packet layout: this version adds a Connection byte
    /// and a Stub.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    class PedalsV2 : OneDevice
    {
        static int _vendor = 0x0483;
        static int _product = 0x574E;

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
        /// One byte on the wire. 0 is not a member and is treated as "no command" when parsing.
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

        /// <summary>
        /// Флаги подключенных педалей
        /// </summary>
        [Flags]
        public enum Connection : byte
        {
            None = 0,
            ThrottleConnection = 1,             //Педаль газа подключена
            BrakeConnection = 2,                //Педаль тормоза подключена
            ClutchConnection = 4,               //Педаль сцепления подключена
        }

        public enum Name
        {
            Throttle,                           //Педаль газа
            Brake,                              //Педаль тормоза
            Clutch                              //Педаль сцепления
        }


        /// <summary>
        /// Nineteen bytes fewer than in PedalsV1: this version has no ConnectStatus and no
        /// progress-bar fields, so it is 15 bytes per pedal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct PedalData
        {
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
        /// Заполнитель пакета
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct Stub
        {
            public ulong X8;
            public uint X12;
            public ushort X14;
        }

        /// <summary>
        /// Packet: 1 + 1 + 1 + 3 * 15 + 14 + 2 + 2 + 1 = 67 bytes. ParseAndUpdateView resizes input
        /// to 65, so the last two bytes (part of Version and Report_Id) come from zero padding or
        /// truncation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class ProtocolData
        {
            public Code operation_code;           //Код операции

            public byte BrakeKgValue;             //Сила нажатия

            public Connection connection;         //Подключенные педали

            public PedalData TrPedal;             //Педаль газа
            public PedalData BrPedal;             //Педаль тормоза
            public PedalData ClPedal;             //Педаль сцепления

            public Stub stub;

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

        public OnePedal Throttle = new OnePedal() { name = Name.Throttle };
        public OnePedal Brake = new OnePedal() { name = Name.Brake };
        public OnePedal Clutch = new OnePedal() { name = Name.Clutch };

        ArrToStructConverter<AxisData> AxisConverter = new ArrToStructConverter<AxisData>();
        ArrToStructConverter<ProtocolData> ProtocolConverter = new ArrToStructConverter<ProtocolData>();
        StructToArrConverter<ProtocolData> ConverterToMCU = new StructToArrConverter<ProtocolData>();

        int KgValueDevider = 100;
        string _calibrLabel = "Fully depress and release the pedal ";

        public PedalsV2()
        {
            this.VendorId = _vendor;
            this.ProductId = _product;
        }

        /// <summary>
        /// Метод для парсинга данных значений осей
        /// </summary>
        public override void ParseAndUpdateAxis()
        {
            // Axis data is applied only after the ConfirmDataFromUI handshake has set _isAttached.
            if (_isAttached)
            {
                Throttle.View.CurrentAxleValue = System.BitConverter.ToUInt16(hidReport.Data, 0);
                Brake.View.CurrentAxleValue = System.BitConverter.ToUInt16(hidReport.Data, 2);
                Clutch.View.CurrentAxleValue = System.BitConverter.ToUInt16(hidReport.Data, 4);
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
                // Pads or truncates the buffer to 65 bytes before conversion.
                Array.Resize(ref data, 65);
                protocolData.Report_Id = hidReport.ReportId;
                protocolData = ProtocolConverter.GetData(data) as ProtocolData;

                Version = protocolData.Version;

                // A zero code means the packet carries no command, so nothing is dispatched and
                // the view is not refreshed.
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

            // Unlike PedalsV1, the report is not null-checked here. The only caller in this class
            // checks it first.
            hidReport.Data = ConverterToMCU.GetData(packet) as byte[];

            return hidReport;
        }

        /// <summary>
        /// Метод для парсинга структуры данных с MCU в структуру с параметрами для View
        /// </summary>
        public override object ProtocolToView(object device, object data)
        {
            var onePedal = device as OnePedal;
            var parsingData = (PedalData)data;

            onePedal.View.RangeMinimum = parsingData.SliderRangeMin;
            onePedal.View.RangeMaximum = parsingData.SliderRangeMax;

            onePedal.View.LeftPosition = parsingData.SliderPosLeft;
            onePedal.View.RightPosition = parsingData.SliderPosRight;

            onePedal.View.CalibrDeviceLabel = _calibrLabel;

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

            // Device values up to 10 are scaled by 10. For example, 8 becomes 80 and shows as 0.8.
            if (protocolData.BrakeKgValue <= KgValueDevider / 10)
            {
                protocolData.BrakeKgValue = (byte)(protocolData.BrakeKgValue * (KgValueDevider / 10));
            }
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
            // For example, a coefficient of 0.5 is sent as 50. The product is rounded to whole
            // hundredths, so 0.29 (28.999… in binary) is sent as 29.
            protocolData.BrakeKgValue = (byte)(int)Math.Round(Brake.View.LoadKgKoeff * KgValueDevider);
            protocolData.ClPedal = (PedalData)ViewToProtocol(Clutch, protocolData.ClPedal);

            WriteDataToMCU(Code.SettingsChange);
        }

        /// <summary>
        /// Метод для записи данных в помощью репорта
        /// </summary>
        public override void WriteDataToMCU(object a)
        {
            var code = (Code)a;

            // Nothing is sent until a report has been received, because the outgoing report object
            // is reused from the incoming one.
            if (hidReport != null)
            {
                hidReport.ReportId = WriteDataReportId;

                // Cleared once the report is built, so CheakCodes acts only on codes the device
                // sent.
                protocolData.operation_code = code;

                hidReport = UpdateProtocolData(protocolData, hidReport) as HidReport;
                protocolData.operation_code = default;

                if (hidDevice != null)
                    hidDevice.WriteReport(hidReport);
            }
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
        /// The same toggle as in PedalsV1. The view flag is set to true on start and cleared only
        /// when the finish code comes back in CheakCodes.
        /// </summary>
        public override void CalibrationCycle(object a, object b)
        {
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

        /// <summary>
        /// Метод для чтения взависимости от отправленного кода
        /// </summary>
        public void CheakCodes()
        {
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
                // Reply first, then enable axis updates.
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
        /// Метод для проверки подключения педали сцепления
        /// </summary>
        public void CheakConnection()
        {
            // Only the clutch bit is evaluated. Once CanConnect is true it is never set back to
            // false here, even when the bit later clears.
            var connection = protocolData.connection;

            if ((connection & Connection.ClutchConnection) == Connection.ClutchConnection)
            {
                Clutch.View.CanConnect = true;
                Clutch.View.ConnectCheck.IsChecked = true;
            }
            else
            {
                Clutch.View.ConnectCheck.IsChecked = false;
            }
        }
      }
  }
