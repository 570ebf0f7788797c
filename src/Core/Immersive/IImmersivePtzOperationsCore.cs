using System;
using System.Threading.Tasks;
using System.Windows;
using Functional.Option;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// The immersive PTZ requests to a video. Cell coordinates are fractions (0..1) of the cell;
    /// absolute coordinates are pan and tilt in degrees and zoom.
    /// </summary>
    public interface IImmersivePtzOperationsCore
    {
        /// <summary>
        /// Moves the view at the given pan, tilt and zoom velocities (each -1..1).
        /// </summary>
        Task SetVelocities(double vx, double vy, double vz);

        /// <summary>
        /// Drags the view from one cell point to another; with slide it keeps moving a little.
        /// </summary>
        Task Drag(Point from, Point to, bool slide);

        /// <summary>
        /// The position of the sub-cell's view (pan in (-180, 180]), or none if the request failed.
        /// </summary>
        Task<Option<Coordinates>> GetAbsoluteCoordinates(SubCell subCell);

        Task<bool> SetAbsoluteCoords(double x, double y, double z, SubCell subCell);

        Task<Option<DividerValues>> GetDividerValues();

        /// <summary>
        /// Moves the divider between the panoramic and the immersive part (fraction of the cell height).
        /// </summary>
        Task<bool> SetDividerPosition(double yPercent);

        Task<Option<CellLayout>> GetCellLayout();

        Task<bool> SetCellLayout(CellLayout layout);

        event EventHandler<CellLayoutChangedEventArgs> CellLayoutChanged;

        /// <summary>
        /// Shows or hides where the immersive view lies on the panoramic part.
        /// </summary>
        Task SetImmersivePositionIndicator(bool show);

        Task<Option<Coordinates>> GetAbsoluteCoordsFromCellCoords(double xPercent, double yPercent, SubCell subCell);

        Task<Option<Coordinates>> GetCellCoordsFromAbsoluteCoords(double x, double y, SubCell subCell);

        /// <summary>
        /// Zooms by zoomIncrement (positive in, negative out) on a point of the cell.
        /// </summary>
        Task SetZoomUnderCellCoords(double xPercent, double yPercent, double zoomIncrement);
    }
}
