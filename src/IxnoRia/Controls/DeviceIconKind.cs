/*
 * Default enum numbering applies, so Chrono is 0 and Bootloader is 6.
 */
namespace IxnoRia.Controls
{
    /// <summary>
    /// Iconos de la navegacion principal.
    /// </summary>
    internal enum DeviceIconKind
    {
        Chrono,
        M2,
        Handbrake,
        Telemetry,
        Settings,
        AbsLink,
        Bootloader
    }
}
