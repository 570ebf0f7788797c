// Stand-in for a decoder device (reached through the libTucson stand-in): the immersive PTZ state of a fisheye video
// (videoElementCtrl with Iptz requests). The cell shows a 360° panorama on top (TOP) and a dewarped PTZ view below
// (BOTTOM; MainCell means the same view), split by a divider. Absolute coordinates: x = pan in degrees [0, 360),
// y = tilt in degrees [-90 (down), 0 (horizon)], z = zoom in [0 (90° wide), 1 (10° wide)]; cell coordinates are
// fractions of the sub-cell.
using System;
using libTucson.Iptz;

namespace libTucson.Device
{
    public sealed class ImmersiveState
    {
        public const double IgnoreZoom = -99, WideFov = 90, NarrowFov = 10, TiltMin = -90, TiltMax = 0;

        private readonly StandInVideo _video;
        private readonly View _ptz = new View { Tilt = -45 };
        private readonly View _panorama = new View();
        private double _center = 0.5;

        internal ImmersiveState(StandInVideo video)
        {
            _video = video;
        }

        /// <summary>Divider follows the cell size (PANORAMIC_AND_IMMERSIVE) instead of a set position.</summary>
        public bool IsPositionDynamic { get; private set; } = true;

        /// <summary>Centre of the divider as a fraction of the cell height; a dynamic divider leaves a 4:1 panorama.</summary>
        public double PercentToCenterOfDivider
        {
            get
            {
                var region = _video.Region;
                return !IsPositionDynamic ? _center
                    : region.Width > 0 && region.Height > 0 ? Math.Min(0.9, Math.Max(0.1, region.Width / 4.0 / region.Height)) : 0.5;
            }
        }

        public double PercentHeightOfDivider => PercentToCenterOfDivider <= 0 || PercentToCenterOfDivider >= 1 ? 0
            : _video.Region.Height > 0 ? 4.0 / _video.Region.Height : 0.01;

        public CellLayout Layout => PercentToCenterOfDivider <= 0 ? CellLayout.IMMERSIVE_ONLY
            : PercentToCenterOfDivider >= 1 ? CellLayout.PANORAMIC_ONLY : CellLayout.PANORAMIC_AND_IMMERSIVE;

        /// <summary>Current pan, tilt and zoom of a sub-cell's view (pan of the panorama's left edge for TOP).</summary>
        public Coordinates CoordinatesOf(CellID cell)
        {
            var view = ViewOf(cell) ?? throw new ArgumentOutOfRangeException(nameof(cell));
            Advance(view);
            return Coords(view.Pan, view.Tilt, view.Zoom, cell);
        }

        /// <summary>Applies a request and gives the answer (Success false with a message when it can't be applied).</summary>
        internal Response Handle(Request request)
        {
            var response = Response.CreateBuilder().SetId(request.Id);
            var error = Apply(request, response);
            return response.SetResult(ActionResult.CreateBuilder().SetSuccess(error == null).SetMessage(error ?? "").Build()).Build();
        }

