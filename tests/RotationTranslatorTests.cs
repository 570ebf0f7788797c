using System;
using System.Linq;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.UI.Tucson.Controls.Overlays;
using Xunit;
using WPoint = System.Windows.Point;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    public class RotationTranslatorTests
    {
        private const int W = 200, H = 120;

        /// <summary>
        /// Where a normalized video point lands, as a fraction of the view, when the video is turned
        /// clockwise about its centre (screen axes, y down).
        /// </summary>
        private static WPoint Turn(WPoint p, int degrees)
        {
            var a = degrees * Math.PI / 180;
            double dx = p.X - 0.5, dy = p.Y - 0.5;
            return new WPoint(Math.Round(0.5 + dx * Math.Cos(a) - dy * Math.Sin(a), 9), Math.Round(0.5 + dx * Math.Sin(a) + dy * Math.Cos(a), 9));
        }

        private static System.Drawing.Point Pixel(WPoint p) => new System.Drawing.Point((int)(p.X * W), (int)(p.Y * H));

        [Theory]
        [InlineData(VideoRotation.Rotation0)]
        [InlineData(VideoRotation.Rotation90)]
        [InlineData(VideoRotation.Rotation180)]
        [InlineData(VideoRotation.Rotation270)]
        public void MapsPointsAndRectangleCornersAsTheTurnedVideoShowsThem(VideoRotation rotation)
        {
            var translator = new DrawingCanvasPointTranslator(rotation);
            translator.Update(new System.Drawing.Size(W, H));
            // Eighths, so every pixel is a whole number.
            WPoint point = new WPoint(0.125, 0.25), upperLeft = new WPoint(0.25, 0.125), bottomRight = new WPoint(0.75, 0.625);

            Assert.Equal(Pixel(Turn(point, (int)rotation)), translator.Translate(point));

            // The turned rectangle: its four turned corners, of which the view's upper-left and
            // bottom-right are the smallest and largest coordinates.
            var corners = new[] { upperLeft, bottomRight, new WPoint(upperLeft.X, bottomRight.Y), new WPoint(bottomRight.X, upperLeft.Y) }
                .Select(c => Turn(c, (int)rotation)).ToList();
            Assert.Equal(Pixel(new WPoint(corners.Min(c => c.X), corners.Min(c => c.Y))), translator.TranslateUpperLeft(upperLeft, bottomRight));
            Assert.Equal(Pixel(new WPoint(corners.Max(c => c.X), corners.Max(c => c.Y))), translator.TranslateBottomRight(upperLeft, bottomRight));
        }

        /// <summary>
        /// A redraw is asked for only when the view keeps its shape (square, or a half turn between
        /// the two rotations); otherwise the view's size change brings the redraw. The new rotation
        /// applies either way.
        /// </summary>
        [Theory]
        [InlineData(VideoRotation.Rotation0, VideoRotation.Rotation0, W, H, false)]
        [InlineData(VideoRotation.Rotation0, VideoRotation.Rotation180, W, H, true)]
        [InlineData(VideoRotation.Rotation180, VideoRotation.Rotation0, W, H, true)]
        [InlineData(VideoRotation.Rotation90, VideoRotation.Rotation270, W, H, true)]
        [InlineData(VideoRotation.Rotation270, VideoRotation.Rotation90, W, H, true)]
        [InlineData(VideoRotation.Rotation0, VideoRotation.Rotation90, W, H, false)]
        [InlineData(VideoRotation.Rotation90, VideoRotation.Rotation180, W, H, false)]
        [InlineData(VideoRotation.Rotation0, VideoRotation.Rotation90, H, H, true)]
        public void RedrawsOnARotationChangeThatKeepsTheViewShape(VideoRotation from, VideoRotation to, int width, int height, bool redraw)
        {
            var translator = new DrawingCanvasPointTranslator(from);
            translator.Update(new System.Drawing.Size(width, height));

            Assert.Equal(redraw, translator.ApplyRotation(to));
            Assert.Equal(to, translator.Rotation);
            Assert.Equal(new System.Drawing.Point(0, height), translator.Translate(Turn(new WPoint(0, 1), -(int)to)));
        }
    }
}
