/*
 * Forwards overlay drawings to an OverlayDrawingCanvas, keeps a snapshot image over a separate
 * underlay video window, and turns changes in its hosting window into UpdateRequested events. On
 * Loaded it takes its Window as the Layer and registers with the window's VideoWindowBackground.
 * It then runs HandleLayerEvents, which awaits the layer's underlay process to get
 * VideoWindowHandle before subscribing to drag and window-state changes; Unloaded runs the same
 * method to unsubscribe. The hooked layer and window fields are the shared state that keeps those
 * subscriptions single. UpdateSwapImage copies underlay pixels into the swap image, which
 * ShowSwapImage and HideSwapImage toggle.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dranetia.Phoenix.Common.Components;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.Common.Windows;
using Dranetia.Phoenix.DataTypes.Overlays;
using Dranetia.Phoenix.UI.Tucson.Controls.Overlays;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Crop;
using Dranetia.Phoenix.UI.Tucson.Extensions;
using Dranetia.Phoenix.UI.Tucson.SourceManagers;
using Dranetia.Phoenix.UI.Tucson.Transport;

namespace Dranetia.Phoenix.UI.Tucson.Controls
{
    public class OverlayPanel : Grid, IElement, IRasterizable, IVideoable, ICropable, IImageable, IOverlayPanel
    {
        public event EventHandler VideoMoved;

        public static DependencyProperty CropBoundsProperty = DependencyProperty.Register("CropBounds", typeof(Rect), typeof(OverlayPanel),
           new FrameworkPropertyMetadata(OnCropBoundsChanged));

        /// <summary>
        /// Every change of Layer, including the assignment in OverlayPanel_Loaded, reruns
        /// HandleLayerEvents through OnLayerChanged.
        /// </summary>
        public static DependencyProperty LayerProperty = DependencyProperty.Register("Layer", typeof(ILayer), typeof(OverlayPanel),
            new FrameworkPropertyMetadata(OnLayerChanged));

        /// <summary>
        /// A RefreshRate change raises RefreshRateChanged with the panel as sender.
        /// </summary>
        public static DependencyProperty RefreshRateProperty = DependencyProperty.Register("RefreshRate", typeof(RefreshRate), typeof(OverlayPanel),
           new FrameworkPropertyMetadata(OnRefreshRateChanged));

        /// <summary>
        /// This property has no change callback, so the overlay methods below read it on each call
        /// and do nothing while it is null.
        /// </summary>
        public static DependencyProperty OverlayDrawingCanvasProperty = DependencyProperty.Register("OverlayDrawingCanvas", typeof(OverlayDrawingCanvas), typeof(OverlayPanel));

        /// <summary>
        /// The swap image is the panel's only child content, wrapped in a Border by the
        /// constructor, and it is kept out of hit testing.
        /// </summary>
        private readonly Image _swapImage = new Image
        {
            IsHitTestVisible = false
        };

        /// <summary>
        /// Backs IsHidden and feeds IsShown.
        /// </summary>
        private bool _isHidden;
        /// <summary>
        /// These two fields record the objects the handlers are attached to, so they can still be
        /// detached after Layer or Layer.Window changes; both are null when nothing is hooked.
        /// </summary>
        private ILayer _hookedUpLayer;
        private Window _hookedUpLayerWindow;

        public Guid Id { get; } = Guid.NewGuid();

        public OverlayPanel()
        {
            // Loaded and Unloaded drive all layer subscription work through HandleLayerEvents.
            Loaded += OverlayPanel_Loaded;
            Unloaded += OverlayPanel_Unloaded;

            Border border = new Border
            {
                Child = _swapImage
            };

            Children.Add(border);
        }

        public event EventHandler CropDataChanged;

        public event EventHandler RefreshRateChanged;

        public event EventHandler<UpdateRequestedEventArgs> UpdateRequested;

        public ILayer Layer
        {
            get => (ILayer)GetValue(LayerProperty);
            set => SetValue(LayerProperty, value);
        }

        public Rect CropBounds
        {
            get => (Rect)GetValue(CropBoundsProperty);
            set => SetValue(CropBoundsProperty, value);
        }

        public RefreshRate RefreshRate
        {
            get => (RefreshRate)GetValue(RefreshRateProperty);
            set => SetValue(RefreshRateProperty, value);
        }

        public OverlayDrawingCanvas OverlayDrawingCanvas
        {
            get => (OverlayDrawingCanvas)GetValue(OverlayDrawingCanvasProperty);
            set => SetValue(OverlayDrawingCanvasProperty, value);
        }

        /// <summary>
        /// HandleLayerEvents sets this from the awaited UnderlayProcessStarted, so it stays
        /// IntPtr.Zero until then; UpdateSwapImage uses it as the source window.
        /// </summary>
        public IntPtr VideoWindowHandle { get; protected set; }

        public IRasterizable Overlay => this;

        public IVideoable Video => this;

        public FrameworkElement Visual => this;

        /// <summary>
        /// PointToScreen in both GetBounds methods needs a PresentationSource, which is checked
        /// here along with the layer window being loaded.
        /// </summary>
        public bool IsReady => Layer != null && Layer.Window.IsLoaded && PresentationSource.FromVisual(this) != null;

        /// <summary>
        /// This is false when there is no Layer, when its window is minimized, or when IsHidden is
        /// set.
        /// </summary>
        public bool IsShown => Layer != null && Layer.Window.WindowState != WindowState.Minimized && !IsHidden;

        /// <summary>
        /// This is null when the DataContext does not implement IVideoCellChangeReceiver.
        /// </summary>
        public IVideoCellChangeReceiver VideoCellChangeHandler => DataContext as IVideoCellChangeReceiver;

        /// <summary>
        /// Gives the screen rectangle of the drawn content: the descendant bounds are relative to
        /// the panel, so their offset is added to the panel's screen origin. Example: an origin of
        /// (100,50) and descendant bounds at (4,6) sized 200x80 give (104,56) to (304,136).
        /// </summary>
        Rect IRasterizable.GetBounds()
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(Visual);
            Point windowOrigin = PointToScreen(new Point(0d, 0d));
            windowOrigin.Offset(bounds.X, bounds.Y);

            Point bottomRight = new Point(windowOrigin.X + bounds.Width, windowOrigin.Y + bounds.Height);
            return new Rect(windowOrigin, bottomRight);
        }

        private static void OnCropBoundsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OverlayPanel owner = (OverlayPanel)d;
            owner.CropDataChanged?.Invoke(owner, EventArgs.Empty);
        }

        private static void OnLayerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is OverlayPanel owner))
            {
                return;
            }

            // The task is passed to RunAsync rather than awaited, because a property-changed
            // callback cannot wait.
            owner.HandleLayerEvents().RunAsync();
        }

        private async Task HandleLayerEvents()
        {
            try
            {
                // When the panel is loaded with a layer, it hooks or rehooks; otherwise, for
                // example after Unloaded or when Layer becomes null, it drops its subscriptions.
                if (IsLoaded && Layer != null)
                {
                    if (_hookedUpLayer != null)
                    {
                        // If the same layer and the same window are already hooked, nothing is
                        // done; a new window on the same layer still forces an unhook and a
                        // rehook.
                        if (Layer == _hookedUpLayer && Layer.Window == _hookedUpLayerWindow)
                        {
                            return;
                        }

                        UnhookUpLayerEvents();
                    }

                    // The video window handle is set before any layer events are subscribed. Another
                    // call may have hooked up, or the panel unloaded, while this one waited.
                    VideoWindowHandle = await Layer.UnderlayProcessStarted;
                    // The _hookedUpLayer check stops a second overlapping call, such as the pair
                    // started during Loaded, from hooking twice and hitting the exception in
                    // HookUpLayerEvents.
                    if (_hookedUpLayer == null && IsLoaded && Layer != null)
                    {
                        HookUpLayerEvents();
                    }
                }
                else
                {
                    UnhookUpLayerEvents();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the awaited task, is logged and leaves the panel
                // unsubscribed.
                Log.Error("Problem occurred while processing window change.", ex);
                UnhookUpLayerEvents();
            }
        }

        private void HookUpLayerEvents()
        {
            // Precondition: both fields must be null, so callers unhook first.
            if (_hookedUpLayer != null || _hookedUpLayerWindow != null)
            {
                throw new Exception("UnhookUpLayerEvents() must be called before HookUpLayerEvents().");
            }

            // Layer is read once here so that the fields and the subscriptions refer to the same
            // objects.
            _hookedUpLayer = Layer;
            _hookedUpLayerWindow = _hookedUpLayer.Window;

            _hookedUpLayer.IsDraggingChanged += Layer_IsDraggingChanged;
            _hookedUpLayerWindow.StateChanged += LayerWindow_StateChanged;
        }

        private void UnhookUpLayerEvents()
        {
            // Each field is cleared after its handler is removed, so repeated calls do nothing
            // once both are null.
            if (_hookedUpLayer != null)
            {
                _hookedUpLayer.IsDraggingChanged -= Layer_IsDraggingChanged;
                _hookedUpLayer = null;
            }

            if (_hookedUpLayerWindow != null)
            {
                _hookedUpLayerWindow.StateChanged -= LayerWindow_StateChanged;
                _hookedUpLayerWindow = null;
            }
        }

        /// <summary>
        /// Window state changes and drag changes both request UpdateAll and pass the original
        /// sender through.
        /// </summary>
        private void LayerWindow_StateChanged(object sender, EventArgs eventArgs)
        {
            OnUpdateRequested(sender, UpdateRequestedEventArgs.UpdateAll);
        }

        private void Layer_IsDraggingChanged(object sender, IsDraggingChangedEventArgs e)
        {
            OnUpdateRequested(sender, UpdateRequestedEventArgs.UpdateAll);
        }

        private static void OnRefreshRateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OverlayPanel owner = (OverlayPanel)d;
            owner.RefreshRateChanged?.Invoke(d, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike IRasterizable.GetBounds, this uses the panel's own layout size rather than its
        /// drawn content. Example: an origin of (100,50) and a 320x240 panel give
        /// Rect(100,50,320,240).
        /// </summary>
        Rect IVideoable.GetBounds()
        {
            Point windowOrigin = PointToScreen(new Point(0d, 0d));
            return new Rect(windowOrigin.X, windowOrigin.Y, ActualWidth, ActualHeight);
        }

        /// <summary>
        /// Overlay requests are tagged Graphic and video requests are tagged Video, both through
        /// the shared OnUpdateRequested.
        /// </summary>
        void IRasterizable.OnUpdateRequested(object sender)
        {
            OnUpdateRequested(sender, UpdateRequestedEventArgs.Graphic);
        }

        void IVideoable.OnUpdateRequested(object sender)
        {
            OnUpdateRequested(sender, UpdateRequestedEventArgs.Video);
        }

        public void DrawOverlay(OverlayDrawing overlay)
        {
            // Each overlay call goes through DispatchHelper.DispatchIfNeeded with the panel's
            // Dispatcher, and a null OverlayDrawingCanvas at run time makes the call do nothing.
            DispatchHelper.DispatchIfNeeded(
                Dispatcher,
                () => OverlayDrawingCanvas?.Draw(overlay));
        }

        public void UpdateOverlay(OverlayDrawing drawing)
        {
            // Replaces an existing drawing by removing the one with the same ID before drawing
            // again; drawing.ID is read on the calling thread, so a null drawing fails here.
            RemoveOverlay(drawing.ID);

            DispatchHelper.DispatchIfNeeded(
                 Dispatcher,
                () => OverlayDrawingCanvas?.Draw(drawing));
        }

        public void RemoveOverlay(string overlayId)
        {
            DispatchHelper.DispatchIfNeeded(
                 Dispatcher,
                () => OverlayDrawingCanvas?.Remove(overlayId));
        }

        public void RemoveAllOverlays()
        {
            DispatchHelper.DispatchIfNeeded(
                 Dispatcher,
                () => OverlayDrawingCanvas?.RemoveAllOverlays());
        }

        public void SetRotation(Dranetia.Phoenix.DataTypes.Video.VideoRotation rotation)
        {
            // This runs on the calling thread without dispatching and is ignored when no canvas is
            // set.
            if (OverlayDrawingCanvas == null)
            {
                return;
            }

            OverlayDrawingCanvas.VideoRotation = rotation;
        }

        public bool IsHidden
        {
            get => _isHidden;
            set
            {
                // Only a real change counts, and only becoming visible requests UpdateAll; hiding
                // raises nothing.
                if (_isHidden != value)
                {
                    _isHidden = value;

                    if (!_isHidden)
                    {
                        OnUpdateRequested(this, UpdateRequestedEventArgs.UpdateAll);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Only the layer subscriptions are detached; the Loaded and Unloaded handlers stay
            // attached.
            UnhookUpLayerEvents();
        }

        public void OnVideoMoved()
        {
            // VideoMoved listeners are notified first, then a full update is requested.
            VideoMoved?.Invoke(this, EventArgs.Empty);
            OnUpdateRequested(this, UpdateRequestedEventArgs.UpdateAll);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Each mouse move over the panel asks for a graphic-only update.
            OnUpdateRequested(this, new UpdateRequestedEventArgs(UpdateRequestedEventArgs.UpdateTypes.Graphic));
        }

        private void OverlayPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // The panel must be inside a Window, because FindVisualChildren is called on it
            // directly. Layer becomes null when the window is not an ILayer, which
            // HandleLayerEvents treats as unhook.
            Window window = Window.GetWindow(this);
            Layer = Window.GetWindow(this) as ILayer;
            // Only the first VideoWindowBackground found tracks this panel; if none is found,
            // nothing tracks it.
            VideoWindowBackground background = window.FindVisualChildren<VideoWindowBackground>().FirstOrDefault();
            background?.Track(this);
            // Called explicitly because setting Layer to its current value fires no change
            // callback, for example when the panel is reloaded in the same window.
            HandleLayerEvents().RunAsync();
        }

        private void OverlayPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            // IsLoaded is false by now, so HandleLayerEvents takes its unhook branch.
            HandleLayerEvents().RunAsync();
        }

        public void OnUpdateRequested(object sender, UpdateRequestedEventArgs args)
        {
            // A null sender is replaced by the panel itself.
            UpdateRequested?.Invoke(sender ?? this, args);
        }

        public void ShowSwapImage()
        {
            _swapImage.Visibility = Visibility.Visible;
        }

        public void UpdateSwapImage()
        {
            Window window = Window.GetWindow(this);
            if (window == null)
            {
                // With no window the method returns and the swap image is left unchanged.
                return;
            }

            // The panel origin in window coordinates, truncated to whole pixels, is the source
            // offset into the underlay window's DC, and the size is truncated the same way.
            // Example: an origin of (12.7, 40.2) and a size of 320.5x240.9 copy the 320x240 block
            // at (12,40).
            Point childLocation = TranslatePoint(new Point(x: 0, y: 0), window);
            int x = (int)childLocation.X;
            int y = (int)childLocation.Y;
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;

            using (var bmp = new System.Drawing.Bitmap(width, height))
            using (var gfx = System.Drawing.Graphics.FromImage(bmp))
            {
                // Both handles start as Zero so the finally block releases only the ones actually
                // obtained.
                var handleOfWindowGraphic = IntPtr.Zero;
                var handleOfDC = IntPtr.Zero;
                try
                {
                    handleOfWindowGraphic = gfx.GetHdc();
                    handleOfDC = Win32.GetDC(VideoWindowHandle);

                    // SRCCOPY copies the underlay pixels unchanged into the bitmap at (0,0). On
                    // failure the method returns after the finally block runs, leaving the
                    // previous swap image in place.
                    if (!Win32.BitBlt(
                        handleOfWindowGraphic,
                        currentX: 0,
                        currentY: 0,
                        width,
                        height,
                        hdcSrc: handleOfDC,
                        x,
                        y,
                        dwRop: TernaryRasterOperations.SRCCOPY))
                    {
                        Log.Info("Failed to copy swap image from underlay window.");
                        return;
                    }
                }
                finally
                {
                    // The bitmap's HDC is released before the bitmap is read below and before the
                    // Graphics and Bitmap are disposed.
                    if (handleOfWindowGraphic != IntPtr.Zero)
                    {
                        gfx.ReleaseHdc(handleOfWindowGraphic);
                    }

                    if (handleOfDC != IntPtr.Zero)
                    {
                        // A failed release is only logged; the method carries on.
                        if (!Win32.ReleaseDC(VideoWindowHandle, handleOfDC))
                        {
                            Log.Error("Could not release DC. Possible memory leak.");
                        }
                    }
                }

                try
                {
                    // Conversion happens while bmp is still alive inside the using block. A
                    // Win32Exception is logged and rethrown, and the bitmap is still disposed.
                    _swapImage.Source = bmp.ToImageSource();
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    Log.Error("Error converting to ImageSource. Possible memory leak.", e);
                    throw;
                }
            }
        }

        public void HideSwapImage()
        {
            // Hidden, unlike Collapsed, keeps the image's layout space.
            _swapImage.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Both interface SizeChanged events forward to the panel's own SizeChanged, so subscribers
        /// through either interface get the same notifications.
        /// </summary>
        event SizeChangedEventHandler IVideoable.SizeChanged
        {
            add => SizeChanged += value;
            remove => SizeChanged -= value;
        }

        double IImageable.ActualWidth
        {
            get
            {
                return ActualWidth;
            }
        }

        double IImageable.ActualHeight
        {
            get
            {
                return ActualHeight;
            }
        }

        event SizeChangedEventHandler IImageable.SizeChanged
        {
            add => SizeChanged += value;
            remove => SizeChanged -= value;
        }

        object IOverlayPanel.DataContext
        {
            get
            {
                return DataContext;
            }

            set
            {
                DataContext = value;
            }
        }
    }
}
