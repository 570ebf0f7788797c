using System;
using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.Interfaces.Streaming;
using NodaTime;

namespace Dranetia.Phoenix.DataTypes.Streaming
{
    /// <summary>
    /// What a video or audio stream plays: from Initiated on, the stream shows Anchor and moves
    /// at Speed (0 = paused, negative = reverse). A live parameter has the anchor
    /// Instant.MinValue ("no anchor": the live edge) and plays at 1x, the live buffer behind real time.
    /// </summary>
    public class PlayParameter : IPlayParameter
    {
        /// <summary>
        /// How far a live stream is held behind real time.
        /// </summary>
        private TimeSpan _liveBuffer;

        /// <param name="requestTime">When the play was asked for; the anchor applies from then on.</param>
        public PlayParameter(double speed, Instant anchor, Instant requestTime, DecoderOperation decoderOperation, double resumeSpeed)
        {
            Speed = speed;
            Anchor = anchor;
            Initiated = requestTime;
            RequestTime = requestTime;
            DecoderOperation = decoderOperation;
            ResumeSpeed = resumeSpeed;
        }

        public double Speed { get; set; }

        /// <summary>
        /// The speed to play at when a queued (paused) stream is released.
        /// </summary>
        public double ResumeSpeed { get; }

        /// <summary>
        /// The stream time shown at Initiated; Instant.MinValue for live.
        /// </summary>
        public Instant Anchor { get; }

        /// <summary>
        /// The moment from which the anchor applies. It stays when the stream is restored later.
        /// </summary>
        public Instant Initiated { get; }

        /// <summary>
        /// When the play, or its latest restore, was asked for.
        /// </summary>
        public Instant RequestTime { get; set; }

        public DecoderOperation DecoderOperation { get; set; }

        /// <summary>
        /// A parameter that plays live at 1x, the live buffer behind real time.
        /// </summary>
        public static PlayParameter CreateLivePlayParameter(TimeSpan liveBuffer)
        {
            var live = new PlayParameter(1.0, Instant.MinValue, SystemClock.Instance.Now, DecoderOperation.Playback, 1.0);
            live._liveBuffer = liveBuffer;
            return live;
        }

        /// <summary>
        /// The stream time being shown now: the clock less the live buffer for live; otherwise the
        /// anchor moved on by the time since Initiated times the speed, e.g. anchor 10:00:00 at 2x,
        /// 5 s after Initiated, gives 10:00:10.
        /// </summary>
        public Instant GetCurrentPlaybackTime(IClock clock)
        {
            var now = clock.Now;
            if (this.IsLive())
            {
                return new Instant(now.Ticks - _liveBuffer.Ticks);
            }

            return new Instant(Anchor.Ticks + (long)((now - Initiated).Ticks * Speed));
        }

        /// <summary>
        /// A separate parameter with the same values.
        /// </summary>
        public PlayParameter MakeCopy()
        {
            return (PlayParameter)MemberwiseClone();
        }

        public override string ToString()
        {
            var anchor = this.IsLive() ? $"Live (buffer {_liveBuffer})" : Anchor.ToString();
            return $"Anchor={anchor}, Speed={Speed}, ResumeSpeed={ResumeSpeed}, Initiated={Initiated}, " +
                   $"RequestTime={RequestTime}, Operation={DecoderOperation}";
        }
    }
}
