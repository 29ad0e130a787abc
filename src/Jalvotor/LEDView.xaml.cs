/*
 * A WPF control for LED settings, made of an on/off checkbox, a wave-mode checkbox, a colour
 * slider and a brightness range slider. The constructor builds the XAML tree, pushes the
 * brightness range into the slider and saves the default brushes. Only after that does it set
 * _ViewLoaded, which several handlers check before acting or raising events. Turning the LEDs off
 * or wave mode on paints the colour and brightness controls with a grey brush and disables the
 * colour grid, and the reverse restores the saved brushes. User changes are reported through
 * DeviceViewChange, which follows ColorChanged or SliderLeftMouseButtonUp when the mouse is
 * released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jalvotor
{

  /// <summary>
  /// Interaction logic for LEDView.xaml
  /// </summary>
  public partial class LEDView : UserControl
  {

    #region Constructors

    public LEDView()
    {
      InitializeComponent();
      // Must follow InitializeComponent, because it reads brushes from the named controls.
      UptadeElements();

      // Set last, so check and value changes made while the control is being built do not raise
      // DeviceViewChange.
      _ViewLoaded = true;
    }

    #endregion Constructors

    #region Properties

    public bool LED_Enable
    {
      get { return _Led_Enable; }
      set
      {
        _Led_Enable = value;
        LEDCheckbox.IsChecked = _Led_Enable;
      }
    }

    public bool Wave_Mode
    {
      get { return _wave_Mode; }
      set
      {
        _wave_Mode = value;
        WaveModeCheckbox.IsChecked = _wave_Mode;
      }
    }

    public byte CurrentBrightness
    {
      get { return _brightness; }
      set
      {
        _brightness = value;
        BrighnessSlider.HigherValue = _brightness;

        // Shows brightness as a percentage of the slider range. With the default 60–255 range, a
        // value of 157 maps to (157-60)*100/195 ≈ 49.7, which is printed as "50%".
        BrightLabelValue.Text = string.Format("{0:F0}", map(_rangeMinimum, _rangeMaximum, 0, 100, _brightness)) + "%";
      }
    }

    public double RangeMinimum
    {
      get { return _rangeMinimum; }
      set
      {
        _rangeMinimum = value;
        BrighnessSlider.Minimum = _rangeMinimum;
      }
    }

    public double RangeMaximum
    {
      get { return _rangeMaximum; }
      set
      {
        _rangeMaximum = value;
        BrighnessSlider.Maximum = _rangeMaximum;
      }
    }

    #endregion Properties

    #region Events

    public event EventHandler DeviceViewChange;
    public event EventHandler ColorChanged;
    public event EventHandler SliderLeftMouseButtonUp;

    #endregion Events

    #region Private Members

    // Starts at the range minimum, the lowest value the slider can show.
    private byte _brightness = (byte)_min;
    /// <summary>
    /// Static, so these are already set when the instance initializer for _brightness above reads
    /// _min.
    /// </summary>
    private static double _min = 60;
    private static double _max = 255;
    private double _rangeMinimum = _min;
    private double _rangeMaximum = _max;
    private Color _curColor;

    private bool _ViewLoaded;
    private bool _Led_Enable;
    private bool _wave_Mode;

    private Brush _defaultColorSliderBrush;
    private Brush _defaultTextBrush;
    private Brush _defaultBrush;

    /// <summary>
    /// Grey brush used for the colour and brightness controls while the LEDs are off or wave mode
    /// is on.
    /// </summary>
    Brush _NCBrush = new SolidColorBrush(Color.FromRgb(240, 240, 240));

    #endregion Private Members

    #region Event Methods

    /// <summary>
    /// The stored colour is refreshed before listeners are told, and ColorChanged fires before
    /// DeviceViewChange.
    /// </summary>
    private void ColourSlider_MouseLeftUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      UpdateBackColor();
      ColorChanged?.Invoke(this, e);

      DeviceViewChange?.Invoke(this, e);
    }

    private void Slider_MouseLeftUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      SliderLeftMouseButtonUp?.Invoke(this, e);

      DeviceViewChange?.Invoke(this, e);
    }

    private void Slider_ValueChanged(object sender, RoutedEventArgs e)
    {
      if (_ViewLoaded)
      {
        
                // The cast truncates the slider's double, and the default 60–255 range fits in a
                // byte. This handler only updates the label and stored colour; listeners are
                // notified on release in Slider_MouseLeftUp.
                CurrentBrightness = (byte)(BrighnessSlider.HigherValue) ;
                UpdateBackColor();
      }
    }

    private void LEDBox_Checked(object sender, RoutedEventArgs e)
    {
      if (_ViewLoaded)
      {
        WaveModeCheckbox.IsEnabled = true;

        // In wave mode the colour controls stay greyed out even with the LEDs on.
        if (!Wave_Mode)
        {
          ColorGrid.IsEnabled = true;
          Colorslider.Background = _defaultColorSliderBrush;
          BrighnessSlider.RangeBackground = _defaultBrush;
          ChangeTextColor(_defaultTextBrush);
        }

        LED_Enable = LEDCheckbox.IsChecked.Value;
        DeviceViewChange?.Invoke(this, e);
      }
    }

    private void LEDCheckbox_Unchecked(object sender, RoutedEventArgs e)
    {
      // The colour slider's background is left alone while Colorslider.isFirstTime is set.
      if (!Colorslider.isFirstTime)
      {
        Colorslider.Background = _NCBrush;
      }
      WaveModeCheckbox.IsEnabled = false;
      BrighnessSlider.RangeBackground = _NCBrush;

      ChangeTextColor(_NCBrush);

      LED_Enable = LEDCheckbox.IsChecked.Value;

      ColorGrid.IsEnabled = false;

      // The greying above runs even during construction; only the notification waits for
      // _ViewLoaded.
      if (_ViewLoaded)
      {
        DeviceViewChange?.Invoke(this, e);
      }
    }

    private void WaveMode_Checked(object sender, RoutedEventArgs e)
    {
      if(_ViewLoaded)
      {
        if (!Colorslider.isFirstTime)
        {
          Colorslider.Background = _NCBrush;
        }
        BrighnessSlider.RangeBackground = _NCBrush;

        ChangeTextColor(_NCBrush);

        // Reads the state back from the checkbox, so the field and the checkbox stay in step.
        Wave_Mode = WaveModeCheckbox.IsChecked.Value;
        ColorGrid.IsEnabled = false;

        DeviceViewChange?.Invoke(this, e);
      }
    }

    private void WaveMode_Unchecked(object sender, RoutedEventArgs e)
    {
      // Disabled LEDs keep the colour controls greyed out, so they are restored only when the
      // LEDs are on.
      if (LED_Enable)
      {
        ColorGrid.IsEnabled = true;

        Colorslider.Background = _defaultColorSliderBrush;
        BrighnessSlider.RangeBackground = _defaultBrush;

        ChangeTextColor(_defaultTextBrush);
      }

      Wave_Mode = WaveModeCheckbox.IsChecked.Value;

      if (_ViewLoaded)
      {
        DeviceViewChange?.Invoke(this, e);
      }
    }

    #endregion Event Methods

    private void Colorslider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      UpdateBackColor();
    }

    #region Auxilar Methods
    private void UptadeElements()
    {
      BrighnessSlider.Minimum = _rangeMinimum;
      BrighnessSlider.Maximum = _rangeMaximum;
      // Through the property, so the percentage label starts with the slider's value.
      CurrentBrightness = _brightness;

      // Captured here so they hold the brushes from the XAML, which the re-enable handlers put
      // back.
      _defaultColorSliderBrush = Colorslider.Background;
      _defaultTextBrush = LEDColorLabel.Foreground;
      _defaultBrush = BrighnessSlider.RangeBackground;
    }

    private double map(double minimum, double maximum, double minimum_to, double maximum_to, double value)
    {
      // Returns 0 for a zero maximum. Otherwise it linearly rescales value from [minimum, maximum]
      // onto [minimum_to, maximum_to].
      if (maximum == 0)
      {
        return 0;
      }

      return (value - minimum) * (maximum_to - minimum_to) / (maximum - minimum) + minimum_to;
    }

    private void UpdateBackColor()
    {
      _curColor = Colorslider.SelectedColour;
      // Brightness is kept as the alpha channel of the selected colour, 60–255 by default.
      _curColor.A = _brightness;
    }

    private void ChangeTextColor(Brush color)
    {
      // All three labels change together, so the text greys out and recovers as one unit.
      LEDColorLabel.Foreground = color;
      BrightLabel.Foreground = color;
      BrightLabelValue.Foreground = color;
    }
    #endregion
  }
}
