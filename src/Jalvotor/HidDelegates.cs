/*
 * Callback signatures for device insertion and removal, received data or reports, and write
 * success.
 */
namespace Jalvotor
{
    public delegate void InsertedEventHandler();

    public delegate void ReadCallback(HidDeviceData data);

    public delegate void ReadReportCallback(HidReport report);

    public delegate void RemovedEventHandler();

    public delegate void WriteCallback(bool success);
}
