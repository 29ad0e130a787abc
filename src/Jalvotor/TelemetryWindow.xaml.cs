/*
 * A WPF window that shows live values for four channels (handbrake, TrPedal, BrPedal, ClPedal)
 * both as bound values and as a scrolling line chart. Assigning telemValues pushes the four
 * numbers into the ViewData bound as DataContext. A thread-pool timer appends the latest values to
 * the chart's four line series every 20 ms, starting one second after setup. The theme toggle
 * swaps the first merged resource dictionary, and the title-bar handlers restyle and act on
 * borders by their Name. Closing the window disposes the timer. The file also holds byte-buffer
 * string helpers and a holder for two delegate objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Color = System.Windows.Media.Color;
using Colours = System.Windows.Media.Colors;

namespace Jalvotor
{
    public partial class TelemetryWindow : Window
    {
        /// <summary>
        /// ChangeTheme returns early when asked for the current theme, so requesting Light before
        /// any switch does nothing.
        /// </summary>
        public Theme CurrentTheme { get; private set; } = Theme.Light;

        /// <summary>
        /// Assumes the window's XAML declares at least one merged dictionary and that the first one
        /// is the theme dictionary.
        /// </summary>
        private ResourceDictionary ThemeDictionary => Resources.MergedDictionaries[0];

        /// <summary>
        /// Loads the theme's resource dictionary and repaints the close button so it matches the
        /// colour header_MouseLeave restores for that theme.
        /// </summary>
        public void ChangeTheme(Theme theme)
        {
            if (CurrentTheme == theme)
                return;
            CurrentTheme = theme;
            Uri uri;
           switch (CurrentTheme)
            {
                case Theme.Dark:
                    uri = new Uri("pack://application:,,,/Controls/Style/DarkTheme/DarkTheme.xaml", UriKind.Absolute);
                    // The close element is only assigned once InitializeComponent has run, hence
                    // the null check.
                    if (close != null)
                        close.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 32, 32));
                    break;
                case Theme.Light:
                    uri = new Uri("pack://application:,,,/Controls/Style/LightTheme/LightTheme.xaml", UriKind.Absolute);
                    if (close != null)
                        close.Background = System.Windows.Media.Brushes.White;
                    break;
                default:
                    return;
            }
            // Clearing before setting Source drops the old theme's resources before the new file
            // is loaded into the same dictionary.
            ThemeDictionary.Clear();
            ThemeDictionary.Source = uri;
        }

        private double _minRangeValue;
        public ViewData data { get; set; }
        public double MinRangeValue
        {
            get { return _minRangeValue; }
            set { _minRangeValue = value;
            }
        }

        /// <summary>
        /// With this default, SetupModel gives the value axis a range of -300 to 33267 (0 - 300 and
        /// 32767 + 500).
        /// </summary>
        private double _maxRangeValue = 32767;
        public double MaxRangeValue
        {
            get { return _maxRangeValue; }
            set { _maxRangeValue = value; }
        }

        Color TrColor = Color.FromRgb(6, 176, 37);
        Color BrColor = Colours.Red;
        Color ClColor = Color.FromRgb(0, 125, 215);
        Color HandbrColor = Color.FromRgb(95, 75, 155);

        /// <summary>
        /// Index order is 0 handbrake, 1 TrPedal, 2 BrPedal, 3 ClPedal, matching both
        /// telemetryUpdate and the order in which SetupModel adds the series.
        /// </summary>
        private double[] _telemValues = new double[4];
        public double[] telemValues
        {
            get { return _telemValues; }
            // Replacing the array updates the bound values at once. Because this touches
            // HandbrakeAxis, it must run on the window's thread, and the array needs at least four
            // elements.
            set { _telemValues = value; telemetryUpdate(null, null); }
        }

        /// <summary>
        /// Timer period in milliseconds, so the chart gains about 50 points a second.
        /// </summary>
        const int UpdateInterval = 20;
        readonly Stopwatch watch = new Stopwatch();

        public TelemetryWindow()
        {
            InitializeComponent();
            // Create the data mapping
            data = new ViewData
            {
                TrPedal = new deviceData
                {
                    _minRangeValue = _minRangeValue,
                    _maxRangeValue = _maxRangeValue,
                    color = new SolidColorBrush(TrColor)
                },
                BrPedal = new deviceData
                {
                    _minRangeValue = _minRangeValue,
                    _maxRangeValue = _maxRangeValue,
                    color = new SolidColorBrush(BrColor)
                },
                ClPedal = new deviceData
                {
                    _minRangeValue = _minRangeValue,
                    _maxRangeValue = _maxRangeValue,
                    color = new SolidColorBrush(ClColor)
                },
                Handbrake = new deviceData
                {
                    _minRangeValue = _minRangeValue,
                    _maxRangeValue = _maxRangeValue,
                    color = new SolidColorBrush(HandbrColor)
                },
                chart = new PlotModel()
            };
            // The timer is created without a schedule. It has to exist before SetupModel, which
            // first stops it and then starts it.
            timer = new System.Threading.Timer(OnTimerElapsed);
            SetupModel();
            // Binding is set only after SetupModel has replaced data.chart, so the view binds to
            // the finished model.
            this.DataContext = data;
            // Closing disposes the timer so ticks stop with the window.
            this.Closing += closingEvent;
        }

        private void closingEvent(object sender, CancelEventArgs e)
        {
            this.Dispose();
        }

        private void telemetryUpdate(object sender, DoWorkEventArgs e)
        {
            // A negative handbrake value collapses its axis, while its value is still stored and
            // still charted.
            if (_telemValues[0] >= 0)
            {
                HandbrakeAxis.Visibility = Visibility.Visible;
            }
            else
            {
                HandbrakeAxis.Visibility = Visibility.Collapsed;
            }
            data.Handbrake.Value = _telemValues[0];
            data.TrPedal.Value = _telemValues[1];
            data.BrPedal.Value = _telemValues[2];
            data.ClPedal.Value = _telemValues[3];
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The theme flips on every call, so both the checked and unchecked events can route
            // here.
            ChangeTheme(CurrentTheme != Theme.Dark ? Theme.Dark : Theme.Light);
            if (data != null)
            {
                if (CurrentTheme == Theme.Dark)
                {
                    data.chart.PlotAreaBorderColor = OxyColor.FromRgb(7, 7, 7);
                    data.chart.InvalidatePlot(true);
                }
                else
                {
                    data.chart.PlotAreaBorderColor = OxyColor.FromRgb(180, 180, 180);
                    data.chart.InvalidatePlot(true);

                }
            }
        }

        /// <summary>
        /// Builds a new PlotModel with a hidden value axis, a hidden time axis and one line series
        /// per channel. The timer is paused while this happens.
        /// </summary>
        private void SetupModel()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            // Remove the existing Series
            data.chart = new PlotModel()
            {
                PlotAreaBorderColor = OxyColor.FromRgb(7, 7, 7),
                Padding = new OxyThickness(1, 1, 1, 1),

            };
            telemetryChart.HideTracker();
            telemetryChart.ToolTip = null;
            // The padding below the minimum and above the maximum keeps lines at the range ends
            // off the plot border. RescaleAxes can change this range later.
            data.chart.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = _minRangeValue - 300,
                Maximum = _maxRangeValue + 500,
                IsAxisVisible = false
            });

            data.chart.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                IsAxisVisible = false
            });

            // Series order must match telemValues indices, because Update pairs series i with
            // _telemValues[i].
            data.chart.Series.Add(new LineSeries
            {
                LineStyle = LineStyle.Solid,
                Color = HandbrColor.ToOxyColor()
            });
            data.chart.Series.Add(new LineSeries
            {
                LineStyle = OxyPlot.LineStyle.Solid,
                Color = TrColor.ToOxyColor()
            });
            data.chart.Series.Add(new LineSeries
            {
                LineStyle = OxyPlot.LineStyle.Solid,
                Color = BrColor.ToOxyColor()
            });
            data.chart.Series.Add(new LineSeries
            {
                LineStyle = OxyPlot.LineStyle.Solid,
                Color = ClColor.ToOxyColor()
            });

            watch.Start();
            // First tick after one second, then one every UpdateInterval milliseconds.
            timer.Change(1000, UpdateInterval);
        }

        /// <summary>
        /// Runs on a thread-pool thread. The redraw request is made after the lock is released.
        /// </summary>
        private void OnTimerElapsed(object state)
        {
            // The points change under the chart's lock, which rendering also takes, so a redraw
            // or an overlapping tick never meets a list mid-change.
            lock (data.chart.SyncRoot)
            {
                Update();
            }
            data.chart.InvalidatePlot(true);
        }

        private void Update()
        {
            for (var i = 0; i < data.chart.Series.Count; i++)
            {
                var series = (LineSeries)data.chart.Series[i];
                // X keeps counting up from the last point even after old points are dropped. With
                // points at X 0..199, the next tick computes 200, removes X=0 and adds 200,
                // leaving 1..200.
                var lastX = series.Points.Count > 0 ? series.Points.Last().X + 1 : 0;
                // Removing before adding caps each series at 200 points, which at 20 ms is about
                // four seconds of history.
                if (series.Points.Count >= 200)
                {
                    series.Points.RemoveAt(0);
                }
                series.Points.Add(new DataPoint(lastX, _telemValues[i]));
            }
        }

        public void RescaleAxes(double newYMin, double newYMax)
        {
            // Only the left (value) axis is rescaled. The time axis keeps auto-ranging over the
            // sliding points.
            var yAxis = data.chart.Axes.FirstOrDefault(ax => ax.Position == AxisPosition.Left);
            if (yAxis != null)
            {
                yAxis.Minimum = newYMin;
                yAxis.Maximum = newYMax;
            }
            data.chart.InvalidatePlot(true);
        }

        readonly System.Threading.Timer timer;
        bool disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated calls harmless, so the timer is disposed only once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    timer.Dispose();
                }
            }
            disposed = true;
        }

        private void header_MouseEnter(object sender, MouseEventArgs e)
        {
            // These header handlers are shared by the title-bar borders and tell them apart by
            // Name: "close" closes the window, "maxmin" toggles maximized, and any other border
            // minimizes.
            var border = sender as System.Windows.Controls.Border;
            if (border.Name == "close")
            {
                border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(196, 43, 28));
            }
            else
            {
                border.Background = System.Windows.Media.Brushes.LightSeaGreen;
                border.Opacity = 0.7;
            }
        }
        private void header_MouseLeave(object sender, MouseEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (CurrentTheme == Theme.Dark)
            {
                border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 32, 32));
            }
            else
            {
                border.Background = System.Windows.Media.Brushes.White;
            }
            border.DataContext = this;
        }
        private void header_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border.Name == "close")
            {
                border.Background = System.Windows.Media.Brushes.LightPink;
            }
            else
            {
                border.Background = System.Windows.Media.Brushes.LightSeaGreen;
                border.Opacity = 1;
            }
        }
        private void header_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border.Name == "close")
            {
                // Closing raises the Closing event, which disposes the timer.
                this.Close();
            }
            else if (border.Name == "maxmin")
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                }
                else
                {
                    this.WindowState = WindowState.Maximized;
                }
            }
            else
            {
                this.WindowState = WindowState.Minimized;
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press that is not a double click starts a drag. DragMove needs
            // the left button to be down.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount != 2)
            {
                DragMove();
            }
        }

        private void telemetryChart_MouseEnter(object sender, MouseEventArgs e)
        {

        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("This class will be removed in a future version.")]
    public static class Extensions
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method will be removed in a future version.")]
        public static string ToUTF8String(this byte[] buffer)
        {
            // Decodes the whole buffer and cuts the text at the first NUL. For example, bytes 41
            // 42 00 00 give "AB", so zero padding in fixed-size buffers is dropped.
            string ret = System.Text.Encoding.UTF8.GetString(buffer);
            int end = ret.IndexOf('\0');
            return end >= 0 ? ret.Remove(end) : ret;
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method will be removed in a future version.")]
        public static string ToUTF16String(this byte[] buffer)
        {
            // Same as ToUTF8String but decodes UTF-16 little-endian, so each character takes two
            // bytes before the NUL cut.
            string ret = System.Text.Encoding.Unicode.GetString(buffer);
            int end = ret.IndexOf('\0');
            return end >= 0 ? ret.Remove(end) : ret;
        }
    }


    /// <summary>
    /// Holds the two objects passed to the constructor and exposes them read-only, without checking
    /// or invoking them.
    /// </summary>
    public class HidAsyncState
    {
        private readonly object _callerDelegate;

        private readonly object _callbackDelegate;

        public HidAsyncState(object callerDelegate, object callbackDelegate)
        {
            this._callerDelegate = callerDelegate;
            this._callbackDelegate = callbackDelegate;
        }

        public object CallerDelegate
        {
            get
            {
                return this._callerDelegate;
            }
        }

        public object CallbackDelegate
        {
            get
            {
                return this._callbackDelegate;
            }
        }
    }
}
