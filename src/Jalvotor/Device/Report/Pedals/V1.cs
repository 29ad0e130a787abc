/*
 * Describes version-one payloads of the pedal device: operation codes, per-pedal range and filter
 * settings, a full settings report and an axis reading. Every struct and class here uses Pack = 1,
 * so its size follows directly from its field sizes in declaration order.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalvotor.Device.Report.Pedals
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    class V1 : Protocol
    {
        /// <summary>
        /// The three codes 0xd1 to 0xd3 have the same values as Pedals.BaseCode.
        /// </summary>
        public enum Code : byte
        {
            TrottleStartCalibrate = 0xa1,
            TrottleFinishCalibrate = 0xa2,
            BrakeStartCalibrate = 0xa3,
            BrakeFinishCalibrate = 0xa4,
            ClutchStartCalibrate = 0xa5,
            ClutchFinishCalibrate = 0xa6,
            SettingsChange = 0xb,
            ResetSettings = 0xc,
            RequestDataFromUI = 0xd1,
            ConfirmDataFromUI = 0xd2,
            ConfirmDataToUI = 0xd3
        }

        /// <summary>
        /// Each pedal takes 19 bytes: 1 + 6 × 2 + 2 × 1 + 2 × 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct PedalData
        {
            public byte ConnectStatus;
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

        /// <summary>
        /// Holds three PedalData blocks in throttle, brake, clutch order, for a total of 1 + 1 + 3
        /// × 19 + 2 + 2 + 1 = 64 bytes. That matches ReportBase in size but places Report_Id last
        /// instead of first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class ProtocolData
        {
            public Code operation_code;
            public byte BrakeKgValue;
            public PedalData TrPedal;
            public PedalData BrPedal;
            public PedalData ClPedal;
            public UInt16 FlashCount;
            public UInt16 Version;
            public byte Report_Id;
        }

        /// <summary>
        /// Three 16-bit axis values plus a trailing report ID, 7 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct AxisData
        {
            public UInt16 ThrottleData;
            public UInt16 BrakeData;
            public UInt16 ClutchData;
            public byte Report_Id;
        }
    }
}
