/*
 * Draws one of the bundled SVG icons, chosen by Kind, as a single filled shape. GetIcon loads the
 * SVG from the app's resources, reads only its viewBox and its path and rect geometry, merges them
 * into one frozen GeometryGroup, and stores the result in a static cache shared by every
 * DeviceIcon. OnRender scales that geometry to fit the element while keeping its aspect ratio,
 * centres it, and fills it with Brush, the "IconBrush" resource or light grey, in that order.
 * Changing either property redraws the icon.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;
using System.Xml;

namespace IxnoRia.Controls
{
    internal sealed class DeviceIcon : FrameworkElement
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register("Kind", typeof(DeviceIconKind), typeof(DeviceIcon),
                new FrameworkPropertyMetadata(DeviceIconKind.Chrono, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty BrushProperty =
            DependencyProperty.Register("Brush", typeof(Brush), typeof(DeviceIcon),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// One loaded icon per kind, kept for the life of the process; failed loads are not stored,
        /// so each later render tries again.
        /// </summary>
        private static readonly Dictionary<DeviceIconKind, IconData> Cache = new Dictionary<DeviceIconKind, IconData>();

        public DeviceIconKind Kind { get { return (DeviceIconKind)GetValue(KindProperty); } set { SetValue(KindProperty, value); } }

        public Brush Brush { get { return (Brush)GetValue(BrushProperty); } set { SetValue(BrushProperty, value); } }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            IconData icon = GetIcon(Kind);
            // A missing or unreadable icon, or an element with no size yet, draws nothing.
            if (icon == null || ActualWidth <= 0.0 || ActualHeight <= 0.0)
            {
                return;
            }
            // Uniform fit: a 48×24 element with a 24×24 viewBox gets scale 1 and is centred with x
            // = 12, y = 0.
            double scale = Math.Min(ActualWidth / icon.ViewBox.Width, ActualHeight / icon.ViewBox.Height);
            double x = (ActualWidth - icon.ViewBox.Width * scale) / 2.0;
            double y = (ActualHeight - icon.ViewBox.Height * scale) / 2.0;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Snaps the offset to whole device pixels: x = 0.5 at a DPI scale of 1.25 becomes
            // 0.625 pixels, rounded to 1, so x = 0.8.
            x = Math.Round(x * dpi.DpiScaleX) / dpi.DpiScaleX;
            y = Math.Round(y * dpi.DpiScaleY) / dpi.DpiScaleY;
            Brush fill = Brush ?? TryFindResource("IconBrush") as Brush ?? Brushes.LightGray;
            drawingContext.PushTransform(new TranslateTransform(x, y));
            // Pushed after the translate, so the geometry is scaled first and then moved; the two
            // Pops below undo both.
            drawingContext.PushTransform(new ScaleTransform(scale, scale));
            drawingContext.DrawGeometry(fill, null, icon.Geometry);
            drawingContext.Pop();
            drawingContext.Pop();
        }

        private static IconData GetIcon(DeviceIconKind kind)
        {
            IconData cached;
            if (Cache.TryGetValue(kind, out cached))
            {
                return cached;
            }
            string file;
            switch (kind)
            {
                case DeviceIconKind.Handbrake:
                    file = "Handbrake_icon.svg";
                    break;
                case DeviceIconKind.M2:
                    file = "M2_icon.svg";
                    break;
                case DeviceIconKind.Telemetry:
                    file = "telemetry_icon.svg";
                    break;
                case DeviceIconKind.Settings:
                    file = "setting_icon.svg";
                    break;
                case DeviceIconKind.Bootloader:
                    file = "LOADER_icon.svg";
                    break;
                case DeviceIconKind.AbsLink:
                    file = "ABS-Link_logo.svg";
                    break;
                // Chrono and any kind not listed share this file.
                default:
                    file = "CHRONO_icon.svg";
                    break;
            }
            try
            {
                StreamResourceInfo resource = Application.GetResourceStream(
                    new Uri("/Jalvotor;component/Resources/" + file, UriKind.Relative));
                if (resource == null)
                {
                    return null;
                }
                using (var stream = resource.Stream)
                {
                    var doc = new XmlDocument();
                    // With no resolver, loading fetches no external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(stream);
                    // The viewBox must hold four numbers separated by spaces or commas; a missing
                    // or short attribute throws here and the catch returns null.
                    string[] box = doc.DocumentElement.GetAttribute("viewBox")
                        .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    Rect viewBox = new Rect(Parse(box[0]), Parse(box[1]), Parse(box[2]), Parse(box[3]));
                    // With even-odd filling, regions covered by an even number of shapes stay
                    // empty, which lets inner shapes cut holes.
                    var geom = new GeometryGroup { FillRule = FillRule.EvenOdd };
                    // Only the outline data is read; fill colours, strokes and transforms in the
                    // SVG are ignored.
                    foreach (XmlNode node in doc.GetElementsByTagName("path"))
                    {
                        XmlAttribute data = node.Attributes["d"];
                        if (data != null)
                        {
                            geom.Children.Add(Geometry.Parse(data.Value));
                        }
                    }
                    foreach (XmlNode node in doc.GetElementsByTagName("rect"))
                    {
                        XmlAttribute attrX = node.Attributes["x"];
                        XmlAttribute attrY = node.Attributes["y"];
                        XmlAttribute width = node.Attributes["width"];
                        XmlAttribute height = node.Attributes["height"];
                        // A rect without width or height is skipped; a missing x or y counts as 0.
                        if (width != null && height != null)
                        {
                            geom.Children.Add(new RectangleGeometry(new Rect(
                                attrX == null ? 0.0 : Parse(attrX.Value),
                                attrY == null ? 0.0 : Parse(attrY.Value),
                                Parse(width.Value), Parse(height.Value))));
                        }
                    }
                    // Frozen so the one cached geometry can be shared and drawn by every instance.
                    geom.Freeze();
                    var icon = new IconData { Geometry = geom, ViewBox = viewBox };
                    Cache[kind] = icon;
                    return icon;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static double Parse(string value)
        {
            // SVG numbers always use a dot, so the invariant culture is used whatever the user's
            // locale.
            return double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private sealed class IconData
        {
            public Geometry Geometry;
            public Rect ViewBox;
        }
    }
}
