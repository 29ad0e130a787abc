using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Jalvotor
{
    /// <summary>
    /// Two-thumb slider. The track between LowerValue and HigherValue is filled with
    /// RangeBackground. A left press moves the nearer thumb to the pointer and drags it until the
    /// button is released; a dragged thumb stops at Minimum, Maximum and the other thumb.
    /// </summary>
    public class RangeSlider : FrameworkElement
    {
        const double ThumbWidth = 10;
        const double TrackHeight = 4;

        static readonly Brush TrackBrush = new SolidColorBrush(Color.FromRgb(214, 214, 214));
        static readonly Brush ThumbBrush = new SolidColorBrush(Color.FromRgb(96, 96, 96));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public static readonly DependencyProperty LowerValueProperty =
            DependencyProperty.Register("LowerValue", typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnValueChanged));
        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public static readonly DependencyProperty HigherValueProperty =
            DependencyProperty.Register("HigherValue", typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender, OnValueChanged));
        public double HigherValue
        {
            get { return (double)GetValue(HigherValueProperty); }
            set { SetValue(HigherValueProperty, value); }
        }

        public static readonly DependencyProperty RangeBackgroundProperty =
            DependencyProperty.Register("RangeBackground", typeof(Brush), typeof(RangeSlider),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0, 125, 215)), FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush RangeBackground
        {
            get { return (Brush)GetValue(RangeBackgroundProperty); }
            set { SetValue(RangeBackgroundProperty, value); }
        }

        /// <summary>
        /// Raised on every change of LowerValue or HigherValue, whether dragged or set in code.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));
        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        static void OnValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((RangeSlider)source).RaiseEvent(new RoutedEventArgs(ValueChangedEvent));
        }

        /// <summary>
        /// False in OneThumbSlider: the lower thumb is neither drawn nor dragged and the fill starts
        /// at Minimum.
        /// </summary>
        protected virtual bool HasLowerThumb
        {
            get { return true; }
        }

        bool _dragLower;

        public RangeSlider()
        {
            Height = 20;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double lowerX = ValueToX(HasLowerThumb ? LowerValue : Minimum);
            double higherX = ValueToX(HigherValue);
            double trackY = (ActualHeight - TrackHeight) / 2;

            dc.DrawRectangle(TrackBrush, null, new Rect(0, trackY, ActualWidth, TrackHeight));
            dc.DrawRectangle(RangeBackground, null, new Rect(lowerX, trackY, Math.Max(0, higherX - lowerX), TrackHeight));
            if (HasLowerThumb)
            {
                dc.DrawRectangle(ThumbBrush, null, new Rect(lowerX - ThumbWidth / 2, 0, ThumbWidth, ActualHeight));
            }
            dc.DrawRectangle(ThumbBrush, null, new Rect(higherX - ThumbWidth / 2, 0, ThumbWidth, ActualHeight));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            double x = e.GetPosition(this).X;
            // Left of the midpoint between the thumbs takes the lower one, so two thumbs on the
            // same value can still be pulled apart.
            _dragLower = HasLowerThumb && x < (ValueToX(LowerValue) + ValueToX(HigherValue)) / 2;
            if (CaptureMouse())
            {
                MoveThumb(x);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured)
            {
                MoveThumb(e.GetPosition(this).X);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Left unhandled, so the owner's MouseLeftButtonUp handler still runs.
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }

        void MoveThumb(double x)
        {
            double value = XToValue(x);
            if (_dragLower)
            {
                LowerValue = Math.Min(value, HigherValue);
            }
            else
            {
                HigherValue = HasLowerThumb ? Math.Max(value, LowerValue) : value;
            }
        }

        /// <summary>
        /// Thumb centres run from half a thumb in from the left edge to half a thumb in from the
        /// right; a value outside Minimum..Maximum is drawn at the nearer end.
        /// </summary>
        double ValueToX(double value)
        {
            double share = Maximum > Minimum ? (value - Minimum) / (Maximum - Minimum) : 0;
            return ThumbWidth / 2 + Math.Max(0, Math.Min(1, share)) * Math.Max(0, ActualWidth - ThumbWidth);
        }

        double XToValue(double x)
        {
            double track = ActualWidth - ThumbWidth;
            if (track <= 0) return Minimum;
            double value = Minimum + (x - ThumbWidth / 2) * (Maximum - Minimum) / track;
            return Math.Max(Minimum, Math.Min(Maximum, value));
        }
    }
}