        private string Apply(Request r, Response.Builder response)
        {
            if (r.PtzVelocities != null)
            {
                var v = r.PtzVelocities;
                var view = ViewOf(v.SubCellID);
                if (view == null || Math.Abs(v.X) > 1 || Math.Abs(v.Y) > 1 || (v.Z != IgnoreZoom && Math.Abs(v.Z) > 1) || v.ScreenCrossInSeconds <= 0)
                {
                    return "Velocities must be within -1..1 with a positive screen-crossing time, in a view.";
                }
                Advance(view);
                view.VPan = v.X;
                view.VTilt = v.Y;
                view.VZoom = v.Z;
                view.CrossSeconds = v.ScreenCrossInSeconds;
                return null;
            }

            if (r.Drag != null)
            {
                var from = r.Drag.FromCellCoords;
                var to = r.Drag.ToCellCoords;
                var view = from == null || to == null ? null : ViewOf(CellOf(from));
                if (view == null)
                {
                    return "A drag needs both points in a view.";
                }
                Advance(view);
                var a = ToAbsolute(view, from.X, from.Y);
                var b = ToAbsolute(view, to.X, to.Y);
                // The grabbed point follows the pointer; a slide runs on by half the distance after the release.
                var factor = r.Drag.Slide ? 1.5 : 1;
                MoveTo(view, view.Pan - Wrap180(b.Item1 - a.Item1) * factor, view.Tilt - (b.Item2 - a.Item2) * factor);
                return null;
            }

            if (r.GetAbsoluteCoords != null)
            {
                var cell = r.GetAbsoluteCoords.SubCellID;
                if (ViewOf(cell) == null)
                {
                    return $"Sub-cell {cell} has no view.";
                }
                response.SetCoords(CoordinatesOf(cell));
                return null;
            }

            if (r.SetAbsoluteCoords != null)
            {
                var c = r.SetAbsoluteCoords;
                var view = ViewOf(CellOf(c));
                if (view == null)
                {
                    return $"Sub-cell {CellOf(c)} has no view.";
                }
                Advance(view);
                view.VPan = view.VTilt = view.VZoom = 0;
                MoveTo(view, c.X, c.Y);
                if (c.Z != IgnoreZoom && view != _panorama)
                {
                    view.Zoom = Math.Min(1, Math.Max(0, c.Z));
                }
                return null;
            }

            if (r.GetAbsoluteCoordsFromCellCoords != null || r.GetCellCoordsFromAbsoluteCoords != null)
            {
                var c = r.GetAbsoluteCoordsFromCellCoords ?? r.GetCellCoordsFromAbsoluteCoords;
                var view = ViewOf(CellOf(c));
                var toAbsolute = r.GetAbsoluteCoordsFromCellCoords != null;
                if (view == null || (toAbsolute && !IsFraction(c)))
                {
                    return "Cell coordinates must be fractions of a sub-cell with a view.";
                }
                Advance(view);
                var result = toAbsolute ? ToAbsolute(view, c.X, c.Y) : ToCell(view, c.X, c.Y);
                response.SetCoords(Coords(result.Item1, result.Item2, toAbsolute ? view.Zoom : c.Z, CellOf(c)));
                return null;
            }

            if (r.SetZoomUnderCellCoords != null)
            {
                var c = r.SetZoomUnderCellCoords;
                var view = ViewOf(CellOf(c));
                if (view == null || view == _panorama || !IsFraction(c))
                {
                    return "Zoom needs a point (fractions) in the PTZ view.";
                }
                Advance(view);
                // The point under the pointer stays where it is while the zoom changes.
                var point = ToAbsolute(view, c.X, c.Y);
                view.Zoom = Math.Min(1, Math.Max(0, view.Zoom + c.Z));
                MoveTo(view, point.Item1 - (c.X - 0.5) * Hfov(view), point.Item2 + (c.Y - 0.5) * Vfov(view));
                return null;
            }

            if (r.SetDividerPosition != null)
            {
                var position = r.SetDividerPosition.PercentToCenterOfDivider;
                if (position < 0 || position > 1)
                {
                    return "The divider position must be within 0..1.";
                }
                _center = position;
                IsPositionDynamic = false;
                return null;
            }

            if (r.HasSetCellLayout)
            {
                switch (r.SetCellLayout)
                {
                    case CellLayout.PANORAMIC_ONLY: _center = 1; IsPositionDynamic = false; return null;
                    case CellLayout.IMMERSIVE_ONLY: _center = 0; IsPositionDynamic = false; return null;
                    case CellLayout.PANORAMIC_AND_IMMERSIVE: IsPositionDynamic = true; return null;
                    default: return $"Unknown cell layout {r.SetCellLayout}.";
                }
            }

            if (r.GetDividerValues)
            {
                response.SetDividerValues(DividerValues.CreateBuilder().SetPercentHeightOfDivider(PercentHeightOfDivider)
                    .SetPercentToCenterOfDivider(PercentToCenterOfDivider).SetIsPositionDynamic(IsPositionDynamic).Build());
                return null;
            }

            if (r.GetCellLayout)
            {
                response.SetCellLayout(Layout);
                return null;
            }

            // Overlay lines are only drawn on the decoder's display: accepted, nothing kept.
            if (r.ShowImmersiveAreaOnPanoramic != null || r.ShowLinkedPtzIndicator != null)
            {
                return null;
            }

            return "The request holds no action.";
        }

