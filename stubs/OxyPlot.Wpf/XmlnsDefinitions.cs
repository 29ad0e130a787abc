/*
 * Stand-in for the OxyPlot WPF renderer (the real assembly is not served here): maps the XAML
 * namespace that the old screens use (xmlns:oxy) to OxyPlot.Wpf.
 */
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
