/*
 * Builds the ABS lamp images from embedded SVG resources. Each file's viewBox and first path
 * outline become a frozen vector image filled with one fixed colour. All three images are built
 * once, when the class is first used. Off chooses the dark or light variant from the current theme
 * preference on every read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;
using System.Xml;

namespace IxnoRia.Controls
{
    internal static class AbsLampImages
    {
        /// <summary>
        /// A missing or invalid resource throws during static initialization, so the first access
        /// to the class fails with TypeInitializationException.
        /// </summary>
        private static readonly ImageSource OnImage = Load("ABS_ON.svg",
            Color.FromRgb(0xff, 0x9b, 0x00));
        private static readonly ImageSource OffDarkImage = Load("ABS_OFF_dark.svg",
            Color.FromRgb(0x30, 0x30, 0x30));
        private static readonly ImageSource OffLightImage = Load("ABS_OFF_light.svg",
            Color.FromRgb(0xe8, 0xe8, 0xe8));

        internal static ImageSource On
        {
            get { return OnImage; }
        }

        internal static ImageSource Off
        {
            get
            {
                // Without loaded preferences, the light variant is used.
                return App.Preferences != null && App.Preferences.DarkTheme
                    ? OffDarkImage
                    : OffLightImage;
            }
        }

        private static ImageSource Load(string resourceName, Color color)
        {
            StreamResourceInfo info = Application.GetResourceStream(
                new Uri("pack://application:,,,/Jalvotor;component/Resources/" +
                resourceName, UriKind.Absolute));
            if (info == null)
                throw new InvalidOperationException("Missing ABS lamp resource: " + resourceName);

            // A null resolver keeps the parser from fetching external DTDs or entities.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (Stream stream = info.Stream)
                document.Load(stream);
            XmlElement root = document.DocumentElement;
            // Matching on local-name finds the path whatever the SVG namespace; only the first
            // path is used.
            XmlNode path = document.SelectSingleNode("//*[local-name()='path']");
            if (root == null || path == null || path.Attributes == null || path.Attributes["d"] == null)
                throw new InvalidOperationException("Invalid ABS lamp SVG: " + resourceName);

            Rect view = ParseViewBox(root.GetAttribute("viewBox"));
            Geometry geometry = Geometry.Parse(path.Attributes["d"].Value);
            SolidColorBrush paint = new SolidColorBrush(color);
            paint.Freeze();
            // Preserve the full logical SVG canvas even if the lit symbol is sparse.
            DrawingGroup group = new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(view)),
                    new GeometryDrawing(paint, null, geometry),
                }
            };
            group.Freeze();
            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        private static Rect ParseViewBox(string text)
        {
            // Takes four numbers separated by spaces or commas and parses them with the invariant
            // culture; any other count throws FormatException.
            string[] parts = text.Split(
                new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
                throw new FormatException("Invalid SVG viewBox.");
            return new Rect(
                double.Parse(parts[0], CultureInfo.InvariantCulture),
                double.Parse(parts[1], CultureInfo.InvariantCulture),
                double.Parse(parts[2], CultureInfo.InvariantCulture),
                double.Parse(parts[3], CultureInfo.InvariantCulture));
        }
    }
}
