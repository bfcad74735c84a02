// Stand-in for the SharpVectors SVG library, which no package registry here serves. It holds only
// what QuickPen calls (FileSvgReader.Read and WpfDrawingSettings.IncludeRuntime) and draws only the
// <path> elements of a file, with their fill and stroke colours; any other SVG element is skipped.
using System.IO;
using System.Windows.Media;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Renderers.Wpf
{
    public sealed class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public sealed class FileSvgReader
    {
        private readonly WpfDrawingSettings _settings;
        private readonly bool _saveXaml;

        public FileSvgReader(WpfDrawingSettings settings, bool saveXaml)
        {
            _settings = settings;
            _saveXaml = saveXaml;
        }

        /// <summary>
        /// Turns each path of the SVG file into a GeometryDrawing; a file with none gives an empty group.
        /// </summary>
        public DrawingGroup Read(string path)
        {
            var group = new DrawingGroup();
            foreach (var element in XDocument.Load(path).Descendants().Where(element => element.Name.LocalName == "path"))
            {
                var data = (string?)element.Attribute("d");
                if (string.IsNullOrWhiteSpace(data))
                {
                    continue;
                }

                var fill = ParseBrush((string?)element.Attribute("fill") ?? "#000000");
                var stroke = ParseBrush((string?)element.Attribute("stroke"));
                var width = double.TryParse((string?)element.Attribute("stroke-width"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 1d;
                group.Children.Add(new GeometryDrawing(fill, stroke is null ? null : new Pen(stroke, width), Geometry.Parse(data)));
            }

            group.Freeze();
            return group;
        }

        private static Brush? ParseBrush(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "none")
            {
                return null;
            }

            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value == "currentColor" ? "#000000" : value));
        }
    }
}
