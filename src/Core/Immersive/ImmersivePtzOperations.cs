/*
 * Keeps two pieces of cached state on top of the base immersive PTZ operations: the divider values
 * that split a cell into a top panoramic region and a bottom immersive region, and the last known
 * bottom-region coordinates used to restore the view. Each movement override pushes a signal into
 * a subject. Once subscribed, that signal stream is sampled twice a second, and each sample reads
 * the absolute coordinates back into the restore store. Controller size changes are sampled once a
 * second and refresh the divider cache. SubscribeToSizeAndPositionChanges must be called for
 * either refresh to run, and Dispose or UnsubscribeFromSizeAndPositionChanges stops both.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Functional.Option;
using libTucson.Iptz;
using Dranetia.Phoenix.Common;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.Core.Data.Models.Cameras.Interfaces;
using Dranetia.Phoenix.Core.ExtensionsData.CameraState;
using Dranetia.Phoenix.UI.Tucson.Core.Immersive.IptzExtensions;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    internal class ImmersivePtzOperations : ImmersivePtzOperationsCore, IDisposable, IImmersivePtzOperations, IImmersivePtzOperationsCore
    {
        /// <summary>
        /// ZoomInOnPoint adds this step and ZoomOutOnPoint subtracts it.
        /// </summary>
        private const double ZOOM_INCREMENT = 0.1;
        private static readonly TimeSpan SIZE_CHANGED_INTERVAL = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ZOOM_LEVEL_POLL_FREQUENCY = TimeSpan.FromSeconds(0.5);
        /// <summary>
        /// CurrentDividerValues returns this fallback until a GetDividerValues call has succeeded.
        /// </summary>
        public static readonly DividerValues DEFAULT_DIVIDER_VALUES = new DividerValues(0.01f, 0.5, true);
        /// <summary>
        /// Only the arrival of a signal matters; UpdateLastRequestedCoordinates ignores the bool it
        /// receives.
        /// </summary>
        private readonly Subject<bool> _positionObservable = new Subject<bool>();
        /// <summary>
        /// Both subscriptions start as Disposable.Empty, so unsubscribing before any subscribe call
        /// does nothing and does not throw.
        /// </summary>
        private IDisposable _positionPollSubscription = Disposable.Empty;
        private IDisposable _sizeChangedSubscription = Disposable.Empty;
        /// <summary>
        /// Lets only one SubscribeToSizeAndPositionChanges call swap the subscriptions at a time,
        /// so overlapping calls cannot both create subscriptions and leave one that is never
        /// disposed.
        /// </summary>
        private readonly SemaphoreSlim _subscribeSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Stays null until a GetDividerValues call returns a value; it is written from background
        /// tasks.
        /// </summary>
        private DividerValues _cachedDividerValues;

        public ImmersivePtzOperations(IHaveTucsonController tucsonControllerSource) : base(tucsonControllerSource)
        {
            // The fetch runs without being awaited, so reads made right after construction may
            // still get DEFAULT_DIVIDER_VALUES.
            GetDividerValues().RunAsync();
        }

        public double CurrentZoomLevel => RestoreCoordinates?.Z ?? 0;

        public DividerValues CurrentDividerValues
        {
            get
            {
                // A read before the cache is filled starts a fetch and returns the default at
                // once; the fetched value only shows up on a later read.
                if (_cachedDividerValues == null)
                {
                    GetDividerValues().RunAsync();
                }

                return _cachedDividerValues ?? DEFAULT_DIVIDER_VALUES;
            }
        }

        private libTucson.Iptz.Coordinates _lastRequestedCoordinates;

        /// <summary>
        /// Holds the coordinates RestoreState moves back to; the setter logs each value stored,
        /// null included.
        /// </summary>
        private libTucson.Iptz.Coordinates RestoreCoordinates
        {
            get => _lastRequestedCoordinates;
            set
            {
                _lastRequestedCoordinates = value;
                Log.Debug($"Stored coordinates: {RestoreCoordinates?.ToFriendlyString() ?? "(null)"}");
            }
        }

        /// <summary>
        /// Used as the add handler for FromEventPattern; if TucsonController is null at subscribe
        /// time, no size events are ever delivered.
        /// </summary>
        private void ListenToSizeChanges(SizeChangedEventHandler eventHandler)
        {
            var tucsonController = TucsonController;
            if (tucsonController != null)
            {
                tucsonController.SizeChanged += eventHandler;
            }
        }

        private void StopListeningToSizeChanges(SizeChangedEventHandler eventHandler)
        {
            var tucsonController = TucsonController;
            if (tucsonController != null)
            {
                tucsonController.SizeChanged -= eventHandler;
            }
        }

        /// <summary>
        /// Only a present value overwrites the cache, so a failed or empty read keeps the previous
        /// divider values.
        /// </summary>
        public override async Task<Option<DividerValues>> GetDividerValues()
        {
            var dividerValuesOptional = await base.GetDividerValues();

            if (dividerValuesOptional.HasValue == true)
            {
                _cachedDividerValues = dividerValuesOptional.Value;
                Log.Debug($"new cachedDividerPosition: {_cachedDividerValues.PercentToCenterOfDivider}");
            }

            return dividerValuesOptional;
        }

        /// <summary>
        /// Runs on the thread pool and blocks on the base call; the result is true only when both
        /// the set and the divider read-back succeed, and an exception from either fails the
        /// returned task.
        /// </summary>
        public override Task<bool> SetDividerPosition(double yPercent)
        {
            return Task.Run<bool>(() =>
            {
                //set the divider first then get the divider values
                var retVal = base.SetDividerPosition(yPercent).Result;

                if (retVal == true)
                {
                    retVal = GetDividerValues().Result.HasValue;
                }

                return retVal;
            });
        }

        /// <summary>
        /// Same sequence as SetDividerPosition, except any exception is turned into a false result.
        /// </summary>
        public override Task<bool> SetCellLayout(CellLayout layout)
        {
            return Task.Run<bool>(() =>
            {
                try
                {
                    //set the layout first then get the divider values
                    var retVal = base.SetCellLayout(layout).Result;

                    if (retVal == true)
                    {
                        retVal = GetDividerValues().Result.HasValue;
                    }

                    return retVal;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        public Task ZoomInOnPoint(Point pointPercents)
        {
            return ZoomOnPoint(pointPercents, ZOOM_INCREMENT);
        }

        public Task ZoomOutOnPoint(Point pointPercents)
        {
            return ZoomOnPoint(pointPercents, -ZOOM_INCREMENT);
        }

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "<Pending, test>")]
        private Rect DetermineTopSubCellAreaPercents(DividerValues dividerValues)
        {
            // Rect.Empty is returned when PercentToCenterOfDivider is 0 or less, meaning there is
            // no top region.
            var topCellAreaPercents = Rect.Empty;

            //everything is panoramic
            if (dividerValues.PercentToCenterOfDivider == 1)
            {
                topCellAreaPercents = new Rect(0, 0, 1, 1);
            }
            else if (dividerValues.PercentToCenterOfDivider > 0)
            {
                // With the divider centred at 0.5 and a divider height of 0.01, the top region
                // runs from 0 to 0.495 of the cell height.
                var panoramicSectionHeightPercents = dividerValues.PercentToCenterOfDivider - (dividerValues.PercentHeightOfDivider / 2);
                topCellAreaPercents = new Rect(0, 0, 1, panoramicSectionHeightPercents);
            }

            return topCellAreaPercents;
        }

        public Rect TopSubCellAreaPercents => DetermineTopSubCellAreaPercents(CurrentDividerValues);

        [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "<Pending, test>")]
        private Rect DetermineBottomSubCellAreaPercents(DividerValues dividerValues)
        {
            // Rect.Empty is returned when PercentToCenterOfDivider is 1 or more, meaning there is
            // no bottom region.
            var area = Rect.Empty;

            // everything is immersive
            if (dividerValues.PercentToCenterOfDivider == 0)
            {
                area = new Rect(0, 0, 1, 1);
            }

            // there are two regions
            else if (dividerValues.PercentToCenterOfDivider < 1)
            {
                var immersiveSectionStartPercents = dividerValues.PercentToCenterOfDivider + (dividerValues.PercentHeightOfDivider / 2);
                // With the centre at 0.5 and height 0.01, the bottom region starts at 0.505 and is
                // 0.495 tall.
                area = new Rect(0, immersiveSectionStartPercents, 1, 1 - immersiveSectionStartPercents);

            }

            return area;
        }

        public Rect BottomSubCellAreaPercents => DetermineBottomSubCellAreaPercents(CurrentDividerValues);

        public SubCell DetermineSubCell(Point pointPercents)
        {
            return DetermineSubCell(pointPercents, CurrentDividerValues);
        }

        /// <summary>
        /// Points inside the divider band give SubCell.None; both band edges count as part of a
        /// region. With centre 0.5 and height 0.02, Y 0.49 is Top, 0.495 is None and 0.51 is
        /// Bottom.
        /// </summary>
        public SubCell DetermineSubCell(Point pointPercents, DividerValues dividerValues)
        {
            SubCell subCell = SubCell.None;

            //it's all immersive
            if (dividerValues.PercentToCenterOfDivider == 0)
            {
                subCell = SubCell.Bottom;
            }

            //it's all panoramic
            else if (dividerValues.PercentToCenterOfDivider == 1)
            {
                subCell = SubCell.Top;
            }
            else
            {
                var dividerHalfHeightPercents = dividerValues.PercentHeightOfDivider / 2;
                var panoramicEndPercents = dividerValues.PercentToCenterOfDivider - dividerHalfHeightPercents;
                var immersiveStartPercents = dividerValues.PercentToCenterOfDivider + dividerHalfHeightPercents;

                if (pointPercents.Y <= panoramicEndPercents)
                {
                    subCell = SubCell.Top;
                }
                else if (pointPercents.Y >= immersiveStartPercents)
                {
                    subCell = SubCell.Bottom;
                }
            }
            return subCell;
        }

        /// <summary>
        /// Zoom in on a position in percentage coordinates.
        /// </summary>
        /// <param name="pointPercents">percent position of the normal cell</param>
        /// <param name="zoomIncrement">How much to alter the zoom, positive value zooms in more, negative value zooms out more</param>
        /// <returns></returns>
        private async Task ZoomOnPoint(Point pointPercents, double zoomIncrement)
        {
            // Only clicks inside the bottom region zoom; any other point, and a layout with no
            // bottom region, does nothing.
            var area = BottomSubCellAreaPercents;

            //if the click is within the bottom sub cell area
            if (area.Contains(pointPercents))
            {
                // Moves the point so the region's top-left becomes the origin, then passes it with
                // the region size to GetPointInPercentages. The result is the position inside the
                // bottom region that the camera call expects.
                var pointInBottomSubCell = area.Size.GetPointInPercentages((Point)Point.Subtract(pointPercents, area.TopLeft));
                await SetZoomUnderCellCoords(pointInBottomSubCell.X, pointInBottomSubCell.Y, zoomIncrement);
            }
        }

        public override async Task SetVelocities(double vx, double vy, double vz)
        {
            await base.SetVelocities(vx, vy, vz);

            // Signals the subject so the sampled poll reads the new position into the restore
            // store.
            NotifyOfPotentialCoordinatesChange();
        }

        public override async Task Drag(Point from, Point to, bool slide)
        {
            await base.Drag(from, to, slide);

            NotifyOfPotentialCoordinatesChange();
        }

        public override async Task<bool> SetAbsoluteCoords(double x, double y, double z, SubCell subCell)
        {
            var output = await base.SetAbsoluteCoords(x, y, z, subCell);

            // A refused position moved nothing, so the stored coordinates are kept.
            if (output)
            {
                NotifyOfPotentialCoordinatesChange();
            }

            return output;
        }

        public override async Task<Option<Coordinates>> GetAbsoluteCoordinates(SubCell subCell)
        {
            var optionalCoordinates = await base.GetAbsoluteCoordinates(subCell);

            //save the restore coordinates 
            if (optionalCoordinates.HasValue == true)
            {
                // Every successful read is stored, whichever subcell was asked for.
                RestoreCoordinates = optionalCoordinates.Value.ToIptzCoordinates();
            }

            return optionalCoordinates;
        }

        public override async Task SetZoomUnderCellCoords(double xPercent, double yPercent, double zoomIncrement)
        {
            await base.SetZoomUnderCellCoords(xPercent, yPercent, zoomIncrement);

            NotifyOfPotentialCoordinatesChange();
        }

        public Task RestoreState(double x, double y, double z)
        {
            // The values are stored as bottom-cell coordinates before the restore, so
            // RestoreState() moves to them.
            RestoreCoordinates = libTucson.Iptz.Coordinates.CreateBuilder().SetX(x).SetY(y).SetZ(z).SetSubCellID(CellID.BOTTOM).Build();

            return RestoreState();
        }

        public async Task RestoreState()
        {
            //restore the icon state first
            SetImmersivePositionIndicator(ShowImmersivePositionIndicator).RunAsync();

            // Captured before the layout calls below, because those calls refresh the divider
            // cache.
            var percentToCenterOfDividerBeforeRestore = CurrentDividerValues.PercentToCenterOfDivider;
            var isPositionDynamicBeforeRestore = CurrentDividerValues.IsPositionDynamic;

            // If we restoring a partial immersive layout then restore the dynamic position first
            if (percentToCenterOfDividerBeforeRestore > 0 && percentToCenterOfDividerBeforeRestore < 1 && isPositionDynamicBeforeRestore == true)
            {
                // Not awaited, so the coordinate restore below can run while the layout is still
                // being applied.
                SetCellLayout(CellLayout.PANORAMIC_AND_IMMERSIVE).RunAsync();
            }
            else
            {
                SetDividerPosition(percentToCenterOfDividerBeforeRestore).RunAsync();
            }

            // With nothing stored, the layout is still restored but the position is not.
            if (RestoreCoordinates == null)
            {
                Log.Info("Position not restored. No restore coordinates have been set.");
                return;
            }

            Log.DebugFormat("Restoring immersive coordinates {0}.", RestoreCoordinates.ToFriendlyString());

            try
            {
                // Makes up to 10 attempts with 100 ms after each refusal. If every attempt fails,
                // the method still completes normally.
                const int maxAttempts = 10;

                for (var i = 0; i < maxAttempts; i++)
                {
                    var coordinatesRestored = await SetAbsoluteCoords(RestoreCoordinates.X, RestoreCoordinates.Y, RestoreCoordinates.Z, SubCell.Bottom);

                    if (coordinatesRestored == true)
                    {
                        break;
                    }

                    await Task.Delay(100);
                }

                // Signals even after failed attempts, so the sampled read-back brings the stored
                // coordinates in line with wherever the camera actually is.
                NotifyOfPotentialCoordinatesChange();
            }
            catch (Exception exc)
            {
                Log.Error("Exception while attempting to restore immersive position.", exc);
            }
        }

        /// <summary>
        /// Only the two subscriptions are disposed; the subject and the semaphore are left as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            UnsubscribeFromSizeAndPositionChanges();
        }

        /// <summary>
        /// Returns null when no coordinates have been stored.
        /// </summary>
        public Tuple<double, double, double> GetLastRequestedCoordinates()
        {
            //return restore coordinates
            if (RestoreCoordinates == null)
            {
                return null;
            }

            return new Tuple<double, double, double>(RestoreCoordinates.X, RestoreCoordinates.Y, RestoreCoordinates.Z);
        }

        /// <summary>
        /// The argument is ignored. An empty result, turned into an exception by RequireOrFail, or
        /// any other exception leaves the stored coordinates unchanged.
        /// </summary>
        private async Task UpdateLastRequestedCoordinates(bool _)
        {
            Coordinates coordinates = null;
            try
            {
                coordinates = await GetAbsoluteCoordinates(SubCell.Bottom).RequireOrFail<Coordinates, ImmersivePtzException>();
            }
            catch (Exception)
            {
                coordinates = null;
            }

            if (coordinates != null)
            {
                RestoreCoordinates = coordinates.ToIptzCoordinates();
            }
        }

        private void NotifyOfPotentialCoordinatesChange()
        {
            _positionObservable.OnNext(true);
        }

        public void UnsubscribeFromSizeAndPositionChanges()
        {
            _positionPollSubscription.Dispose();
            _sizeChangedSubscription.Dispose();
        }

        /// <summary>
        /// Declared async void, so callers cannot await completion, and errors are only logged.
        /// Existing subscriptions are disposed first, so repeated calls do not stack duplicate
        /// handlers.
        /// </summary>
        public async void SubscribeToSizeAndPositionChanges()
        {
            await _subscribeSemaphore.WaitAsync();
            try
            {
                UnsubscribeFromSizeAndPositionChanges();

                // Sample passes on at most the latest signal in each half-second window and stays
                // silent in windows with no signal, so a burst of velocity updates causes at most
                // one coordinate read per window.
                _positionPollSubscription = _positionObservable.Sample(ZOOM_LEVEL_POLL_FREQUENCY).Subscribe(a => UpdateLastRequestedCoordinates(a).RunAsync());

                // FromEventPattern attaches the handler through ListenToSizeChanges on subscribe
                // and detaches it through StopListeningToSizeChanges when the subscription is
                // disposed.
                _sizeChangedSubscription = Observable
                    .FromEventPattern<SizeChangedEventHandler, SizeChangedEventArgs>(ListenToSizeChanges, StopListeningToSizeChanges)
                    .Sample(SIZE_CHANGED_INTERVAL)
                    .Subscribe(_ => GetDividerValues().RunAsync());
            }
            catch (Exception e)
            {
                Log.DebugException(e);
            }
            finally
            {
                _subscribeSemaphore.Release();
            }
        }
    }
}
