using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Dranetia.Phoenix.DataTypes.Overlays
{
    /// <summary>
    /// A graphic drawn over a video: a line through points and rectangle outlines, all in
    /// normalized video coordinates (0 to 1), in one colour. The ID names it for update and
    /// removal.
    /// </summary>
    public class OverlayDrawing
    {
        public OverlayDrawing(string id, Color color, IEnumerable<Point> line, IEnumerable<Rect> rectangles)
        {
            ID = id;
            Color = color;
            Line = (line ?? Enumerable.Empty<Point>()).ToList();
            Rectangles = (rectangles ?? Enumerable.Empty<Rect>()).ToList();
        }

        public string ID { get; }

        public Color Color { get; }

        /// <summary>
        /// Joined in order by straight lines; fewer than two points draw no line.
        /// </summary>
        public IReadOnlyList<Point> Line { get; }

        public IReadOnlyList<Rect> Rectangles { get; }
    }
}
