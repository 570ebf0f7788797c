using System.Windows;

namespace Dranetia.Phoenix.Common.Extensions
{
    public static class SizeExtensions
    {
        /// <summary>
        /// The point as fractions of the size, e.g. (50, 30) in 200 x 60 gives (0.25, 0.5).
        /// </summary>
        public static Point GetPointInPercentages(this Size size, Point point)
        {
            return new Point(point.X / size.Width, point.Y / size.Height);
        }
    }
}
