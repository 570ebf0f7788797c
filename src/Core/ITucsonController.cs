using System;
using System.Threading.Tasks;
using System.Windows;
using libTucson.Iptz;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Controls one video on a decoder; implemented by the caller (the video tile).
    /// </summary>
    public interface ITucsonController
    {
        /// <summary>
        /// The id of the controlled video.
        /// </summary>
        int Id { get; }

        bool IsDisposed { get; }

        IPlaybackController PlaybackController { get; }

        event EventHandler Disposing;

        /// <summary>
        /// Raised each time the video has been added to the decoder.
        /// </summary>
        event EventHandler Added;

        event SizeChangedEventHandler SizeChanged;

        /// <summary>
        /// Sends a video element request to the video (DecoderBase.VideoElementControl) and returns the answer.
        /// </summary>
        Task<Response> SendData(Request request);

        /// <summary>
        /// Restarts the video.
        /// </summary>
        Task Reset();
    }
}
