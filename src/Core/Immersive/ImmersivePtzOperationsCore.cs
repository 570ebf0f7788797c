using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Functional.Option;
using libTucson.Iptz;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.UI.Tucson.Core.StreamData;
using Dranetia.Phoenix.UI.Tucson.Properties;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// Provides base functionality around PTZ operations.
    /// </summary>
    class ImmersivePtzOperationsCore : IImmersivePtzOperationsCore
    {
        /// <summary>
        /// Used to construct <see cref="Request"/> objects to send to Tucson.
        /// </summary>
        public static double IGNORE_ZOOM { get { return Coordinates.IgnoreZoom; } }

        /// <summary>
        /// Source that provides the <see cref="ITucsonController"/> used to communicate with the Tucson service.
        /// </summary>
        private readonly IHaveTucsonController _tucsonControllerSource;

        /// <summary>
        /// Gets the <see cref="ITucsonController"/> used to communicate with the Tucson service.
        /// </summary>
        protected ITucsonController TucsonController => _tucsonControllerSource.TucsonController;

        /// <summary>
        /// Should the immersive position indicator be shown.
        /// </summary>
        protected bool ShowImmersivePositionIndicator { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImmersivePtzOperationsCore"/> class.
        /// </summary>
        /// <param name="tucsonControllerSource">The object that provides the <see cref="ITucsonController"/> for communication with the Tucson service.</param>
        public ImmersivePtzOperationsCore(IHaveTucsonController tucsonControllerSource)
        {
            _tucsonControllerSource = tucsonControllerSource;
        }

        /// <inheritdoc/>
        public virtual async Task SetVelocities(double vx, double vy, double vz)
        {
            // Throws ArgumentOutOfRangeException before anything is logged or sent when a velocity
            // falls outside -1 to 1.
            ValidateVelocities(vx, vy, vz);
            LogVerbose("Sending X:{0}, Y:{1}, Z:{2}.", new object[] { vx, vy, vz });

            // The main cell is always targeted, and the screen-crossing time comes from
            // application settings on every call.
            var velocities = PtzVelocities.CreateBuilder()
                .SetX(vx)
                .SetY(vy)
                .SetZ(vz)
                .SetSubCellID(CellID.MainCell)
                .SetScreenCrossInSeconds(Settings.Default.IPTZScreenCrossInSeconds)
                .Build();

            var request = NewRequest()
                .SetPtzVelocities(velocities)
                .Build();

            LogSuccessOrFailure(await Send(request));
        }

        /// <inheritdoc/>
        public virtual async Task Drag(Point from, Point to, bool slide)
        {
            // Drag points are cell coordinates in the main cell. Z is set to IGNORE_ZOOM so the
            // drag pans without changing zoom.
            var fromCellCoords = libTucson.Iptz.Coordinates.CreateBuilder()
                .SetX(from.X)
                .SetY(from.Y)
                .SetZ(IGNORE_ZOOM)
                .SetSubCellID(CellID.MainCell)
                .Build();

            var toCellCoords = libTucson.Iptz.Coordinates.CreateBuilder()
                .SetX(to.X)
                .SetY(to.Y)
                .SetZ(IGNORE_ZOOM)
                .SetSubCellID(CellID.MainCell)
                .Build();

            var drag = libTucson.Iptz.Drag.CreateBuilder()
                .SetFromCellCoords(fromCellCoords)
                .SetToCellCoords(toCellCoords)
                .SetSlide(slide)
                .Build();

            var request = NewRequest()
                .SetDrag(drag)
                .Build();

            LogSuccessOrFailure(await Send(request));
        }

        /// <inheritdoc/>
        public virtual async Task<Option<Coordinates>> GetAbsoluteCoordinates(SubCell subCell)
        {
            var getAbsoluteCoords = GetAbsoluteCoords.CreateBuilder()
                .SetSubCellID(subCell)
                .Build();

            var request = NewRequest()
                .SetGetAbsoluteCoords(getAbsoluteCoords)
                .Build();

            var response = await Send(request);
            LogSuccessOrFailure(response);

            // On failure this yields an empty Option rather than throwing. X above 180 is shifted
            // by -360 so pan reads in (-180, 180]; for example 270 becomes -90 while 180 stays
            // 180. A missing sub-cell falls back to the default SubCell.
            return response.Success
                ? new Coordinates(
                    response.Coords.X > 180 ? response.Coords.X - 360 : response.Coords.X,
                    response.Coords.Y,
                    response.Coords.Z,
                    response.Coords.HasSubCellID ? (SubCell)response.Coords.SubCellID : default(SubCell))
                : default(Option<Coordinates>);
        }

        /// <inheritdoc/>
        public virtual async Task<bool> SetAbsoluteCoords(double x, double y, double z, SubCell subCell)
        {
            var absoluteCoords = libTucson.Iptz.Coordinates.CreateBuilder()
                .SetX(x)
                .SetY(y)
                .SetZ(z)
                .SetSubCellID(subCell)
                .Build();
            Log.DebugFormat3("newAbsoluteCoords x:{0} y:{1} z:{2}", absoluteCoords.X, absoluteCoords.Y, absoluteCoords.Z);
            var request = NewRequest()
                .SetSetAbsoluteCoords(absoluteCoords)
                .Build();

            var response = await Send(request);
            LogSuccessOrFailure(response);

            return response.Success;
        }

        /// <inheritdoc/>
        public virtual async Task<Option<DividerValues>> GetDividerValues()
        {
            // Built directly instead of through NewRequest, which gives the same result: a fresh
            // GUID id with no other fields set.
            var request = Request.CreateBuilder()
                .SetId(Guid.NewGuid().ToString())
                .SetGetDividerValues(true)
                .Build();
            var response = await Send(request);
            LogSuccessOrFailure(response);

            // The null-conditional operators let this log line run even when the call failed and
            // DividerValues is absent; NaN marks the missing values.
            LogVerbose("Height: {0}, Percent to Center: {1}.",
                       new object[]
                       {
                           response.DividerValues?.PercentHeightOfDivider ?? Double.NaN,
                           response.DividerValues?.PercentToCenterOfDivider ?? Double.NaN
                       });

            // DividerValues is converted only on success, so a failed call never reaches the
            // conversion.
            return response.Success
                ? response.DividerValues.ToTucsonDividerValues()
                : default(Option<DividerValues>);
        }

        /// <inheritdoc/>
        public virtual async Task<bool> SetDividerPosition(double yPercent)
        {
            Log.Debug($"newDividerPosition: {yPercent}");
            // The layout is read before the divider moves so the result can be compared
            // afterwards. If this first read fails, any layout read successfully afterwards is
            // treated as a change.
            var currentLayout = await GetCellLayout();

            var dividerValues = libTucson.Iptz.SetDividerPosition.CreateBuilder()
                .SetPercentToCenterOfDivider(yPercent)
                .Build();
            var request = Request.CreateBuilder()
                .SetId(Guid.NewGuid().ToString())
                .SetSetDividerPosition(dividerValues)
                .Build();
            var response = await Send(request);
            LogSuccessOrFailure(response);

            // if this position causes the layout to change, update
            if (response.Success)
            {
                var layoutAfter = await GetCellLayout();
                // CellLayoutChanged is raised only when the new layout was read and differs from
                // the earlier one, so moving the divider within a single layout stays silent.
                if (layoutAfter.HasValue && (!currentLayout.HasValue || layoutAfter.Value != currentLayout.Value))
                    OnCellLayoutChanged(layoutAfter.Value);
            }

            return response.Success;
        }

        /// <inheritdoc/>
        public virtual async Task<Option<CellLayout>> GetCellLayout()
        {
            var request = Request.CreateBuilder()
                .SetId(Guid.NewGuid().ToString())
                .SetGetCellLayout(true)
                .Build();
            var response = await Send(request);
            LogSuccessOrFailure(response);

            Log.Debug($"Cell Layout: {response.CellLayout}");

            return response.Success
                ? response.CellLayout.ToTucsonCellLayout()
                : default(Option<CellLayout>);
        }

        /// <inheritdoc/>
        public virtual async Task<bool> SetCellLayout(CellLayout layout)
        {
            Log.Debug($"newCellLayout: {layout}");

            var request = Request.CreateBuilder()
                .SetId(Guid.NewGuid().ToString())
                .SetSetCellLayout(layout.ToIptzCellLayout())
                .Build();
            var response = await Send(request);
            LogSuccessOrFailure(response);

            // The event is raised with the requested layout, not one read back from Tucson, and
            // only when the call succeeds.
            if (response.Success)
                OnCellLayoutChanged(layout);

            return response.Success;
        }

        /// <inheritdoc/>
        public event EventHandler<CellLayoutChangedEventArgs> CellLayoutChanged;

        /// <summary>
        /// Raises the <see cref="CellLayoutChanged"/> event.
        /// </summary>
        protected virtual void OnCellLayoutChanged(CellLayout newLayout)
        {
            CellLayoutChanged?.Invoke(this, new CellLayoutChangedEventArgs(newLayout));
        }

        /// <inheritdoc/>
        public virtual async Task SetImmersivePositionIndicator(bool show)
        {
            // The flag is stored before the request goes out, so it reflects the requested state
            // even if Tucson rejects the change.
            ShowImmersivePositionIndicator = show;

            var overlaySettings = OverlayLineSettings.CreateBuilder()
                .SetEnabled(show)
                .Build();

            var request = NewRequest()
                .SetShowImmersiveAreaOnPanoramic(overlaySettings)
                .Build();

            var response = await Send(request);
            LogSuccessOrFailure(response);
        }

        /// <inheritdoc/>
        public virtual async Task<Option<Coordinates>> GetAbsoluteCoordsFromCellCoords(double xPercent, double yPercent, SubCell subCell)
        {
            // X and Y are fractions of the cell from 0.0 to 1.0; anything outside that range
            // throws before a request is built.
            ValidatePercentages(xPercent, yPercent);

            var cellCoords = libTucson.Iptz.Coordinates.CreateBuilder()
                .SetX(xPercent)
                .SetY(yPercent)
                .SetZ(IGNORE_ZOOM)
                .SetSubCellID(subCell)
                .Build();

            var request = NewRequest()
                .SetGetAbsoluteCoordsFromCellCoords(cellCoords)
                .Build();

            var response = await Send(request);
            LogSuccessOrFailure(response);

            return response.Success
                ? response.Coords.ToTucsonCoordinates()
                : default(Option<Coordinates>);
        }

        /// <inheritdoc/>
        public virtual async Task<Option<Coordinates>> GetCellCoordsFromAbsoluteCoords(double x, double y, SubCell subCell)
        {
            // Unlike the reverse conversion, the absolute input is not range checked.
            var cellCoords = libTucson.Iptz.Coordinates.CreateBuilder()
                .SetX(x)
                .SetY(y)
                .SetZ(IGNORE_ZOOM)
                .SetSubCellID(subCell)
                .Build();

            var request = NewRequest()
                .SetGetCellCoordsFromAbsoluteCoords(cellCoords)
                .Build();

            var response = await Send(request);
            LogSuccessOrFailure(response);

            return response.Success
                ? response.Coords.ToTucsonCoordinates()
                : default(Option<Coordinates>);
        }

        /// <inheritdoc/>
        public virtual async Task SetZoomUnderCellCoords(double xPercent, double yPercent, double zoomIncrement)
        {
            // The position is validated as a fraction, but zoomIncrement goes through unchecked.
            ValidatePercentages(xPercent, yPercent);
            var zoomCoords = libTucson.Iptz.Coordinates.CreateBuilder()
                .SetX(xPercent)
                .SetY(yPercent)
                .SetZ(zoomIncrement)
                .SetSubCellID(CellID.MainCell)
                .Build();

            var request = NewRequest()
                .SetSetZoomUnderCellCoords(zoomCoords)
                .Build();

            LogSuccessOrFailure(await Send(request));
        }

        /// <summary>
        /// Creates a new <see cref="Request.Builder"/>.
        /// </summary>
        /// <returns>A new <see cref="Request.Builder"/>.</returns>
        private Request.Builder NewRequest()
        {
            // Every request carries a fresh GUID id, which is what Send and the failure log print
            // to pair up entries.
            return Request.CreateBuilder()
                .SetId(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Sends the specified <see cref="Request"/> to Tucson.
        /// </summary>
        /// <remarks>
        /// This method will perform nothing in the case that the <see cref="TucsonController"/> is <c>null</c>.
        /// </remarks>
        /// <param name="request">The <see cref="Request"/> to send to Tucson.</param>
        /// <param name="callingMethod">Do not set. This is used for logging purposes.</param>
        /// <returns>A <see cref="Task"/> containing the <see cref="TucsonResponse"/> returned by Tucson.</returns>
        private async Task<TucsonResponse> Send(Request request, [CallerMemberName] string callingMethod = "")
        {
            // no point in trying to call Tucson if we don't have a controller
            if (TucsonController == null)
                return default(TucsonResponse);

            // Times only the SendData round trip, which is reported in the RECEIVED log line.
            var timer = System.Diagnostics.Stopwatch.StartNew();

            Log.Debug($"SENT {callingMethod}:{request.Id} request.");
            var responseData = await TucsonController.SendData(request);
            var response = new TucsonResponse(responseData);
            Log.Debug($"RECEIVED {callingMethod}:{request.Id} response in {timer.Elapsed}.");

            return response;
        }

        /// <summary>
        /// Logs a success or failure to the Tucson log.
        /// </summary>
        /// <param name="response">A <see cref="TucsonResponse"/> containing the data Tucson returned.</param>
        private void LogSuccessOrFailure(TucsonResponse response)
        {
            // Only failures are logged, and at warning level; successes are left to the debug
            // lines in Send.
            if (!response.Success)
                Log.WarnFormat2("Request {0} failed: {1}", response.Id, response.Message);
        }

        #region Validation

        private void ValidateVelocities(double vx, double vy, double vz)
        {
            if (vx > 1 || vx < -1)
                throw new ArgumentOutOfRangeException(nameof(vx), vx, $"{nameof(vx)} must be between -1.0 and 1.0");
            if (vy > 1 || vy < -1)
                throw new ArgumentOutOfRangeException(nameof(vy), vy, $"{nameof(vy)} must be between -1.0 and 1.0");
            // Zoom velocity may carry the IGNORE_ZOOM sentinel, which lies outside the -1 to 1
            // range, so it is exempt from the range check; X and Y have no such exemption.
            if (vz != IGNORE_ZOOM && (vz > 1 || vz < -1))
                throw new ArgumentOutOfRangeException(nameof(vz), vz, $"{nameof(vz)} must be between -1.0 and 1.0");
        }

        private void ValidatePercentages(double xPercent, double yPercent, double zPercent = 0.0)
        {
            if (xPercent > 1 || xPercent < 0)
                throw new ArgumentOutOfRangeException(nameof(xPercent), xPercent, $"{nameof(xPercent)} must be between 0.0 and 1.0");
            if (yPercent > 1 || yPercent < 0)
                throw new ArgumentOutOfRangeException(nameof(yPercent), yPercent, $"{nameof(yPercent)} must be between 0.0 and 1.0");
            // zPercent defaults to 0, so callers passing only X and Y always pass this check. The
            // IGNORE_ZOOM sentinel is exempt from the 0 to 1 range.
            if (zPercent != IGNORE_ZOOM && (zPercent > 1 || zPercent < 0))
                throw new ArgumentOutOfRangeException(nameof(zPercent), zPercent, $"{nameof(zPercent)} must be between 0.0 and 1.0");
        }

        #endregion

        #region Logging

        /// <summary>
        /// Controls verbose logging. Should only be changed during development.
        /// </summary>
        private readonly bool _enableVerboseLogging = true;

        /// <summary>
        /// Logs a message if verbose logging is enabled.
        /// </summary>
        /// <param name="format">The message to log.</param>
        /// <param name="parameters">The parameters to format the message with.</param>
        /// <param name="name">Do not set. This is used for logging purposes.</param>
        /// <param name="path">Do not set. This is used for logging purposes.</param>
        /// <param name="lineNumber">Do not set. This is used for logging purposes.</param>
        private void LogVerbose(string format, object[] parameters, [CallerMemberName] string name = "",
            [CallerFilePath] string path = "", [CallerLineNumber] int lineNumber = -1)
        {
            // Always true as written, so every call logs at debug level.
            if (_enableVerboseLogging)
                Log.Debug(string.Format(format, parameters), path, name, lineNumber);
        }

        #endregion

        /// <summary>
        /// Shows or hides a line in the panoramic indicating the location of the PTZ scene.
        /// </summary>
        /// <param name="isEnabled">Whether the linked PTZ indicator should be shown.</param>
        /// <param name="color">The color of the line to draw if <paramref name="isEnabled"/> is <c>true</c>.</param>
        public async Task SetShowLinkedPtzIndicator(bool isEnabled, Color? color = null)
        {
            // Default to zero if color is not specified, since Tucson requires the value to not be null.
            var abgr = color?.PackABGR() ?? default(uint);

            var overlaySettings = OverlayLineSettings.CreateBuilder()
                .SetEnabled(isEnabled)
                .SetColor(abgr)
                .Build();

            var request = NewRequest()
                .SetShowLinkedPtzIndicator(overlaySettings)
                .Build();

            LogSuccessOrFailure(await Send(request));
        }
    }
}
