/*
 * Success is 0, failure reasons run from 1 to 8, and NoAnswer stands apart at 255; the underlying
 * type is int.
 */
namespace IxnoRia.Device
{
    // Motivo del retorno de los comandos BSL.
    internal enum BslMessage
    {
        Success = 0,
        FlashWriteCheckFailed = 1,
        FlashFailBitSet = 2,
        VoltageChanged = 3,
        BslLocked = 4,
        PasswordError = 5,
        ByteWriteForbidden = 6,
        UnknownCommand = 7,
        PacketTooLong = 8,
        NoAnswer = 255
    }
}
