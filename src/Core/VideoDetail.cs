using System;
using System.Net;
using System.Windows;
using Dranetia.Phoenix.DataTypes.Video;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Detail of a video stream as the decoder reported it: size and frame timing, plus the RTP
    /// specifics of the connection.
    /// </summary>
    public class VideoDetail : StreamDetail
    {
        /// <param name="lastFrameTime">Time of the last frame, in milliseconds since the Unix epoch.</param>
        public VideoDetail(Size resolution, float frameRate, long lastFrameTime, Uri url, Dranetia.Phoenix.DataTypes.Streaming.Transport transport,
            IPAddress multicastGroup, int clientPortMin, int clientPortMax, VideoEncoding encoding, string encodingProfile)
            : base(frameRate, lastFrameTime)
        {
            Resolution = resolution;
            Url = url;
            Transport = transport;
            MulticastGroup = multicastGroup;
            ClientPortMin = clientPortMin;
            ClientPortMax = clientPortMax;
            Encoding = encoding;
            EncodingProfile = encodingProfile;
        }

        public Size Resolution { get; }
        public Uri Url { get; }
        public Dranetia.Phoenix.DataTypes.Streaming.Transport Transport { get; }
        public IPAddress MulticastGroup { get; }
        public int ClientPortMin { get; }
        public int ClientPortMax { get; }
        public VideoEncoding Encoding { get; }
        public string EncodingProfile { get; }
    }
}
