/*
 * Holds report ID constants and a 64-byte report layout for the pedal device, which V1 inherits
 * and extends with its own payload layouts. With Pack = 1 the ReportBase fields sum to 1 + 1 + 2 +
 * 4 + 48 + 4 + 1 + 2 + 1 = 64 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalvotor.Device.Report.Pedals
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    class Protocol
    {
        /// <summary>
        /// These have the same values as Pedals.ReportID but are typed as ushort rather than byte.
        /// </summary>
        public const ushort ReadAxisReportId = 1;
        public const ushort WriteDataReportId = 2;
        public const ushort ReadDataReportId = 3;

        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class ReportBase
        {
            public byte Code;
            public byte X2;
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
            public UInt16 Version;
            public byte X64;
        }

    }
}
