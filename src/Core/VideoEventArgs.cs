using System;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Something that happened to a video: the video, the event or error data, and the decoder's message.
    /// </summary>
    public class VideoEventArgs<T> : EventArgs
    {
        public VideoEventArgs(VideoInfo videoInfo, T data, string message)
        {
            VideoInfo = videoInfo;
            Data = data;
            Message = message;
        }

        public VideoInfo VideoInfo { get; }
        public T Data { get; }
        public string Message { get; }
    }
}