        private View ViewOf(CellID cell) => cell == CellID.TOP ? _panorama : cell == CellID.MainCell || cell == CellID.BOTTOM ? _ptz : null;

        private static CellID CellOf(Coordinates c) => c.HasSubCellID ? c.SubCellID : CellID.MainCell;

        private static bool IsFraction(Coordinates c) => c.X >= 0 && c.X <= 1 && c.Y >= 0 && c.Y <= 1;

        private static Coordinates Coords(double x, double y, double z, CellID cell) =>
            Coordinates.CreateBuilder().SetX(x).SetY(y).SetZ(z).SetSubCellID(cell).Build();

        private double Hfov(View view) => view == _panorama ? 360 : WideFov - (WideFov - NarrowFov) * view.Zoom;

        /// <summary>Vertical field of view: the panorama's tilt range, or the PTZ view's width scaled to its sub-cell's shape.</summary>
        private double Vfov(View view)
        {
            if (view == _panorama)
            {
                return TiltMax - TiltMin;
            }
            var center = PercentToCenterOfDivider;
            var heightFraction = center <= 0 ? 1 : 1 - center - PercentHeightOfDivider / 2;
            double width = _video.Region.Width, height = _video.Region.Height * heightFraction;
            return Hfov(view) * (width > 0 && height > 0 ? height / width : 9.0 / 16);
        }

        /// <summary>Pan and tilt at the middle of the view (the panorama's view is stored by its left edge).</summary>
        private Tuple<double, double> Middle(View view) => view == _panorama
            ? Tuple.Create(view.Pan + 180, TiltMax - Vfov(view) / 2)
            : Tuple.Create(view.Pan, view.Tilt);

        private Tuple<double, double> ToAbsolute(View view, double x, double y)
        {
            var middle = Middle(view);
            return Tuple.Create(Norm360(middle.Item1 + (x - 0.5) * Hfov(view)), ClampTilt(middle.Item2 - (y - 0.5) * Vfov(view)));
        }

        private Tuple<double, double> ToCell(View view, double pan, double tilt)
        {
            var middle = Middle(view);
            return Tuple.Create(0.5 + Wrap180(pan - middle.Item1) / Hfov(view), 0.5 - (tilt - middle.Item2) / Vfov(view));
        }

        private static void MoveTo(View view, double pan, double tilt)
        {
            view.Pan = Norm360(pan);
            view.Tilt = ClampTilt(tilt);
        }

        /// <summary>Moves a view by its velocities for the time since its last change.</summary>
        private void Advance(View view)
        {
            var now = StandInDecoder.NowMs;
            var seconds = (now - view.Since) / 1000.0;
            view.Since = now;
            if (view.CrossSeconds <= 0 || seconds <= 0)
            {
                return;
            }
            var rate = seconds / view.CrossSeconds;
            MoveTo(view, view.Pan + view.VPan * Hfov(view) * rate, view.Tilt + view.VTilt * Vfov(view) * rate);
            if (view.VZoom != IgnoreZoom && view != _panorama)
            {
                view.Zoom = Math.Min(1, Math.Max(0, view.Zoom + view.VZoom * rate));
            }
        }

        private static double Norm360(double degrees) => ((degrees % 360) + 360) % 360;

        private static double Wrap180(double degrees) => Norm360(degrees + 180) - 180;

        private static double ClampTilt(double tilt) => Math.Min(TiltMax, Math.Max(TiltMin, tilt));

        private sealed class View
        {
            public double Pan, Tilt, Zoom, VPan, VTilt, VZoom, CrossSeconds;
            public long Since;
        }
    }
}
