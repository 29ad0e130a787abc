/*
 * Runs the brake-force calibration: a 25 ms dispatcher timer shows the live raw reading, while two
 * button handlers each collect about a second of samples through CaptureAverageAsync. The timer
 * and the capture loop call the same injected reader, both on the UI thread, and the _busy flag
 * set by SetBusy keeps a second capture from starting during a run. A zero capture sets _zero and
 * restarts the list. A reference capture needs _zero, a valid typed force and a higher average,
 * then adds to the list, and RefreshMeasurements rebuilds the text after every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxnoRia.Infrastructure;

namespace IxnoRia.Views
{
    // Two explicit presses:
    //   • capture the zero point;
    //   • capture a reference point at the kilograms-force the user types. Repeatable.
    // Each press averages 100 samples (~1 s) of the ADC code. A successful reference press
    // appends a measurement instead of replacing the list; a new zero point starts it over.
    internal partial class BrakeForceCalibrationDialog : ThemedWindow
    {
        /// <summary>
        /// One averaged capture: the force it was taken at, the rounded mean ADC code, and the
        /// lowest and highest single sample seen during it.
        /// </summary>
        private struct Measurement
        {
            public readonly double Kilograms;
            public readonly int Average;
            public readonly ushort Minimum;
            public readonly ushort Maximum;

            public Measurement(double kilograms, int average, ushort minimum, ushort maximum)
            {
                Kilograms = kilograms;
                Average = average;
                Minimum = minimum;
                Maximum = maximum;
            }
        }

        /// <summary>
        /// Returns the current ADC code, or null when no reading is available; null samples are
        /// shown as a dash and left out of averages.
        /// </summary>
        private readonly Func<ushort?> _rawReader;
        private readonly DispatcherTimer _liveTimer;
        private readonly List<Measurement> _measurements = new List<Measurement>();
        /// <summary>
        /// Null until the first successful zero capture; reference presses are refused while it is
        /// null.
        /// </summary>
        private Measurement? _zero;
        /// <summary>
        /// True only while CaptureAverageAsync is sampling.
        /// </summary>
        private bool _busy;

        public BrakeForceCalibrationDialog(Func<ushort?> rawReader)
        {
            InitializeComponent();
            Title = App.Text("BrakeForceCalibrationTitle");
            _rawReader = rawReader;
            // Read the raw value on the UI thread (no cross-thread reads).
            _liveTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(25) };
            _liveTimer.Tick += LiveTimerTick;
            // Stopped only in WindowClosing.
            _liveTimer.Start();
            Closing += WindowClosing;
        }

        private void LiveTimerTick(object sender, EventArgs e)
        {
            // A missing reader is treated the same as a reader with no value.
            ushort? raw = _rawReader != null ? _rawReader() : null;
            LiveRawText.Text = raw.HasValue ? raw.Value.ToString(CultureInfo.InvariantCulture) : "—";
        }

        private async void CaptureZeroClicked(object sender, RoutedEventArgs e)
        {
            // Null means the capture was refused, either already busy or too few samples, and the
            // status already says why.
            Measurement? m = await CaptureAverageAsync();
            if (m == null)
            {
                return;
            }
            _zero = m;
            // The reference points were measured against the old zero; mixing two zero points
            // into one line would give every previously entered force a new — and wrong — value.
            _measurements.Clear();
            // The zero point is also the first list entry, at 0 kg, so it is printed first.
            _measurements.Add(new Measurement(0.0, m.Value.Average, m.Value.Minimum, m.Value.Maximum));
            StatusText.SetResourceReference(TextBlock.TextProperty, "BrakeForceZeroCaptured");
            RefreshMeasurements();
        }

        private async void CaptureReferenceClicked(object sender, RoutedEventArgs e)
        {
            if (_zero == null)
            {
                StatusText.SetResourceReference(TextBlock.TextProperty, "BrakeForceCaptureZeroFirst");
                return;
            }
            double kilograms;
            // Only forces above 0 and up to 500 kg are accepted; 0, negatives and anything
            // unparsable get the same message.
            if (!TryParseForce(out kilograms) || kilograms <= 0.0 || kilograms > 500.0)
            {
                StatusText.SetResourceReference(TextBlock.TextProperty, "BrakeForceInvalidReference");
                return;
            }
            Measurement? m = await CaptureAverageAsync();
            if (m == null)
            {
                return;
            }
            // Must be strictly above the zero average: zero 1200 and reference 1200 is rejected,
            // 1201 is accepted.
            if (m.Value.Average <= _zero.Value.Average)
            {
                // The whole point is to pull the lever — a press with no travel past the zero
                // point adds nothing, and one in the wrong direction would flip the ramp's sign.
                StatusText.SetResourceReference(TextBlock.TextProperty, "BrakeForceSignalDidNotIncrease");
                return;
            }
            // The kilograms on the captured measurement are always 0, so a new entry carries the
            // typed force.
            _measurements.Add(new Measurement(kilograms, m.Value.Average, m.Value.Minimum, m.Value.Maximum));
            StatusText.SetResourceReference(TextBlock.TextProperty, "BrakeForcePointCaptured");
            RefreshMeasurements();
        }

        private bool TryParseForce(out double kilograms)
        {
            string t = ReferenceForceText.Text.Trim();
            // The current culture is tried first, then commas become dots under the invariant
            // culture; "12,5" and "12.5" both give 12.5, because the Float style allows no group
            // separator and a non-decimal mark fails the first parse.
            return double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out kilograms)
                || double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out kilograms);
        }

        private async Task<Measurement?> CaptureAverageAsync()
        {
            // A press during a capture gets null at once and changes nothing.
            if (_busy)
            {
                return null;
            }
            SetBusy(true);
            StatusText.SetResourceReference(TextBlock.TextProperty, "BrakeForceMeasuring");
            long sum = 0;
            int count = 0;
            ushort minimum = ushort.MaxValue;
            ushort maximum = ushort.MinValue;
            try
            {
                // 100 samples with a 10 ms delay each, about one second; the awaits return to the
                // UI thread, so the reader is called on that thread each time.
                for (int i = 0; i < 100; i++)
                {
                    ushort? raw = _rawReader != null ? _rawReader() : null;
                    if (raw != null)
                    {
                        sum += raw.Value;
                        count++;
                        if (raw.Value < minimum) minimum = raw.Value;
                        if (raw.Value > maximum) maximum = raw.Value;
                    }
                    await Task.Delay(10);
                }
            }
            finally
            {
                // Runs even if the reader throws, so the buttons and text box are never left
                // disabled.
                SetBusy(false);
            }
            if (count < 50)
            {
                // Fewer than half of the samples is not a usable average. Refuse.
                StatusText.SetResourceReference(TextBlock.TextProperty, "BrakeForceNoData");
                return null;
            }
            // The mean is rounded to the nearest code, with halves going to the even number: a sum
            // of 204,975 over 100 samples gives 2049.75, stored as 2050.
            return new Measurement(0.0, (int)Math.Round(sum / (double)count), minimum, maximum);
        }

        /// <summary>
        /// Locks both capture buttons and the force box for the length of a capture.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            CaptureZeroButton.IsEnabled = !busy;
            CaptureReferenceButton.IsEnabled = !busy;
            ReferenceForceText.IsEnabled = !busy;
        }

        // The measurement list: one line per captured reading, zero first. Reference points
        // also show their delta from the zero point.
        private void RefreshMeasurements()
        {
            var sb = new StringBuilder();
            int zero = _zero != null ? _zero.Value.Average : 0;
            foreach (Measurement m in _measurements)
            {
                // Distance from the current zero average: zero 1200 and average 2050 print as
                // "Δ=850"; the zero line itself gets no Δ because its force is 0.
                int delta = m.Average - zero;
                // Force uses the user's culture with one decimal; the ADC codes use the invariant
                // culture.
                sb.Append(m.Kilograms.ToString("F1", CultureInfo.CurrentCulture));
                sb.Append(" kg  →  ADC ");
                sb.Append(m.Average.ToString(CultureInfo.InvariantCulture));
                sb.Append("  [");
                sb.Append(m.Minimum.ToString(CultureInfo.InvariantCulture));
                sb.Append("…");
                sb.Append(m.Maximum.ToString(CultureInfo.InvariantCulture));
                sb.Append("]");
                if (m.Kilograms > 0.0)
                {
                    sb.Append("  Δ=");
                    sb.Append(delta.ToString(CultureInfo.InvariantCulture));
                }
                sb.AppendLine();
            }
            MeasurementsText.Text = sb.ToString();
        }

        private void ReferenceInputFocusChanged(object sender, RoutedEventArgs e)
        {
            // Shows focus on the surrounding border, as the text box has no border of its own.
            ReferenceInputBorder.SetResourceReference(Border.BorderBrushProperty,
                ReferenceForceText.IsKeyboardFocusWithin
                    ? "ButtonPressedBorderBrush" : "ButtonBorderBrush");
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Ends the 25 ms reads when the window closes; a running DispatcherTimer keeps ticking
            // on its own.
            _liveTimer.Stop();
        }
    }
}
