using System;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Creates and keeps the event subscriber of each decoder.
    /// </summary>
    public interface IVideoEventSubscriberFactory : IDisposable
    {
        IVideoEventSubscriber Create(DecoderBase decoder);

        /// <summary>
        /// Creates the subscriber of a decoder that also plays audio.
        /// </summary>
        IVideoEventSubscriber Create(DecoderBase decoder, AudioDecoder audioDecoder);

        void Remove(DecoderBase decoder);

        /// <summary>
        /// The decoder's subscriber, or null.
        /// </summary>
        IVideoEventSubscriber Get(DecoderBase decoder);
    }
}
