using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.UI.Tucson.Core;

namespace Dranetia.Phoenix.UI.Tucson.Extensions
{
    /// <summary>
    /// Extension class to support working with the ITucsonController
    /// </summary>
    public static class TucsonControllerExtensions
    {
        /// <summary>
        /// False for a null or disposed controller, so a stale controller never matches a video id
        /// even if its Id is equal.
        /// </summary>
        public static bool IsValidForVideoId(this ITucsonController tucsonController, int videoId)
        {
            return tucsonController != null && !tucsonController.IsDisposed && tucsonController.Id == videoId;
        }

        /// <summary>
        /// Determines if the controller is bound to a live playback parameter.
        /// </summary>
        /// <param name="controller">The context in which the extension function operates.</param>
        /// <returns>True if live. False if not.</returns>
        public static bool IsLive(this ITucsonController controller)
        {
            return controller.PlaybackController.LastRequestedPlayParameter.IsLive();
        }
    }
}
