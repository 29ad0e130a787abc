/*
 * Simulator feed contract: Start and Stop control reading, and ABS state, speed and brake arrive
 * as events.
 */
using System;

namespace IxnoRia
{
    interface ISimTelemetryReader : IDisposable
    {
        string SimName { get; }
        bool IsSimRunning();
        void Start();
        void Stop();
        event Action<bool> AbsActiveChanged;
        event Action<float> SpeedChanged;
        event Action<float> BrakeChanged;
    }
}
