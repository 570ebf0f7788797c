using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Playback control of one video.
    /// </summary>
    public interface IPlaybackController
    {
        PlayParameter LastRequestedPlayParameter { get; }
    }
}
