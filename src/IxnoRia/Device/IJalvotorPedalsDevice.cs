/*
 * Contract for one connected pedal peripheral. Readings come back through Try methods that return
 * a bool and fill out values. Changes go out as a command byte plus a value byte, either per axis
 * or for ABS, and live samples arrive by event. Axes are addressed by an int index.
 */
using System;
using IxnoRia.Models;

namespace IxnoRia.Device
{
    /// <summary>
    /// Contrato comun de los perifericos Jalvotor HID.
    /// </summary>
    interface IJalvotorPedalsDevice : IDisposable
    {
        string DeviceKey { get; }
        DeviceCapabilities Capabilities { get; }
        bool IsConnected { get; }
        /// <summary>
        /// Muestra de telemetria recibida del dispositivo.
        /// </summary>
        event Action<long, ushort, ushort, ushort> TelemetrySampleReceived;

        ushort GetAxisValue(int axisIndex);
        ushort GetCurveInput(int axisIndex);
        bool TryGetRawAxisValue(int axisIndex, out ushort value);
        bool TryGetBrakeForce(out ushort currentDeciKg, out ushort fullOutputDeciKg);
        /// <summary>
        /// Seven per-axis bytes come back in one call: two dead zones, four curve values and the
        /// filter level.
        /// </summary>
        bool TryGetSettings(int axisIndex,
                            out byte startDeadZone, out byte endDeadZone,
                            out byte curve1, out byte curve2, out byte curve3, out byte curve4, out byte filterLevel);
        bool TryGetFirmwareVersion(out string version);
        bool TryGetAbsStatus(out bool powerConnected, out bool shakerConnected);
        bool SendAxisCommand(int axisIndex, byte command, byte value);
        bool SendAbsCommand(byte command, byte value);
        bool RequestFirmwareBootloader();
        bool ResetAllPedals();
    }
}
