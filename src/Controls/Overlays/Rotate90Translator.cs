using System.Drawing;
using System.Windows;
using Dranetia.Phoenix.DataTypes.Video;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Dranetia.Phoenix.UI.Tucson.Controls.Overlays
{
    /// <summary>
    /// Quarter-turn mapping, the inverse of Rotate270Translator's: 1 minus input Y is scaled by the
    /// view width and input X by the view height; e.g. (0.25, 0.5) in a 640x480 view at the origin
    /// gives (320, 120). Applied twice it gives Rotate180Translator's mapping.
    /// </summary>
    class Rotate90Translator : IRotationTranslator
    {
        public VideoRotation Rotation => VideoRotation.Rotation90;

        public Point Apply(Point viewOffset, Size viewSize, System.Windows.Point normalizedPoint)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, normalizedPoint.Y),
                Y = TranslateY(viewSize, viewOffset, normalizedPoint.X)
            };
        }

        /// <summary>
        /// Y is flipped into X, so the largest view X comes from the upper-left input's Y, and the
        /// largest view Y from the bottom-right input's X.
        /// </summary>
        public Point ApplyBottomRight(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, upperLeft.Y),
                Y = TranslateY(viewSize, viewOffset, bottomRight.X)
            };
        }

        public Point ApplyUpperLeft(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, bottomRight.Y),
                Y = TranslateY(viewSize, viewOffset, upperLeft.X)
            };
        }

        /// <summary>
        /// Takes the normalized Y of the source point, flipped before scaling.
        /// </summary>
        private int TranslateX(Size viewSize, Point viewOffset, double yNorm)
        {
            var newX = viewOffset.X;
            var yNormFlipped = 1 - yNorm;
            return (int)(yNormFlipped.Equals(0d) ? newX : viewSize.Width * yNormFlipped + newX);
        }

        /// <summary>
        /// Takes the normalized X of the source point.
        /// </summary>
        private int TranslateY(Size viewSize, Point viewOffset, double xNorm)
        {
            var newY = viewOffset.Y;
            return (int)(xNorm.Equals(0d) ? newY : viewSize.Height * xNorm + newY);
        }
    }
}
