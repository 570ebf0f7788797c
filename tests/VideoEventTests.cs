/*
 * Decoder events raised through the subscriber registered for the local decoder are checked
 * against what reaches a video's RecordingReceiver and its VideoInfo. Every test starts a video
 * with VideoRig.Play, which returns only after the first frame. By then the receiver already holds
 * the three FirstFrame calls. Each event's effect is then read as the calls that follow them.
 * Assertions on Calls compare the whole ordered log, so an extra or missing call fails the test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using libTucson.Errors;
using libTucson.utils;
using Xunit;
using StreamError = Dranetia.Phoenix.DataTypes.Streaming.StreamError;
using static Dranetia.Phoenix.UI.Tucson.Tests.VideoRig;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// The decoder's events, through the VideoEventSubscriber registered for the local decoder, reaching each video's
    /// receiver.
    /// </summary>
    public class VideoEventTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so both fields are fresh per test and no
        /// receiver log carries over.
        /// </summary>
        private VideoRig _rig;
        private readonly RecordingReceiver _receiver = new RecordingReceiver();
        /// <summary>What the stand-in tells of a video's first frame: Out, then its size (640x360 in Play).</summary>
        private static readonly string[] FirstFrame = { "Out", "Cell 640x360", "AspectRatio 1.78" };

        /// <summary>
        /// No arguments: only the local decoder, with the real VideoEventSubscriberFactory.
        /// </summary>
        public async Task InitializeAsync() => _rig = await StartAsync();

        /// <summary>
        /// Runs after each test, including failed ones, so the videos left on the shared local
        /// decoder are removed.
        /// </summary>
        public Task DisposeAsync() => _rig.StopAsync();

        /// <summary>
        /// Each event maps to exactly one receiver call. The last flag says whether the video still
        /// counts as playing afterwards. The two error events stop it.
        /// </summary>
        [Theory]
        [InlineData(VideoEvent.VOut, "Out", true)]
        [InlineData(VideoEvent.OPT_READY_DELAYED, "Warning OpteraUnresponsive", true)]
        [InlineData(VideoEvent.OPT_READY, "WarningCleared", true)]
        [InlineData(VideoEvent.END_OF_STREAM_ERROR, "Error EndOfStream", false)]
        [InlineData(VideoEvent.NETWORK_DOWN, "Error NetworkError", false)]
        [InlineData(VideoEvent.W_QUALITY_SECONDARY, "Degraded Secondary", true)]
        [InlineData(VideoEvent.W_QUALITY_RESTORED, "Degraded Restored", true)]
        public async Task VideoEvent_ReachesTheVideosReceiver(VideoEvent videoEvent, string expected, bool stillPlaying)
        {
            var info = await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);

            // The event carries the decoder's handle, not the video id. The handle is what ties it
            // to this VideoInfo.
            _rig.Events(_rig.Local).OnVideoEvent("msg", videoEvent, info.Handle);

            // Four calls means the three first-frame calls plus exactly one for the event.
            await Eventually(() => _receiver.Calls.Last() == expected && _receiver.Calls.Count == 4, 3000);
            Assert.Equal(stillPlaying, info.IsPlaying);
            // Only W_QUALITY_SECONDARY sets IsSelfDowngraded. W_QUALITY_RESTORED leaves it false.
            Assert.Equal(videoEvent == VideoEvent.W_QUALITY_SECONDARY, info.IsSelfDowngraded);
        }

        [Fact]
        public async Task ErrorEvents_ReachTheReceiverAsTheirMessages()
        {
            var info = await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);
            var events = _rig.Events(_rig.Local);

            // Four kinds of error, raised in this order. Errors keeps that order, so indices 1 to
            // 3 below are the RTSP, HTTP and stream errors.
            events.OnVxdError("parse", VxdError.VXDE_PARSING, info.Handle);
            events.OnVxdRtspError(info.Handle, new RtspError(404, "Not Found"));
            events.OnVxdHttpError(info.Handle, new HttpError(401, "Unauthorized"));
            events.OnVxdStreamError(info.Handle, new libTucson.Errors.StreamError(7, "no sync"));

            await Eventually(() => _receiver.Errors.Count == 4, 3000);
            var errors = _receiver.Errors.ToArray();
            // Whatever its kind, every error reaches the receiver as a recoverable StreamError for
            // stream 1, the video id.
            Assert.All(errors, e => Assert.Equal((StreamError.StreamError, 1, true), (e.StreamError, e.StreamId, e.IsRecoverable)));
            // The subtype of each message keeps the decoder's own detail: the status code, or the
            // code and debug text.
            Assert.Equal(404, ((RtspErrorMessage)errors[1]).Error.StatusCode);
            Assert.Equal(401, ((HttpErrorMessage)errors[2]).Error.StatusCode);
            Assert.Equal((7, "no sync"), (((StreamErrorMessage)errors[3]).ErrorCode, ((StreamErrorMessage)errors[3]).DebugInfo));
            // Even though they are recoverable, these errors leave the video not playing.
            Assert.False(info.IsPlaying);
        }

        [Fact]
        public async Task StreamStateEvents_ReachTheReceiverAndTheTimestampProvider()
        {
            var times = new ConcurrentQueue<StreamTime>();
            // Disposing at the end of the using block ends the subscription before the rig stops.
            using (_rig.Timestamps.Subscribe(new Observer(times.Enqueue)))
            {
                // Taken before Play, so the first timestamp must fall between this and the moment
                // of the check.
                var start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var info = await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);
                // The provider publishes at least two StreamTime values while the video starts,
                // all tagged with video id 1.
                await Eventually(() => times.Count >= 2, 3000);
                Assert.All(times, t => Assert.Equal(1, t.VideoId));
                Assert.InRange(times.First().TimeInMs, start, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                var events = _rig.Events(_rig.Local);
                // The time is taken as milliseconds since the Unix epoch. RecordingReceiver
                // divides the Instant's ticks back to milliseconds, so it prints 1500000000000
                // unchanged.
                events.OnBuffering(info.Handle, 1_500_000_000_000, 40, true);
                events.OnLineCountersChanged(info.Handle, new List<string> { "north", "south" });
                // This is asserted without Eventually, so these three calls must reach the
                // receiver before the event calls return.
                Assert.Equal(FirstFrame.Concat(new[] { "Rebuffering 1500000000000", "Buffering 40", "LineCounters north,south" }), _receiver.Calls);
                // Besides the receiver call, the buffering percentage is also stored on the
                // VideoInfo.
                Assert.Equal(40, info.BufferingPercent);
            }
        }

        [Fact]
        public async Task EventsForAVideoItsReceiverNoLongerShows_OnlyUpdateTheVideo()
        {
            var info = await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);
            // From here on, IsValidMessageRecipient answers false for any video id.
            _receiver.Valid = false;

            _rig.Events(_rig.Local).OnVideoEvent("eos", VideoEvent.END_OF_STREAM_ERROR, info.Handle);
            // The VideoInfo is still updated while the receiver is skipped: end of stream stops
            // it, and VOut below marks it playing again.
            Assert.False(info.IsPlaying);
            _rig.Events(_rig.Local).OnVideoEvent("out", VideoEvent.VOut, info.Handle);

            Assert.True(info.IsPlaying);
            // Neither event reached the receiver, so only the first-frame calls remain.
            Assert.Equal(FirstFrame, _receiver.Calls);
        }

        [Fact]
        public async Task ErrorForAHandleNotYetKnown_IsDeliveredOnceTheVideoHasIt()
        {
            var first = await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);
            var later = new RecordingReceiver();

            // The stand-in decoder numbers its handles in order: the next video gets the next one.
            _rig.Events(_rig.Local).OnVxdError("early", VxdError.VXDE_PLAYER_GENERAL, first.Handle + 1);
            // The error is raised before the second video exists. It must be held until a video
            // gets that handle.
            var second = await Play(_rig.Local, 2, "rtsp://10.0.0.2/live", later);

            // Confirms the handle the early error was addressed to.
            Assert.Equal(first.Handle + 1, second.Handle);
            // Exactly one error reaches the new receiver, and none goes to the first video's
            // receiver.
            await Eventually(() => later.Count("Error StreamError") == 1, 5000);
            Assert.Empty(_receiver.Errors);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task NetworkDownCloseToLive_IsJumpStarted_AndEndsTheStreamWhenNoFrameComes(bool playerStopped)
        {
            // Recorded(3) plays three seconds behind now, which is the close-to-live case.
            var info = await Play(_rig.Local, 1, "file:///clips/a.mp4", _receiver, Recorded(3));
            if (playerStopped)
            {
                await _rig.Local.VideoStop(1);
            }

            _rig.Events(_rig.Local).OnVideoEvent("down", VideoEvent.NETWORK_DOWN, info.Handle);

            // With the player stopped, the first frame arrives a second time, giving six calls.
            // Otherwise the stream ends with one EndOfStream error, giving four.
            var expected = FirstFrame.Concat(playerStopped ? FirstFrame : new[] { "Error EndOfStream" }).ToArray();
            await Eventually(() => _receiver.Calls.Count == expected.Length, 4000);
            // The PlayState object is captured so that Assert.Same below detects any further
            // restart.
            var restarted = OnDecoder(_rig.Local, 1).PlayState;
            // The longer wait in the stopped case leaves time for a second restart to show, if
            // there were one.
            await Task.Delay(playerStopped ? 2500 : 100);
            Assert.Equal(expected, _receiver.Calls);
            // Once the video plays again, it is not played again.
            Assert.Same(restarted, OnDecoder(_rig.Local, 1).PlayState);
        }

        [Fact]
        public async Task FakeSubscriberFactory_StillDeliversTheDecodersEvents()
        {
            // A second rig on the same local decoder, using FakeVideoEventSubscriberFactory. It is
            // stopped in finally, and _rig is stopped by DisposeAsync.
            var rig = await StartAsync(fakeSubscribers: true);
            try
            {
                Assert.IsType<FakeVideoEventSubscriber>(rig.Subscribers.Get(rig.Local));
                var info = await Play(rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);
                Assert.True(info.IsPlaying);
                // The fake subscriber delivers the same first-frame calls, in the same order, as
                // the real one.
                Assert.Equal(FirstFrame, _receiver.Calls);
            }
            finally
            {
                await rig.StopAsync();
            }
        }

        /// <summary>
        /// Wraps an action as an IObserver for TimestampProvider.Subscribe. Errors and completion
        /// are ignored.
        /// </summary>
        private sealed class Observer : IObserver<StreamTime>
        {
            private readonly Action<StreamTime> _next;
            public Observer(Action<StreamTime> next) => _next = next;
            public void OnNext(StreamTime value) => _next(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
