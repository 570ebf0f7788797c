/*
 * Creates one event subscriber per decoder and registers it as the listener on that decoder's
 * tombstone interface. Each subscriber is kept in a list so it can later be found by decoder,
 * unregistered and disposed. All subscribers share one clock, one timestamp provider and one
 * scheduler.
 */
using NodaTime;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.Interfaces.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    public class VideoEventSubscriberFactory : IVideoEventSubscriberFactory, IDisposable
    {
        protected IClock Clock { get; } = SystemClock.Instance;
        protected List<IVideoEventSubscriber> Subscribers { get; } = new List<IVideoEventSubscriber>();

        public VideoEventSubscriberFactory(ITimestampProvider timestampProvider, ISchedulerFactory schedulerFactory)
        {
            TimestampProvider = timestampProvider;
            // A single named new-thread scheduler is obtained per factory instance and handed to
            // every subscriber and audio handler it creates.
            Scheduler = schedulerFactory.GetNewThreadScheduler(nameof(VideoEventSubscriberFactory));
        }

        protected ITimestampProvider TimestampProvider { get; }

        public virtual IVideoEventSubscriber Create(DecoderBase decoder)
        {
            // A null audio decoder makes AddAudioHandler return early, leaving the subscriber
            // without an audio handler.
            return Create(decoder, null);
        }

        public virtual IVideoEventSubscriber Create(DecoderBase decoder, AudioDecoder audioDecoder)
        {
            ILogger decoderLogger = new DecoderLogger(decoder.IP);
            VideoEventSubscriber subscriber = new VideoEventSubscriber(decoder, decoderLogger, Clock, Scheduler, TimestampProvider);
            decoder.GetTombstoneInterface().RegisterEventListener(subscriber);
            Subscribers.Add(subscriber);

            AddAudioHandler(subscriber, decoderLogger, audioDecoder);

            return subscriber;
        }

        public void Remove(DecoderBase decoder)
        {
            // First throws InvalidOperationException when no subscriber matches. Remove therefore
            // only suits a decoder that was created through this factory and has not yet been
            // removed.
            IVideoEventSubscriber subscriber = Subscribers.First(sub => sub.Decoder == decoder);
            decoder.GetTombstoneInterface().UnregisterEventListener();
            Subscribers.Remove(subscriber);
            subscriber.Dispose();
        }

        public IVideoEventSubscriber Get(DecoderBase decoder)
        {
            // Returns null when no subscriber belongs to this decoder, unlike Remove.
            return Subscribers.FirstOrDefault(sub => sub.Decoder == decoder);
        }

        protected IScheduler Scheduler { get; }

        protected virtual void AddAudioHandler(IVideoEventSubscriber subscriber, ILogger logger, AudioDecoder audioDecoder)
        {
            if (audioDecoder == null)
            {
                return;
            }

            subscriber.AudioEventHandler = new AudioEventHandler(audioDecoder, logger, Clock, Scheduler);
        }

        public void Dispose()
        {
            // Disposes every subscriber still in the list.
            Subscribers.ForEach(p => p.Dispose());
        }
    }
}
