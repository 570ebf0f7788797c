using System;
using Dranetia.Phoenix.Common.Collections;
using DecoderStatus = libTucson.utils.Status;

namespace Dranetia.Phoenix.UI.Tucson.Core.DecoderTasks
{
    /// <summary>
    /// A change of one video's region and crop. It replaces the newest waiting task when that is a
    /// change of the same video, which it makes needless.
    /// </summary>
    public class VideoModifyTask : DecoderTask, ISwappable<DecoderTask>
    {
        public VideoModifyTask(Func<DecoderStatus> action, string name, int videoId) : base(action, name, videoId.ToString())
        {
            VideoId = videoId;
        }

        public int VideoId { get; }

        public bool CanReplace(DecoderTask pending)
        {
            return pending is VideoModifyTask modify && modify.VideoId == VideoId;
        }
    }
}
