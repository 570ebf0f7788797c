using System;
using NodaTime;
using Dranetia.Phoenix.Common.Collections;
using DecoderStatus = libTucson.utils.Status;

namespace Dranetia.Phoenix.UI.Tucson.Core.DecoderTasks
{
    /// <summary>
    /// A step forward of one video from an anchor time, or by one frame when the anchor is
    /// Instant(0). A step to an anchor replaces the newest waiting task when that is a step of the
    /// same video, since it goes to a set time anyway; a frame step replaces nothing, so no frame
    /// is lost.
    /// </summary>
    public class VideoStepTask : DecoderTask, ISwappable<DecoderTask>
    {
        public VideoStepTask(Func<DecoderStatus> action, string name, int videoId, Instant anchor) : base(action, name, videoId.ToString())
        {
            VideoId = videoId;
            Anchor = anchor;
        }

        public int VideoId { get; }

        public Instant Anchor { get; }

        public bool CanReplace(DecoderTask pending)
        {
            return Anchor.Ticks > 0 && pending is VideoStepTask step && step.VideoId == VideoId;
        }
    }
}
