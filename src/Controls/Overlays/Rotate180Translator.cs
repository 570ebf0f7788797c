/*
 * Maps normalized points onto a view rotated 180 degrees by flipping each coordinate to 1 minus
 * itself, then scaling by the view size, adding the offset and truncating to int.
 */
using System.Drawing;
using System.Windows;
using Dranetia.Phoenix.DataTypes.Video;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Dranetia.Phoenix.UI.Tucson.Controls.Overlays
{
    class Rotate180Translator : IRotationTranslator
    {
        public VideoRotation Rotation => VideoRotation.Rotation180;

        /// <summary>
        /// Example: a 200x100 view at offset (0,0) and the point (0.25,0.5) flip to (0.75,0.5) and
        /// give (150,50).
        /// </summary>
        public Point Apply(Point viewOffset, Size viewSize, System.Windows.Point normalizedPoint)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, normalizedPoint.X),
                Y = TranslateY(viewSize, viewOffset, normalizedPoint.Y)
            };
        }

        /// <summary>
        /// Flipping both axes turns the source upper-left into the rotated bottom-right, so this
        /// method reads upperLeft and ApplyUpperLeft reads bottomRight.
        /// </summary>
        public Point ApplyBottomRight(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, upperLeft.X),
                Y = TranslateY(viewSize, viewOffset, upperLeft.Y)
            };
        }

        public Point ApplyUpperLeft(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, bottomRight.X),
                Y = TranslateY(viewSize, viewOffset, bottomRight.Y)
            };
        }

        private int TranslateX(Size viewSize, Point viewOffset, double xNorm)
        {
            var newX = viewOffset.X;
            var xNormFlipped = 1 - xNorm;
            // A normalized 1 flips to 0 and maps straight to the offset.
            return (int)(xNormFlipped.Equals(0d) ? newX : viewSize.Width * xNormFlipped + newX);
        }

        private int TranslateY(Size viewSize, Point viewOffset, double yNorm)
        {
            var newY = viewOffset.Y;
            var yNormFlipped = 1 - yNorm;
            return (int)(yNormFlipped.Equals(0d) ? newY : viewSize.Height * yNormFlipped + newY);
        }
    }
}
