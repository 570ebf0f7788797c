/*
 * Maps a normalized point, with 0 to 1 on each axis, onto an unrotated video view: each coordinate
 * is scaled by the view width or height, shifted by the view offset, then truncated to int.
 */
using System.Drawing;
using System.Windows;
using Dranetia.Phoenix.DataTypes.Video;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Dranetia.Phoenix.UI.Tucson.Controls.Overlays
{
    class DefaultRotationTranslator : IRotationTranslator
    {
        public VideoRotation Rotation => VideoRotation.Rotation0;

        /// <summary>
        /// Example: a 640x480 view at offset (5,10) and the point (0.5,0.25) give (325,130).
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
        /// With no rotation, the bottom-right maps from bottomRight itself and upperLeft is not
        /// read.
        /// </summary>
        public Point ApplyBottomRight(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, bottomRight.X),
                Y = TranslateY(viewSize, viewOffset, bottomRight.Y)
            };
        }

        public Point ApplyUpperLeft(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, upperLeft.X),
                Y = TranslateY(viewSize, viewOffset, upperLeft.Y)
            };
        }

        private int TranslateX(Size viewSize, Point viewOffset, double xNorm)
        {
            double newX = viewOffset.X;
            // A zero coordinate returns the offset directly, and the cast truncates toward zero.
            return (int)(xNorm.Equals(0d) ? newX : viewSize.Width * xNorm + newX);
        }

        private int TranslateY(Size viewSize, Point viewOffset, double yNorm)
        {
            double newY = viewOffset.Y;
            return (int)(yNorm.Equals(0d) ? newY : viewSize.Height * yNorm + newY);
        }
    }
}
