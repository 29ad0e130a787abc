/*
 * Two device modes, non-overlapped and overlapped, fixed at values 0 and 1.
 */
namespace Jalvotor
{
    public enum DeviceMode
    {
        NonOverlapped = 0,
        Overlapped = 1
    }
}
