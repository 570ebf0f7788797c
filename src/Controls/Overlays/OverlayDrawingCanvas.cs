using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Dranetia.Phoenix.DataTypes.Overlays;
using Dranetia.Phoenix.DataTypes.Video;

namespace Dranetia.Phoenix.UI.Tucson.Controls.Overlays
{
    /// <summary>
    /// Draws overlay drawings over a video, placing their normalized points in its own pixels for
    /// the video's rotation. Each drawing is one child Path, in the order drawn.
    /// </summary>
    public class OverlayDrawingCanvas : Canvas
    {
        /// <summary>
        /// The size stays unknown until the first SizeChanged, so drawings added before layout are
        /// redrawn then.
        /// </summary>
        private readonly DrawingCanvasPointTranslator _translator = new DrawingCanvasPointTranslator(VideoRotation.Rotation0);
        private readonly List<OverlayDrawing> _drawings = new List<OverlayDrawing>();

        public OverlayDrawingCanvas()
        {
            // Hit testing is off so mouse input reaches the video underneath instead of stopping
            // at the overlay.
            IsHitTestVisible = false;
            SizeChanged += (sender, e) =>
            {
                // The casts truncate, so a width of 640.7 becomes 640.
                _translator.Update(new System.Drawing.Size((int)e.NewSize.Width, (int)e.NewSize.Height));
                // Paths hold pixel coordinates, so a new size makes every existing path stale.
                Redraw();
            };
        }

        /// <summary>
        /// A quarter turn in a non-square view redraws through the size change that comes with it;
        /// other changes redraw here.
        /// </summary>
        public VideoRotation VideoRotation
        {
            get => _translator.Rotation;
            set
            {
                if (_translator.ApplyRotation(value))
                {
                    Redraw();
                }
            }
        }

        public void Draw(OverlayDrawing drawing)
        {
            // _drawings and Children stay index-aligned: child i is the path of drawing i. Remove
            // relies on this, so no other child may be added.
            _drawings.Add(drawing);
            Children.Add(CreatePath(drawing));
        }

        /// <summary>
        /// Removes every drawing with this ID.
        /// </summary>
        public void Remove(string id)
        {
            // Walks backward so that RemoveAt does not shift the entries still to be visited.
            for (int i = _drawings.Count - 1; i >= 0; i--)
            {
                if (_drawings[i].ID == id)
                {
                    _drawings.RemoveAt(i);
                    Children.RemoveAt(i);
                }
            }
        }

        public void RemoveAllOverlays()
        {
            _drawings.Clear();
            Children.Clear();
        }

        private void Redraw()
        {
            Children.Clear();
            foreach (OverlayDrawing drawing in _drawings)
            {
                Children.Add(CreatePath(drawing));
            }
        }

        private Path CreatePath(OverlayDrawing drawing)
        {
            var geometry = new GeometryGroup();
            // A line needs two points for a segment; with zero or one point no line figure is
            // added.
            if (drawing.Line.Count > 1)
            {
                var points = drawing.Line.Skip(1).Select(p => ToPoint(_translator.Translate(p)));
                var figure = new PathFigure(ToPoint(_translator.Translate(drawing.Line[0])), new[] { new PolyLineSegment(points, true) }, false);
                geometry.Children.Add(new PathGeometry(new[] { figure }));
            }

            foreach (Rect rectangle in drawing.Rectangles)
            {
                var upperLeft = _translator.TranslateUpperLeft(rectangle.TopLeft, rectangle.BottomRight);
                var bottomRight = _translator.TranslateBottomRight(rectangle.TopLeft, rectangle.BottomRight);
                geometry.Children.Add(new RectangleGeometry(new Rect(ToPoint(upperLeft), ToPoint(bottomRight))));
            }

            var color = drawing.Color;
            return new Path
            {
                Data = geometry,
                Stroke = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)),
                StrokeThickness = 2
            };
        }

        private static Point ToPoint(System.Drawing.Point point) => new Point(point.X, point.Y);
    }
}
