// Stand-in for libTucson (the decoder client library): the events one decoder connection raises, on a library thread.
namespace libTucson
{
    using System.Collections.Generic;
    using System.Net;
    using libTucson.Errors;
    using libTucson.utils;

    /// <summary>
    /// Receives the events of one decoder connection (see TombstoneInterface.RegisterEventListener).
    /// </summary>
    public interface TombstoneEventInterface
    {
        /// <summary>The connection is up; <paramref name="timestamp"/> is the decoder's clock in seconds since the epoch.</summary>
        void OnConnected(IPAddress ip, int timestamp);
        void OnDisconnected();
        void OnEvent(string msg, Event eventType, uint handle);
        void OnError(string errmsg, Error errorType, uint handle);
        void OnVideoEvent(string url, VideoEvent type, uint handle);
        void OnVideoCellEvent(string msg, uint handle, VideoCellChange vcc);
        void OnVxdError(string message, VxdError data, uint handle);
        void OnVxdRtspError(uint handle, RtspError error);
        void OnVxdHttpError(uint handle, HttpError error);
        void OnVxdStreamError(uint handle, StreamError error);
        void OnVxdFileIOError(uint handle, FileIOError error);
        /// <summary>The answer of a video element to TombstoneInterface.videoElementCtrl.</summary>
        void OnVideoElementData(uint streamHandle, uint elementId, byte[] data);
        void OnAudioEvent(string msg, AudioEvent id, uint handle);
        /// <summary>Another client (or this one) released the decoder's lock; <paramref name="port"/> is its port.</summary>
        void OnUnlocked(IPAddress ip, int port);
        /// <summary>A client took the decoder's lock; <paramref name="port"/> is its port.</summary>
        void OnLocked(IPAddress ip, int port);
        /// <summary>The stream time of the frame a video shows, in ms since the epoch.</summary>
        void OnTimestamp(uint handle, long timeInMs);
        /// <summary>Buffer fill of a video at a stream time; <paramref name="selfBlocked"/> when it fell behind and must re-buffer.</summary>
        void OnBuffering(uint handle, long timeInMs, int percentFull, bool selfBlocked);
        void OnLineCountersChanged(uint handle, IList<string> changedCounterIds);
    }
}
