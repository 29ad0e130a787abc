/*
 * Declares, without any implementation, the members a device class must provide, grouped as
 * parsing, view updates, calibration, software version display and writing.
 */
using System;
using System.IO.Ports;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Jalvotor
{
    public interface DeviceInterface
    {
        #region Parse
        void ParseAxis();
        void ParseProtocol();
        #endregion

        #region GUI
        /// <summary>
        /// Each method here taking one object state and returning void fits the
        /// System.Threading.TimerCallback delegate shape, so it can be passed wherever that
        /// delegate is expected.
        /// </summary>
        void UpdateView(object state);
        void UpdateProtocol(object state);
        void UpdateAxisData(object state);
        #endregion

        #region Calibration
        void CalibrationCycle(object state);
        #endregion

        #region Software Version
        void UpdateSoftwareVersionView();
        #endregion

        #region Write
        void WriteDataToMCU(object state);
        #endregion
    }
}
