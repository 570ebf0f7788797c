using Dranetia.Phoenix.DataTypes.Video;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Dranetia.Phoenix.UI.Tucson.Controls.Overlays
{
    /// <summary>
    /// Maps normalized video points (0 to 1) to pixels of a view at an offset, for one rotation.
    /// </summary>
    interface IRotationTranslator
    {
        VideoRotation Rotation { get; }

        Point Apply(Point viewOffset, Size viewSize, System.Windows.Point normalizedPoint);

        /// <summary>
        /// The bottom-right view corner of the rotated rectangle given by its normalized corners.
        /// </summary>
        Point ApplyBottomRight(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight);

        /// <summary>
        /// The upper-left view corner of the rotated rectangle given by its normalized corners.
        /// </summary>
        Point ApplyUpperLeft(Point viewOffset, Size viewSize, System.Windows.Point upperLeft, System.Windows.Point bottomRight);
    }
}
