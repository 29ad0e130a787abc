  /*
   * Holds pedal readings and a chart for display, raising PropertyChanged when a value changes.
   * Setting Value on a deviceData stores the raw reading and also sets ConveredValue, which maps
   * that reading from the range _minRangeValue to _maxRangeValue onto 0 to 100.
   */
  using System.ComponentModel;
  using System.Runtime.InteropServices;
  using System.Windows.Media;
  using OxyPlot;

  namespace Jalvotor
{
    /// <summary>
    /// Данные педалей и график для отображения
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class ViewData
    {
        public deviceData TrPedal { get; set; }
        public deviceData BrPedal { get; set; }
        public deviceData ClPedal { get; set; }
        public deviceData Handbrake { get; set; }
        public PlotModel chart { get; set; }
    }

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class deviceData : INotifyPropertyChanged
    {
        public double _minRangeValue { get; set; }
        public double _maxRangeValue { get; set; }

        public Brush color { get; set; }

        private double _value;
        private double _converedValue;
        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // The range fields must be set before Value, because the mapping reads them at
                // this moment.
                ConveredValue = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public double ConveredValue
        {
            get { return _converedValue; }
            set
            {
                // Assigning ConveredValue directly also maps the value given, so pass it a raw
                // reading, not a percentage.
                _converedValue = Map(_minRangeValue, _maxRangeValue, _ToMinValue, _ToMaxValue, value);
                OnPropertyChanged(nameof(ConveredValue));
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));


        double _ToMaxValue = 100;
        double _ToMinValue = 0;

        private double Map(double minimum, double maximum, double minimum_to, double maximum_to, double value)
        {
            // A range whose maximum is zero maps every value to 0.
            if (maximum == 0)
                return 0;
            // Linear interpolation: with the range 0 to 1024, a value of 256 gives 256 × 100 /
            // 1024 + 0 = 25.
            return ((value - minimum) * (maximum_to - minimum_to) / (maximum - minimum)) + minimum_to;
        }
    }
}
