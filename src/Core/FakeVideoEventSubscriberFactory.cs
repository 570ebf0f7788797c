/*
 * Produces FakeVideoEventSubscriber instances in place of real ones, so each decoder created
 * through this factory gets error-injecting subscribers. Lookup, removal and disposal are
 * inherited unchanged.
 */
using NodaTime;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.Interfaces.Log;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    public class FakeVideoEventSubscriberFactory : VideoEventSubscriberFactory
    {
        public FakeVideoEventSubscriberFactory(ITimestampProvider timestampProvider, ISchedulerFactory schedulerFactory) : base(timestampProvider, schedulerFactory)
        {
        }
        /// <summary>
        /// Registers the subscriber on the tombstone and adds it to Subscribers, so Get and Remove
        /// from the base class can find it.
        /// </summary>
        public override IVideoEventSubscriber Create(DecoderBase decoder, AudioDecoder audioDecoder)
        {
            ILogger decoderLogger = new DecoderLogger(decoder.IP);
            FakeVideoEventSubscriber subscriber = new FakeVideoEventSubscriber(decoder, decoderLogger, Clock, Scheduler, TimestampProvider);
            decoder.GetTombstoneInterface().RegisterEventListener(subscriber);
            AddAudioHandler(subscriber, decoderLogger, audioDecoder);
            Subscribers.Add(subscriber);
            return subscriber;
        }
    }
}
