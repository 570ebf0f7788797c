using System;
using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Handles the decoder's errors and events for audio streams.
    /// </summary>
    public interface IAudioEventHandler : IDisposable
    {
        void OnVxdError(string message, VxdError error, uint handle);

        void OnAudioEvent(string message, AudioEvent eventId, uint handle);
    }
}
