using System.Windows;

namespace Dranetia.Phoenix.UI.Tucson.Core.Crop
{
    /// <summary>
    /// This is a container for video resolution data to share across controls
    /// </summary>
    public class CropDataInformation
    {
        #region Public Properties

        public Rect VideoResolution { get; set; }

        /// <summary>
        /// Together with VideoResolution, holds the crop state shared between the views.
        /// </summary>
        public Rect CropBounds { get; set; }

        public double CurrentZoomPercentage { get; set; }

        #endregion
    }
}
