/*
 * Minimal transport: connection, bootloader state and received size are read as ints, and one
 * command byte is sent with one value byte.
 */
using System;

namespace IxnoRia.Device
{
    /// <summary>
    /// Transporte de un dispositivo Jalvotor respaldado por HID.
    /// </summary>
    interface IFirmwareHidDevice : IDisposable
    {
        bool IsConnected { get; }
        int BootloaderState { get; }
        int BootloaderReceivedSize { get; }
        void SendCommand(byte command, byte value);
    }
}
