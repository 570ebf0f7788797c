/*
 * Simulates video errors. After the base class handles a video-out event, a fake VXD error is sent
 * into this same subscriber for that video's handle. No error is sent only when a tracked entry
 * has the same video ID and the same handle.
 */
using libTucson;
using libTucson.utils;
using NodaTime;
using Dranetia.Phoenix.Interfaces.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    public class FakeVideoEventSubscriber : VideoEventSubscriber
    {
        private readonly Dictionary<VideoInfo, IDisposable> _trackedVideos = new Dictionary<VideoInfo, IDisposable>();

        private static readonly VxdError ERROR = VxdError.VXDE_ACTIVE_SINK_NO_TS_ANNEX;
        private static readonly TimeSpan RECOVERY_PERIOD = TimeSpan.FromSeconds(10);

        public FakeVideoEventSubscriber(DecoderBase decoder, ILogger logger, IClock clock, IScheduler scheduler, ITimestampProvider timestampProvider) : base(decoder, logger, clock, scheduler, timestampProvider)
        {
        }

        protected override void VideoOut(VideoEventArgs<libTucson.utils.VideoEvent> args)
        {
            base.VideoOut(args);
            VideoInfo newInfo = args.VideoInfo;
            // Matching is by VideoId only, so a video that was re-added under a new handle still
            // finds its tracked entry.
            VideoInfo trackedInfo = _trackedVideos.Keys.FirstOrDefault(info => info.VideoId == newInfo.VideoId);

            if (trackedInfo == null)
            {
                ScheduleFakeRecoveryMessage(newInfo);
                return;
            }

            // Example: tracked entry with video 7 and handle 3, new event with video 7 and handle
            // 5. The handles differ, so an error is raised for handle 5.
            if (trackedInfo.Handle != newInfo.Handle)
            {
                ScheduleFakeRecoveryMessage(newInfo);
            }
        }

        /// <summary>
        /// The error is delivered synchronously through the TombstoneEventInterface view of this
        /// object, as if the decoder had reported it.
        /// </summary>
        private void ScheduleFakeRecoveryMessage(VideoInfo info)
        {
            ((TombstoneEventInterface)this).OnVxdError("FAKE ERROR", ERROR, info.Handle);
        }
    }
}
