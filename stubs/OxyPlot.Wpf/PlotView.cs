/*
 * Stand-in for the OxyPlot WPF renderer's PlotView (the real assembly is not served here). It holds
 * the PlotModel that the old screens bind to Model and draws nothing, so there is never a tracker
 * for HideTracker to hide.
 */
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register("Model", typeof(PlotModel), typeof(PlotView),
                new PropertyMetadata(null));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public void HideTracker()
        {
        }
    }
}
