/*
 * Converts normalized overlay points into pixel points on the video view, handing the math to the
 * IRotationTranslator chosen for the current VideoRotation. The view size, set through Update, and
 * the translator can change while translations run, so every read and write goes through one lock.
 * This gives each call a consistent size and rotation pair. ApplyRotation swaps the translator and
 * reports whether overlays need a redraw.
 */
using System.Drawing;
using System.Windows;
using Dranetia.Phoenix.DataTypes.Video;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Dranetia.Phoenix.UI.Tucson.Controls.Overlays
{
    class DrawingCanvasPointTranslator
    {
        /// <summary>
        /// Starts at 0x0, so translations before the first Update collapse onto the location;
        /// Update changes only this field.
        /// </summary>
        private Size _videoViewSize;
        /// <summary>
        /// Starts at (0,0) and is passed as the offset to every translation.
        /// </summary>
        private Point _videoViewLocation;
        private IRotationTranslator _rotationTranslator;
        /// <summary>
        /// Guards both the size and the translator; it is protected so derived classes can share
        /// it.
        /// </summary>
        protected readonly object _lock = new object();

        public DrawingCanvasPointTranslator(VideoRotation rotation)
        {
            _rotationTranslator = GetRotationTranslator(rotation);
            _videoViewSize = new Size { Width = 0, Height = 0 };
            _videoViewLocation = new Point { X = 0, Y = 0 };
        }

        public VideoRotation Rotation
        {
            get { return _rotationTranslator.Rotation; }
        }

        public System.Drawing.Point Translate(System.Windows.Point point)
        {
            lock (_lock)
            {
                return _rotationTranslator.Apply(_videoViewLocation, _videoViewSize, point);
            }
        }

        /// <summary>
        /// The corner methods take both corners because a rotation can change which source corner
        /// becomes the output's upper-left, as the 180 and 270 translators do.
        /// </summary>
        public System.Drawing.Point TranslateUpperLeft(System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            lock (_lock)
            {
                return _rotationTranslator.ApplyUpperLeft(_videoViewLocation, _videoViewSize, upperLeft, bottomRight);
            }
        }

        public System.Drawing.Point TranslateBottomRight(System.Windows.Point upperLeft, System.Windows.Point bottomRight)
        {
            lock (_lock)
            {
                return _rotationTranslator.ApplyBottomRight(_videoViewLocation, _videoViewSize, upperLeft, bottomRight);
            }
        }

        public void Update(Size size)
        {
            lock (_lock)
            {
                _videoViewSize = size;
            }
        }

        /// <summary>
        /// apply a new rotation setting
        /// </summary>
        /// <param name="rotation"></param>
        /// <returns>
        /// true if the rotation changed and the overlays should be redrawn, false otherwise
        /// </returns>
        public bool ApplyRotation(VideoRotation rotation)
        {
            lock (_lock)
            {
                // For an unchanged rotation, the current translator is kept and no redraw is
                // reported.
                if (_rotationTranslator.Rotation != rotation)
                {
                    VideoRotation previousRotation = _rotationTranslator.Rotation;
                    _rotationTranslator = GetRotationTranslator(rotation);
                    // ShouldRedraw reads the view size while the lock is still held, so the size
                    // matches the swap.
                    return ShouldRedraw(previousRotation, rotation);
                }

                // no change
                return false;
            }
        }

        private IRotationTranslator GetRotationTranslator(VideoRotation rotation)
        {
            // Unlisted values, including Rotation0, fall back to the unrotated translator.
            switch (rotation)
            {
                case VideoRotation.Rotation90:
                    return new Rotate90Translator();
                case VideoRotation.Rotation270:
                    return new Rotate270Translator();
                case VideoRotation.Rotation180:
                    return new Rotate180Translator();
                default: // VideoRotation.Rotation0
                    return new DefaultRotationTranslator();
            }
        }

        /// <summary>
        /// true when internal width and height are equal, or when the rotation is either
        ///   ±90 to ±270 or ±180 to ±0
        /// </summary>
        /// <param name="previous"></param>
        /// <param name="updated"></param>
        /// <returns></returns>
        private bool ShouldRedraw(VideoRotation previous, VideoRotation updated)
        {
            // Example: with a 640x480 view, 0 to 90 gives false and 0 to 180 gives true; with a
            // 500x500 view any change gives true.
            if (_videoViewSize.Width == _videoViewSize.Height)
            {
                return true;
            }

            // check opposite given the hand we are dealt
            if (previous == VideoRotation.Rotation90 && updated == VideoRotation.Rotation270 ||
                previous == VideoRotation.Rotation270 && updated == VideoRotation.Rotation90)
            {
                return true;
            }

            // check opposite given the hand we are dealt
            if (previous == VideoRotation.Rotation180 && updated == VideoRotation.Rotation0 ||
                previous == VideoRotation.Rotation0 && updated == VideoRotation.Rotation180)
            {
                return true;
            }

            return false;
        }
    }
}
