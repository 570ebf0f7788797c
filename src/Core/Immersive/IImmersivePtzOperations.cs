using System;
using System.Threading.Tasks;
using System.Windows;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// Immersive PTZ of one video, keeping its position and divider to restore them when the video
    /// is added again.
    /// </summary>
    public interface IImmersivePtzOperations : IImmersivePtzOperationsCore
    {
        /// <summary>
        /// The zoom of the last known position (0 if none).
        /// </summary>
        double CurrentZoomLevel { get; }

        /// <summary>
        /// The last read divider values (defaults until the first read).
        /// </summary>
        DividerValues CurrentDividerValues { get; }

        /// <summary>
        /// The panoramic part of the cell, as fractions of the cell.
        /// </summary>
        Rect TopSubCellAreaPercents { get; }

        /// <summary>
        /// The immersive part of the cell, as fractions of the cell.
        /// </summary>
        Rect BottomSubCellAreaPercents { get; }

        Task ZoomInOnPoint(Point pointPercents);

        Task ZoomOutOnPoint(Point pointPercents);

        /// <summary>
        /// The sub-cell under a point of the cell; None on the divider.
        /// </summary>
        SubCell DetermineSubCell(Point pointPercents);

        SubCell DetermineSubCell(Point pointPercents, DividerValues dividerValues);

        /// <summary>
        /// Restores the indicator, the divider and the given position.
        /// </summary>
        Task RestoreState(double x, double y, double z);

        /// <summary>
        /// Restores the indicator, the divider and the last known position.
        /// </summary>
        Task RestoreState();

        /// <summary>
        /// The last known position (x, y, z), or null.
        /// </summary>
        Tuple<double, double, double> GetLastRequestedCoordinates();

        /// <summary>
        /// Starts following position changes and the video's size changes.
        /// </summary>
        void SubscribeToSizeAndPositionChanges();

        void UnsubscribeFromSizeAndPositionChanges();
    }
}
