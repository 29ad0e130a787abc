/*
 * Draws four live line traces in an OxyPlot model, and the traces scroll as new samples arrive. A
 * thread-pool timer starts after a one-second delay and then fires every 20 ms. On each tick the
 * current contents of values are appended to the matching series under the model's lock, and then
 * the plot is asked to redraw. Callers feed the chart by writing values[0] to values[3], and set
 * the vertical range through MinRangeValue, MaxRangeValue or RescaleAxes. Dispose stops the timer.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OxyPlot.Wpf;

namespace Jalvotor
{
    public partial class ChartView : UserControl
    {
        private INotifyCollectionChanged _observable;
        /// <summary>
        /// Timer period in milliseconds; with the 200-point window kept by Update, a trace spans
        /// about 4 seconds (200 × 20 ms).
        /// </summary>
        private const int UpdateInterval = 20;
        private bool disposed;
        /// <summary>
        /// Created without a schedule in the constructor and armed by SetupModel; its callback runs
        /// on a thread-pool thread, not on the UI thread.
        /// </summary>
        private readonly System.Threading.Timer timer;
        private readonly Stopwatch watch = new Stopwatch();

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        public string XMemberPath
        {
            get { return (string)GetValue(XMemberPathProperty); }
            set { SetValue(XMemberPathProperty, value); }
        }
        public string YMemberPath
        {
            get { return (string)GetValue(YMemberPathProperty); }
            set { SetValue(YMemberPathProperty, value); }
        }
        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }
        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }
        public bool ShowPoints
        {
            get { return (bool)GetValue(ShowPointsProperty); }
            set { SetValue(ShowPointsProperty, value); }
        }
        public Brush GridLineBrush
        {
            get { return (Brush)GetValue(GridLineBrushProperty); }
            set { SetValue(GridLineBrushProperty, value); }
        }
        public Brush AxisBrush
        {
            get { return (Brush)GetValue(AxisBrushProperty); }
            set { SetValue(AxisBrushProperty, value); }
        }
        public int GridLines
        {
            get { return (int)GetValue(GridLinesProperty); }
            set { SetValue(GridLinesProperty, value); }
        }

        /// <summary>
        /// Built once by SetupModel with a hidden left value axis, a hidden bottom axis and four
        /// line series whose order Update relies on.
        /// </summary>
        public OxyPlot.PlotModel MyModel { get; private set; }

        private double _minRangeValue = 0;
        /// <summary>
        /// Each assignment re-applies both bounds through RescaleAxes, e.g. setting MaxRangeValue
        /// to 1000 while the minimum is still 0 shows 0 to 1000.
        /// </summary>
        public double MinRangeValue
        {
            get { return _minRangeValue; }
            set
            {
                _minRangeValue = value;
                RescaleAxes(_minRangeValue, _maxRangeValue);
            }
        }

        /// <summary>
        /// Default upper bound, which SetupModel copies into the left axis when it builds the
        /// model.
        /// </summary>
        private double _maxRangeValue = 32767;
        public double MaxRangeValue
        {
            get { return _maxRangeValue; }
            set
            {
                _maxRangeValue = value;
                RescaleAxes(_minRangeValue, _maxRangeValue);
            }
        }

        /// <summary>
        /// Colour of the series that SetupModel adds second, which plots values[1]; the property
        /// converts between WPF and OxyPlot colour types.
        /// </summary>
        private OxyPlot.OxyColor _thrAxisColor = OxyPlot.OxyColor.FromRgb(6, 176, 37);
        public Color ThrAxisColor
        {
            get { return _thrAxisColor.ToColor(); }
            set { _thrAxisColor = value.ToOxyColor(); }
        }

        /// <summary>
        /// Colour of the third series added by SetupModel, which plots values[2].
        /// </summary>
        private OxyPlot.OxyColor _brAxisColor = OxyPlot.OxyColors.Red;
        public Color BrAxisColor
        {
            get { return _brAxisColor.ToColor(); }
            set { _brAxisColor = value.ToOxyColor(); }
        }

        /// <summary>
        /// Colour of the fourth series added by SetupModel, which plots values[3].
        /// </summary>
        private OxyPlot.OxyColor _clAxisColor = OxyPlot.OxyColor.FromRgb(0, 125, 215);
        public Color ClAxisColor
        {
            get { return _clAxisColor.ToColor(); }
            set { _clAxisColor = value.ToOxyColor(); }
        }

        /// <summary>
        /// Colour of the first series added by SetupModel, which plots values[0].
        /// </summary>
        private OxyPlot.OxyColor _handbrAxisColor = OxyPlot.OxyColor.FromRgb(95, 75, 155);
        public Color HandbrAxisColor
        {
            get { return _handbrAxisColor.ToColor(); }
            set { _handbrAxisColor = value.ToOxyColor(); }
        }

        /// <summary>
        /// Latest sample for each series; Update reads it on every tick from the timer's thread.
        /// </summary>
        public Values values = new Values();

        /// <summary>
        /// Fixed store of four doubles indexed like MyModel.Series; an index outside 0 to 3 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public class Values
        {
            public double this[int index]
            {
                get { return _val[index]; }
                set { _val[index] = value; }
            }
            private double[] _val = new double[4];
        }

        /// <summary>
        /// The timer must exist before SetupModel runs, because SetupModel calls Change on it.
        /// </summary>
        public ChartView()
        {
            InitializeComponent();
            timer = new System.Threading.Timer(OnTimerElapsed);
            SetupModel();
            // Makes the control its own binding source, so bindings on it can reach MyModel.
            DataContext = this;
        }

        private void SetupModel()
        {
            // Keeps the timer stopped while the model is being replaced, so no tick reads a
            // half-built model.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            MyModel = new OxyPlot.PlotModel
            {
                PlotAreaBorderColor = OxyPlot.OxyColor.FromRgb(180, 180, 180),
                Padding = new OxyPlot.OxyThickness(1, 1, 1, 1)
            };

            // initial axes & others
            MyModel.Axes.Add(new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Minimum = _minRangeValue,
                Maximum = _maxRangeValue,
                IsAxisVisible = false
            });
            MyModel.Axes.Add(new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                IsAxisVisible = false
            });

            // The order of the series fixes the mapping from index to colour: 0 handbrake colour,
            // 1 thr, 2 br, 3 cl.
            MyModel.Series.Add(new OxyPlot.Series.LineSeries { LineStyle = OxyPlot.LineStyle.Solid, Color = _handbrAxisColor });
            MyModel.Series.Add(new OxyPlot.Series.LineSeries { LineStyle = OxyPlot.LineStyle.Solid, Color = _thrAxisColor });
            MyModel.Series.Add(new OxyPlot.Series.LineSeries { LineStyle = OxyPlot.LineStyle.Solid, Color = _brAxisColor });
            MyModel.Series.Add(new OxyPlot.Series.LineSeries { LineStyle = OxyPlot.LineStyle.Solid, Color = _clAxisColor });

            watch.Start();
            // First tick after 1000 ms, then one every UpdateInterval ms.
            timer.Change(1000, UpdateInterval);
        }

        private void OnTimerElapsed(object state)
        {
            // The points change under the model's lock, which rendering also takes, so a redraw
            // or an overlapping tick never meets a list mid-change.
            lock (MyModel.SyncRoot)
            {
                Update();
            }
            // Runs after the lock is released; passing true makes OxyPlot refresh its data before
            // it redraws.
            MyModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Appends one point to each series, taking Y from values at the same index as the series.
        /// </summary>
        private void Update()
        {
            long ms = watch.ElapsedMilliseconds;

            for (int i = 0; i < MyModel.Series.Count; i++)
            {
                OxyPlot.Series.LineSeries line = (OxyPlot.Series.LineSeries)MyModel.Series[i];

                // X counts ticks: the first point gets 0 and each later point gets the last X plus
                // 1, so X keeps rising after old points are dropped and the view scrolls; e.g.
                // after 250 ticks the points span X 50 to 249.
                var x = line.Points.Count > 0 ? line.Points[line.Points.Count - 1].X + 1 : 0;

                // The oldest point is removed before the new one is added, so a series never holds
                // more than 200 points.
                if (line.Points.Count >= 200)
                {
                    line.Points.RemoveAt(0);
                }
                line.Points.Add(new OxyPlot.DataPoint(x, values[i]));
            }
        }

        /// <summary>
        /// Changes only the bounds of the left (vertical) axis; if no left axis is found, the plot
        /// is just redrawn.
        /// </summary>
        public void RescaleAxes(double newYMin, double newYMax)
        {
            var yAxis = MyModel.Axes.FirstOrDefault(ax => ax.Position == OxyPlot.Axes.AxisPosition.Left);
            if (yAxis != null)
            {
                yAxis.Minimum = newYMin;
                yAxis.Maximum = newYMax;
            }
            MyModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Stops the timer, so no further ticks touch the model.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
                if (disposing)
                    timer.Dispose();

            disposed = true;
        }

        #region not used?..

        /// <summary>
        /// ItemsSource, XMemberPath and YMemberPath register OnDataChanged as their change
        /// callback; the styling properties below register OnVisualChanged.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ChartView),
                new PropertyMetadata(null, new PropertyChangedCallback(OnDataChanged)));

        public static readonly DependencyProperty XMemberPathProperty =
            DependencyProperty.Register("XMemberPath", typeof(string), typeof(ChartView),
                new PropertyMetadata(null, new PropertyChangedCallback(OnDataChanged)));

        public static readonly DependencyProperty YMemberPathProperty =
            DependencyProperty.Register("YMemberPath", typeof(string), typeof(ChartView),
                new PropertyMetadata(null, new PropertyChangedCallback(OnDataChanged)));

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(ChartView),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(33, 150, 243)), new PropertyChangedCallback(OnVisualChanged)));

        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill", typeof(Brush), typeof(ChartView),
                new PropertyMetadata(new SolidColorBrush(Color.FromArgb(51, 33, 150, 243)), new PropertyChangedCallback(OnVisualChanged)));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(ChartView),
                new PropertyMetadata(2.0, new PropertyChangedCallback(OnVisualChanged)));

        public static readonly DependencyProperty ShowPointsProperty =
            DependencyProperty.Register("ShowPoints", typeof(bool), typeof(ChartView),
                new PropertyMetadata(true, new PropertyChangedCallback(OnVisualChanged)));

        public static readonly DependencyProperty GridLineBrushProperty =
            DependencyProperty.Register("GridLineBrush", typeof(Brush), typeof(ChartView),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(224, 224, 224)), new PropertyChangedCallback(OnVisualChanged)));

        public static readonly DependencyProperty AxisBrushProperty =
            DependencyProperty.Register("AxisBrush", typeof(Brush), typeof(ChartView),
                new PropertyMetadata(Brushes.Gray, new PropertyChangedCallback(OnVisualChanged)));

        public static readonly DependencyProperty GridLinesProperty =
            DependencyProperty.Register("GridLines", typeof(int), typeof(ChartView),
                new PropertyMetadata(5, new PropertyChangedCallback(OnVisualChanged)));

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static void ClearCanvas(Canvas c)
        {
            c.Children.Clear();
        }

        #endregion
    }
}
