/*
 * Maps normalized points onto a view rotated 270 degrees. The source Y becomes the output X,
 * scaled by the view width. The source X, flipped to 1 minus itself, becomes the output Y, scaled
 * by the view height. Each result gets the offset added and is truncated to int.
 */
using System.Drawing;
using System.Windows;
using Dranetia.Phoenix.DataTypes.Video;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Dranetia.Phoenix.UI.Tucson.Controls.Overlays
{
    class Rotate270Translator : IRotationTranslator
    {
        public VideoRotation Rotation => VideoRotation.Rotation270;

        /// <summary>
        /// Example: a 200x100 view at (10,20) and the point (0.25,0.5) give X = 200*0.5+10 = 110
        /// and Y = 100*(1-0.25)+20 = 95.
        /// </summary>
        public Point Apply(Point viewOffset, Size viewSize, System.Windows.Point normalizedPoint)
        {
            return new Point
            {
                X = TranslateX(viewSize, viewOffset, normalizedPoint.Y),
                Y = TranslateY(viewSize, viewOffset, normalizedPoint.X)
            };
        }

        /// <summary>
        /// Because Y is flipped, the largest output Y comes from the smallest source X. The
        /// bottom-right therefore takes upperLeft.X for its Y and bottomRight.Y for its X, and
        /// ApplyUpperLeft mirrors this.
        /// </summary>
        public Point ApplyBottomRight(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            double upperLeftX = upperLeft.X;
            double bottomRightY = bottomRight.Y;

            return new Point
            {
                X = TranslateX(viewSize, viewOffset, bottomRightY),
                Y = TranslateY(viewSize, viewOffset, upperLeftX)
            };
        }

        public Point ApplyUpperLeft(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            double upperLeftY = upperLeft.Y;
            double bottomRightX = bottomRight.X;

            return new Point
            {
                X = TranslateX(viewSize, viewOffset, upperLeftY),
                Y = TranslateY(viewSize, viewOffset, bottomRightX)
            };
        }

        /// <summary>
        /// The parameter here is the source Y, and a zero maps straight to the offset X.
        /// </summary>
        private int TranslateX(Size viewSize, Point viewOffset, double yNorm)
        {
            var newX = viewOffset.X;
            return (int)(yNorm.Equals(0d) ? newX : viewSize.Width * yNorm + newX);
        }

        /// <summary>
        /// This takes the source X, and a source X of 1 maps straight to the offset Y.
        /// </summary>
        private int TranslateY(Size viewSize, Point viewOffset, double xNorm)
        {
            var newY = viewOffset.Y;
            var xNormFlipped = 1 - xNorm;
            return (int)(xNormFlipped.Equals(0d) ? newY : viewSize.Height * xNormFlipped + newY);
        }
    }
}
