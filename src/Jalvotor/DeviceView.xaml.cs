/*
 * Code-behind for a WPF control that shows one input device's axis reading, its selected range, a
 * load value in kg and a linearity curve, and lets the user change them. The host pushes raw
 * readings and settings in through the public properties, and each setter updates the matching
 * child controls. User actions are forwarded out through events, and DeviceViewChange follows each
 * committed change. The private map helper drives the percent and kg conversions, and ViewLoaded
 * gates handlers that fire while the constructor is still setting up the controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace Jalvotor
{

    /// <summary>
    /// Interaction logic for DeviceView.xaml
    /// </summary>
    public partial class DeviceView : UserControl
    {
        /// <summary>
        /// Default raw range; RangeMinimum and RangeMaximum start from these values and can be
        /// replaced by the host.
        /// </summary>
        readonly static double _min = 0;
        readonly static double _max = 32767;

        /// <summary>
        /// Light grey used for both the slider range and the text while disconnected.
        /// </summary>
        Brush _NCBrush = new SolidColorBrush(Color.FromRgb(240, 240, 240));
        /// <summary>
        /// True means the debug grid is hidden. AdvButton_Click reads this to decide which way to
        /// toggle.
        /// </summary>
        bool _AdvButState = true;

        double kgMinConst = 0;
        /// <summary>
        /// Kg span for the full raw range before LoadKgKoeff scales it; with a coefficient of 1 the
        /// full range maps to 0..96 kg.
        /// </summary>
        double kgMaxConst = 96;

        string deviceName = "Name:";
        string _calibrateLabel = "Fully depress and release the 'device'";
       
        /// <summary>
        /// Holds the current kg limits and reading. kgValueMin and kgValueMax must be refreshed by
        /// CalculateKgValueLimits before CalculateKgValue uses them.
        /// </summary>
        private struct LoadPress
        {
            public double koeff;
            public double kgValueCur;
            public double kgValueMin;
            public double kgValueMax;
        }
        private LoadPress _loadPress;

        /// <summary>
        /// Captured in UptadeElements before anything recolours the controls, so
        /// ConnectCheck_Checked can restore the original look.
        /// </summary>
        Brush _defaultTextBrush;
        Brush _defaultBrush;

        double _rangeMinimum = _min;
        double _rangeMaximum = _max;
        double _leftTumbPos = _min;
        double _rightTumbPos = _max;
        double _loadKoeff = 1;
        static double _calibrValue;
        double _axleValue;
        double _lineriatyValue;
        byte[] _linearityArray = new byte[4];
        bool _viewLoaded = false;
        bool _debugSpKey = false;
        bool _canConnect = false;

        public static readonly DependencyProperty IsKgValueProperty =
        DependencyProperty.Register("IsKgValue", typeof(bool),
        typeof(DeviceView), new FrameworkPropertyMetadata(true, new PropertyChangedCallback(IsKgValuePropertyChanged)));
        /// <summary>
        /// The default is true, so the UptadeElements path does not run this callback; the kg
        /// labels start visible until the value changes.
        /// </summary>
        public bool IsKgValue
        {
            get { return (bool)GetValue(IsKgValueProperty); }
            set { SetValue(IsKgValueProperty, value); }
        }

        private static void IsKgValuePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is DeviceView deviceView)
            {
                deviceView.IsKgValue = (bool)e.NewValue;
                if (deviceView.IsKgValue)
                {
                    deviceView.kgFromLabel.Visibility = Visibility.Visible;
                    deviceView.kgToLabel.Visibility = Visibility.Visible;
                    deviceView.kgValueLabel.Visibility = Visibility.Visible;
                    deviceView.KgKoeffPanel.Visibility = Visibility.Visible;

                }
                else
                {
                    deviceView.kgFromLabel.Visibility = Visibility.Collapsed;
                    deviceView.kgToLabel.Visibility = Visibility.Collapsed;
                    deviceView.kgValueLabel.Visibility = Visibility.Collapsed;
                    // The coefficient panel is Hidden rather than Collapsed, so it keeps its
                    // layout space while the labels give up theirs.
                    deviceView.KgKoeffPanel.Visibility = Visibility.Hidden;

                }
            }
        }

        public static readonly DependencyProperty IsCalibrateProperty =
        DependencyProperty.Register("IsCalibrate", typeof(bool),
        typeof(DeviceView), new FrameworkPropertyMetadata(true, new PropertyChangedCallback(IsCalibratePropertyChanged)));
        /// <summary>
        /// While true, CurrentAxleValue and CurrentLinearityValue store incoming values but do not
        /// update the display.
        /// </summary>
        public bool IsCalibrate
        {
            get { return (bool)GetValue(IsCalibrateProperty); }
            set { SetValue(IsCalibrateProperty, value); }
        }

        private static void IsCalibratePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is DeviceView deviceView)
            {
                deviceView.IsCalibrate = (bool)e.NewValue;
                if (deviceView.IsCalibrate)
                {
                    deviceView.calibrationButton.Content = "Done";
                    deviceView.progressBar.IsIndeterminate = true;
                    deviceView.calibrStatusLabel.Visibility = Visibility.Visible;
                    deviceView.loadValue.Text = "CALIBRATION...";
                    // The range slider is locked during calibration so the range cannot change
                    // while the device limits are being measured.
                    deviceView.rangeSlider.IsEnabled = false;
                }
                else
                {
                    deviceView.calibrationButton.Content = "Calibrate";
                    deviceView.progressBar.IsIndeterminate = false;
                    deviceView.calibrStatusLabel.Visibility = Visibility.Collapsed;
                    // The reading text is reset to "0%" and only changes again when the next
                    // CurrentAxleValue arrives.
                    deviceView.loadValue.Text = "0%";
                    deviceView.rangeSlider.IsEnabled = true;
                }

            }
        }

        public static readonly DependencyProperty IsDebugProperty =
        DependencyProperty.Register("IsDebug", typeof(bool),
        typeof(DeviceView), new FrameworkPropertyMetadata(true, new PropertyChangedCallback(IsDebugPropertyChanged)));
        public bool IsDebug
        {
            get { return (bool)GetValue(IsDebugProperty); }
            set { SetValue(IsDebugProperty, value); }
        }

        private static void IsDebugPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            if (source is DeviceView deviceView)
            {
                deviceView.IsDebug = (bool)e.NewValue;
                if (deviceView.IsDebug)
                {
                    deviceView.AdvancedButton.Visibility = Visibility.Visible;
                }
                else
                {
                    // Turning debug off also hides the debug grid, but turning it on only shows
                    // the button and leaves the grid as it was.
                    deviceView.AdvancedButton.Visibility = Visibility.Hidden;
                    deviceView.DebugGrid.Visibility = Visibility.Hidden;
                }
            }
        }

        public event EventHandler DeviceViewChange;
        public event EventHandler CalibrateClick;
        /// <summary>
        /// While DebugSpKey is set, this button toggles debug mode instead of raising
        /// CalibrateClick.
        /// </summary>
        private void CalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            if (_debugSpKey)
            {
                IsDebug = !IsDebug;
            }
            else
            {
                CalibrateClick?.Invoke(this, e);
            }
        }
         //  Advanced button handler  //
        private void AdvButton_Click(object sender, RoutedEventArgs e)
        {
             // Toggles on the current state. The hide path is queued on the dispatcher and runs
             // after this handler returns, so _AdvButState flips later. The show path flips the
             // state at once.
             if (!_AdvButState)
             {
                this.Dispatcher.BeginInvoke(new Action(() =>                            // Перенаправление операций в упр. поток
                {
                    DebugGrid.Visibility = Visibility.Hidden;
                    AdvancedButton.Background = Brushes.White;                         
                    AdvancedButton.BorderBrush = new SolidColorBrush(Color.FromRgb(180, 180, 180)); // Light gray color for the border
                    _AdvButState = true;
                }));
             }
             else
             {
                    DebugGrid.Visibility = Visibility.Visible;
                    AdvancedButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 125, 215));   //color for the border when active
                    AdvancedButton.Background = new SolidColorBrush(Color.FromRgb(229, 241, 251));  //color for the background when active
                    _AdvButState = false;
             }

        }

        /// <summary>
        /// Resets the curve to evenly spaced points: map scales 0.2, 0.4, 0.6 and 0.8 into 0..255,
        /// which gives 51, 102, 153 and 204.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            byte[] ldata = LinearityArray;

            ldata[0] = (byte)map(0, 1, 0, 255, 0.2);
            ldata[1] = (byte)map(0, 1, 0, 255, 0.4);
            ldata[2] = (byte)map(0, 1, 0, 255, 0.6);
            ldata[3] = (byte)map(0, 1, 0, 255, 0.8);

            // ldata is the same array as the field. Assigning it through the property pushes it
            // into the linearity control, and the call below reads it back and raises
            // DeviceViewChange.
            LinearityArray = ldata;
            Lineriaty_CurveChanged(null, null);
        }

        public event EventHandler RangeSliderValueChange;
        /// <summary>
        /// RangeSliderValueChange is raised for every movement, but DeviceViewChange waits for the
        /// mouse release below.
        /// </summary>
        private void RangeSlider_ValueChanged(object sender, RoutedEventArgs e)  
        {
            RangeSliderValueChange?.Invoke(this, e);

            if (ViewLoaded)
            {
                _leftTumbPos = rangeSlider.LowerValue;
                _rightTumbPos = rangeSlider.HigherValue;
                // Shows each thumb as a percent of the raw range, for example 8191.75 in 0..32767
                // is shown as "25%".
                fromLabelValue.Text = string.Format("{0:F0}", map(_rangeMinimum, _rangeMaximum, 0, 100, _leftTumbPos)) + "%";
                toLabelValue.Text = string.Format("{0:F0}", map(_rangeMinimum, _rangeMaximum, 0, 100, _rightTumbPos)) + "%";
                if (IsKgValue)
                {
                    CalculateKgValueLimits();
                }
            }
        }
        /// <summary>
        /// Releasing the slider commits the range, so the outer DeviceViewChange is raised here.
        /// </summary>
        public event EventHandler RangeSliderLeftMouseButtonUp; 
        private void RangeSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RangeSliderLeftMouseButtonUp?.Invoke(this, e);
            DeviceViewChange?.Invoke(this, e);
        }
        public event EventHandler LineriatyChange;
        /// <summary>
        /// Also called from ResetButton_Click with null arguments, so it must not use sender or e.
        /// </summary>
        private void Lineriaty_CurveChanged(object sender, RoutedEventArgs e)
        {

            LinearityArray = linearity.ActivePointsBytes;
            DeviceViewChange?.Invoke(this, e);
        }

        private void ConnectCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Skipped during construction; UptadeElements captures the default brushes used here
            // only after the controls are ready.
            if (ViewLoaded)
            {
                DeviceDataGrid.IsEnabled = true;
                calibrationButton.Content = "Calibrate";
                rangeSlider.RangeBackground = _defaultBrush;
                ChangeTextColor(_defaultTextBrush);

            }
        }

        /// <summary>
        /// Unlike Checked, this runs without the ViewLoaded guard. It greys the text with the
        /// disconnected brush and drops the bar to its minimum.
        /// </summary>
        private void ConnectCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            DeviceDataGrid.IsEnabled = false;
            calibrationButton.Content = "Not connected";
            rangeSlider.RangeBackground = _NCBrush;
            progressBar.Value = progressBar.Minimum;
            ChangeTextColor(_NCBrush);
        }
        public event EventHandler FirstFilterStageChanged; 
        private void FirstStageBox_DropDownClosed(object sender, EventArgs e)
        {
            FirstFilterStageChanged?.Invoke(this, e);
            DeviceViewChange?.Invoke(this, e);            
        }

        public event EventHandler SecondFilterStageChanged;
        private void SecondStageBox_DropDownClosed(object sender, EventArgs e)
        {
            SecondFilterStageChanged?.Invoke(this, e);            
            DeviceViewChange?.Invoke(this, e);
        }
        public event EventHandler KgKoeffChanged;
        /// <summary>
        /// Only Return commits the entry. double.TryParse uses the current culture, so the accepted
        /// decimal separator depends on the system settings.
        /// </summary>
        private void KgKoeffBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (double.TryParse(KgKoeffBox.Text, out double uservalue))
                {
                    // The setter recomputes the kg limits and rewrites the box with two decimals,
                    // so "1.5" becomes "1.50".
                    LoadKgKoeff = uservalue;
                    KgKoeffChanged?.Invoke(this, e);
                    DeviceViewChange?.Invoke(this, e);
                    KgWrongVal.Visibility = Visibility.Hidden;
                }
                else
                {
                    KgWrongVal.Visibility = Visibility.Visible;
                    // Invalid text is replaced by the last accepted coefficient, and the error
                    // marker stays visible until a valid entry.
                    KgKoeffBox.Text = _loadKoeff.ToString();
                }
            }

        }
        /// <summary>
        /// Order matters: the named child controls exist only after InitializeComponent. ViewLoaded
        /// is set last, so slider events raised by UptadeElements skip the label updates.
        /// </summary>
        public DeviceView()
        {
            InitializeComponent();
            CalculateKgValueLimits();
            linearity.IsEnabledChanged += Linearity_IsEnabledChanged;
            UptadeElements();
            ViewLoaded = true;
        }

        private void Linearity_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ResetButton.IsEnabled = linearity.IsEnabled;
        }

        #region **** OUTER INTERFACE ****

        /// <summary>
        /// The setter stores the value and then runs the click handler, which toggles from it.
        /// Passing true shows the debug grid and leaves the state false; passing false queues the
        /// hide and leaves it true.
        /// </summary>
        public bool AdvButStateProp
        {
            get => _AdvButState;
            set
            {
                _AdvButState = value;
                AdvButton_Click(null, null);
            }
        }
        /// <summary>
        /// Index 0 is "OFF" and indices 1..8 hold the integers 1..8, so the selected index equals
        /// the stage number. The items mix a string with boxed ints.
        /// </summary>
        void BoxAddData(ComboBox box)                               //Adding New Values in to ComboBox
        {
            box.Items.Add("OFF");
            for (int i = 1; i < 9; i++)
            {
                box.Items.Add(i);
            }
        }
        public bool ViewLoaded
        {
            get => _viewLoaded;
            set => _viewLoaded = value;
        }
        public bool DebugSpKey
        {
            get => _debugSpKey;
            set => _debugSpKey = value;
        }
        public bool CanConnect
        {
            get => _canConnect;
            set
            {
                _canConnect = value;
                ConnectCheck.IsEnabled = _canConnect;
            }
        }
        public string DeviceName
        {
            get => deviceName;
            set
            {
                deviceName = value;
                pedalName.Text = deviceName;
            }
        }
        public string CalibrDeviceLabel
        {
            get => _calibrateLabel;
            set
            {
                _calibrateLabel = value;
                calibrStatusLabel.Text = _calibrateLabel;
            }
        }

        /// <summary>
        /// Kept in step with both the progress bar and the slider, because map uses this bound for
        /// the percent and kg conversions.
        /// </summary>
        public double RangeMinimum
        {
            get => _rangeMinimum;
            set
            {
                _rangeMinimum = value;
                progressBar.Minimum = _rangeMinimum;
                rangeSlider.Minimum = _rangeMinimum;
            }
        }
        public double RangeMaximum
        {
            get => _rangeMaximum;
            set
            {
                _rangeMaximum = value;
                progressBar.Maximum = _rangeMaximum;
                rangeSlider.Maximum = _rangeMaximum;
            }
        }
        public double LeftPosition
        {
            get => _leftTumbPos;
            set
            {
                _leftTumbPos = value;
                rangeSlider.LowerValue = _leftTumbPos;
            }
        }
        public double RightPosition
        {
            get => _rightTumbPos;
            set
            {
                _rightTumbPos = value;
                rangeSlider.HigherValue = _rightTumbPos;
            }
        }
        /// <summary>
        /// The kg labels are recomputed whenever the coefficient changes, even when IsKgValue is
        /// false.
        /// </summary>
        public double LoadKgKoeff
        {
            get => _loadKoeff;
            set
            {
                _loadKoeff = value;
                CalculateKgValueLimits();
                KgKoeffBox.Text = string.Format("{0:F2}", _loadKoeff);
            }
        }
        /// <summary>
        /// The value is always stored, but the display only updates when the view is not
        /// calibrating and the data grid is enabled, which happens on connection.
        /// </summary>
        public double CurrentAxleValue
        {
            get => _axleValue;
            set
            {
                _axleValue = value;
                if (!IsCalibrate & DeviceDataGrid.IsEnabled)
                {
                    progressBar.Value = _axleValue;
                    // One decimal place, for example 16383.5 in 0..32767 is shown as "50.0%".
                    loadValue.Text = string.Format("{0:F1}", map(_rangeMinimum, _rangeMaximum, 0, 100, _axleValue)) + "%";
                    if (IsKgValue)
                    {
                        CalculateKgValue();
                    }
                }
            }
        }
        public double CurrentLinearityValue
        {
            get => _lineriatyValue;
            set
            {
                _lineriatyValue = value;
                if (!IsCalibrate & DeviceDataGrid.IsEnabled && linearity.IsEnabled)
                {
                    // The cast to int drops any fractional part of the raw reading.
                    linearity.CurrentInputRaw = (int)_lineriatyValue;
                }
            }
        }
        /// <summary>
        /// The setter keeps the reference it is given and hands it to the linearity control; it
        /// does not make a copy.
        /// </summary>
        public byte[] LinearityArray
        {
            get => _linearityArray;
            set
            {
                _linearityArray = value;
                linearity.ActivePointsBytes = _linearityArray;
            }
        }
        #endregion
        /// <summary>
        /// Runs once from the constructor, which is why each combo box is filled only once.
        /// </summary>
        void UptadeElements()
        {
            progressBar.Minimum = _rangeMinimum;
            progressBar.Maximum = _rangeMaximum;
            rangeSlider.Minimum = _rangeMinimum;
            rangeSlider.Maximum = _rangeMaximum;
            rangeSlider.LowerValue = _leftTumbPos;
            rangeSlider.HigherValue = _rightTumbPos;

            BoxAddData(FirstStageBox);
            BoxAddData(SecondStageBox);

            _defaultTextBrush = pedalName.Foreground;
            _defaultBrush = rangeSlider.RangeBackground;

            // The dependency properties default to true, so setting them false runs their
            // callbacks, which switch off calibration mode and hide the Advanced button.
            // CanConnect false disables the connect check box until the host enables it.
            IsCalibrate = false;
            CanConnect = false;
            IsDebug = false;
        }

        /// <summary>
        /// Example with coefficient 1 and range 0..32767: the span is 96, so thumbs at 8191.75 and
        /// 24575.25 give 24 kg and 72 kg.
        /// </summary>
        private void CalculateKgValueLimits()
        {
            _loadPress.koeff = kgMaxConst * _loadKoeff;
            _loadPress.kgValueMin = map(_rangeMinimum, _rangeMaximum, kgMinConst, _loadPress.koeff, _leftTumbPos);
            _loadPress.kgValueMax = map(_rangeMinimum, _rangeMaximum, kgMinConst, _loadPress.koeff, _rightTumbPos);

            kgFromLabel.Text = string.Format("{0:F0}", _loadPress.kgValueMin) + "kg";
            kgToLabel.Text = string.Format("{0:F0}", _loadPress.kgValueMax) + "kg";
        }
        private void CalculateKgValue()
        {
            // The full raw range is stretched over the thumb limits. With limits of 24..72, an
            // axis of 16383.5 gives 48.0 kg, and readings at or outside the limits show "min" or
            // "max".
            _loadPress.kgValueCur = map(_rangeMinimum, _rangeMaximum, _loadPress.kgValueMin, _loadPress.kgValueMax, _axleValue);
            if (_loadPress.kgValueCur<= _loadPress.kgValueMin)
            {
                kgValueLabel.Text = "min";
            }
            else if (_loadPress.kgValueCur >= _loadPress.kgValueMax)
            {
                kgValueLabel.Text = "max";
            }
            else
            {
                kgValueLabel.Text = string.Format("{0:F1}", _loadPress.kgValueCur) + "kg";
            }
        }
        private void ChangeTextColor(Brush color)
        {
            pedalName.Foreground = color;
            loadValue.Foreground = color;
            fromLabel.Foreground = color;
            fromLabelValue.Foreground = color;
            toLabel.Foreground = color;
            toLabelValue.Foreground = color;
        }

        /// <summary>
        /// Linear rescale of value from minimum..maximum onto minimum_to..maximum_to. For example,
        /// map(0, 32767, 0, 100, 32767) is 100, and values outside the source range fall outside
        /// the target range.
        /// </summary>
        private double map(double minimum, double maximum, double minimum_to, double maximum_to, double value)
        {
            // A zero maximum returns 0 for any input.
            if (maximum == 0) return 0;
            return ((value - minimum) * (maximum_to - minimum_to) / (maximum - minimum) + minimum_to);
        }
    }
}
