/*
 * Checks how videos come back after a decoder reboot or after the event connection drops and
 * returns, and how the two timers react to stream errors. Each test plays videos through VideoRig
 * helpers and lets a RecordingReceiver collect the messages the module sends. It then polls with
 * Eventually until the expected state appears. The timer tests drive a HistoricalScheduler by
 * hand, so each delay is stepped to one millisecond before its deadline and then to the deadline
 * itself. The shared rig starts before every test and stops after it; the reboot test builds its
 * own rig and stops it in finally.
 */
using System;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Dranetia.Phoenix.UI.Tucson.Core.Recovery;
using Dranetia.Phoenix.UI.Tucson.Properties;
using libTucson.StreamSettings;
using libTucson.utils;
using Xunit;
using static Dranetia.Phoenix.UI.Tucson.Tests.VideoRig;
using Region = Dranetia.Phoenix.UI.Tucson.Transport.Region;
using StreamError = Dranetia.Phoenix.DataTypes.Streaming.StreamError;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// Videos restored after a reconnect (enhanced stand-in decoder at 127.0.0.61, local decoder), and the recovery
    /// helpers that work on a video's state.
    /// </summary>
    public class RecoveryTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so InitializeAsync starts a separate rig
        /// every time.
        /// </summary>
        private VideoRig _rig;
        /// <summary>
        /// Tests read Count("Out") and Errors to tell when a video was added again or an error was
        /// reported; the expected totals below count one "Out" per Play plus one per re-add.
        /// </summary>
        private readonly RecordingReceiver _receiver = new RecordingReceiver();

        public async Task InitializeAsync() => _rig = await StartAsync();

        public Task DisposeAsync() => _rig.StopAsync();

        [Fact]
        public async Task Reboot_ReaddsTheVideosTheDecoderLost_WithTheirViewSettings()
        {
            // Uses its own rig, started with a different address, so the reboot does not touch the
            // shared rig's decoders; finally stops it even when an assertion fails.
            var rig = await StartAsync("127.0.0.61");
            try
            {
                var decoder = rig.Enhanced;
                var info = await Play(decoder, 1, "rtsp://10.0.0.1/live", _receiver);
                // Sets a region and a crop and turns on the motion overlay, so the test can check
                // that these view settings survive the re-add and not only the URL.
                await decoder.VideoModify(1, new Region(0, 0, 640, 360), new Region(0.1, 0.1, 0.5, 0.5));
                await decoder.ShowSimpleMotionOverlay(1, true);
                // Kept to prove after the reboot that the video got a new handle from the decoder.
                var before = info.Handle;

                await decoder.Reboot();

                // A second "Out" after the one Play means one re-add; the overlay and crop
                // conditions wait until the view settings have reached the decoder too.
                await Eventually(() => _receiver.Count("Out") == 2 && OnDecoder(decoder, 1)?.MotionOverlay == true && OnDecoder(decoder, 1).Crop != null, 3000);
                var video = OnDecoder(decoder, 1);
                Assert.NotEqual(before, info.Handle);
                Assert.Equal(("rtsp://10.0.0.1/live", new System.Windows.Rect(0.1, 0.1, 0.5, 0.5)), (video.Url, video.Crop.Value));
                var standIn = StandIn(decoder);
                // The StandIn object is locked while its videos, layers and spinner frames are
                // read together.
                lock (standIn)
                {
                    // Exactly one video, under the new handle, so the old one was not left behind.
                    Assert.Equal(new[] { info.Handle }, standIn.Videos.Keys);
                    Assert.Contains(standIn.Layers, l => l.Handle == video.LayerHandle);
                    Assert.NotNull(standIn.SpinnerFrames);
                }
            }
            finally
            {
                await rig.StopAsync();
            }
        }

        [Fact]
        public async Task Reconnect_KeepsPlayingVideos_ReaddsPausedOnes_AndDeletesUnknownOnes()
        {
            // Covers three cases in one reconnect: video 1 keeps playing, video 2 is a recorded
            // clip paused by a frame step, and a third video belongs to another station and is
            // unknown to this module.
            var local = _rig.Local;
            var playing = await Play(local, 1, "rtsp://10.0.0.1/live", _receiver);
            var paused = await Play(local, 2, "file:///clips/a.mp4", _receiver, Recorded());
            await local.VideoStepFrameForward(2);
            var (playingHandle, pausedHandle) = (playing.Handle, paused.Handle);
            uint unknown;
            // OtherStation opens its own connection on SysPort and is disposed before the
            // reconnect, so its video stays on the decoder with no owner here.
            using (var other = new OtherStation("127.0.0.1", Settings.Default.SysPort))
            {
                unknown = other.Connection.videoAdd(new FileStreamSettings("file:///other", 0, new System.Windows.Int32Rect(0, 0, 10, 10),
                    new global::Common.PlayState(0, 0, 1), new PipelineTemplateDefault("default"), false, false, false, false)).NewProcessHandle.Value;
            }
            var events = _rig.Events(local);

            // While disconnected, the rotate changes only the module's model and not the decoder,
            // as the next assertion shows (0 on the decoder, 180 in the model).
            events.OnDisconnected();
            await local.VideoRotate(1, 180);
            Assert.Equal((0, 180), (OnDecoder(local, 1).Rotation, playing.Rotation));
            events.OnConnected(IPAddress.Loopback, 0);

            // paused.Handle is read again on each poll, so it checks the new handle while
            // pausedHandle holds the old one; three "Out" are the two plays plus one re-add.
            await Eventually(() => !HasVideo(local, unknown) && !HasVideo(local, pausedHandle) && HasVideo(local, paused.Handle) && _receiver.Count("Out") == 3, 3000);
            Assert.Equal(playingHandle, playing.Handle);
            Assert.True(HasVideo(local, playingHandle));
            // Speed 0 shows the re-added recorded video is still paused after the restore.
            Assert.Equal(0, OnDecoder(local, 2).PlayState.Speed);
        }

        [Fact]
        public async Task StreamErrorHandler_WaitsLongerForEachRecovery_UntilTheVideoPlaysAgain()
        {
            var info = await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);
            var scheduler = new HistoricalScheduler();
            // HistoricalScheduler moves only when AdvanceBy is called, so no real time passes
            // during the delays.
            var handler = new StreamErrorHandler(new TileWithoutController(), info, scheduler);

            // The first attempt waits 500 and the second waits 1000, so the delay grows with each
            // recovery that does not end in playback.
            foreach (var delay in new[] { 500, 1000 })
            {
                // A call starts a recovery and returns true; a second call while that recovery is
                // pending returns false.
                Assert.True(handler.AttemptRecovery());
                Assert.False(handler.AttemptRecovery());
                scheduler.AdvanceBy(TimeSpan.FromMilliseconds(delay - 1));
                // One millisecond short of the delay the state is still Recovering; at the
                // deadline it becomes PotentialFailureDetected.
                Assert.Equal(StreamRecoveryState.Recovering, info.RecoveryData.StreamRecoveryState);
                scheduler.AdvanceBy(TimeSpan.FromMilliseconds(1));
                Assert.Equal(StreamRecoveryState.PotentialFailureDetected, info.RecoveryData.StreamRecoveryState);
            }

            // Playing again brings the state back to Streaming, after which the next attempt waits
            // only 500, so playback resets the growing delay.
            await _rig.Local.VideoStop(1);
            await _rig.Local.VideoPlay(1, Live());
            await Eventually(() => info.RecoveryData.StreamRecoveryState == StreamRecoveryState.Streaming, 3000);
            Assert.True(handler.AttemptRecovery());
            scheduler.AdvanceBy(TimeSpan.FromMilliseconds(500));
            Assert.Equal(StreamRecoveryState.PotentialFailureDetected, info.RecoveryData.StreamRecoveryState);

            await _rig.Local.VideoDelete(1);
            // After the video is deleted, AttemptRecovery refuses to start a recovery.
            Assert.False(handler.AttemptRecovery());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DelayedErrorReporter_ReportsAfterTheDelay_UnlessTheVideoPlaysAgain(bool playsAgain)
        {
            var info = await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver);
            // NETWORK_DOWN makes the module report one error of its own; waiting for it keeps that
            // report apart from the reporter's message checked below.
            _rig.Events(_rig.Local).OnVideoEvent("down", VideoEvent.NETWORK_DOWN, info.Handle);
            await Eventually(() => _receiver.Errors.Count == 1, 3000);
            var scheduler = new HistoricalScheduler();
            var reporter = new DelayedErrorReporter(TimeSpan.FromSeconds(5), scheduler);
            var message = new BasicStreamErrorMessage(info, StreamError.StreamError);

            // The video is marked PotentialFailureDetected at once, while the message is held back
            // for the 5 second delay.
            reporter.StartReport(info, message);
            Assert.Equal(StreamRecoveryState.PotentialFailureDetected, info.RecoveryData.StreamRecoveryState);
            if (playsAgain)
            {
                await _rig.Local.VideoStop(1);
                await _rig.Local.VideoPlay(1, Live());
                await Eventually(() => info.IsPlaying, 3000);
            }

            // Nothing is sent at 4999 ms; at 5000 the message goes out only if the video did not
            // play again in between.
            scheduler.AdvanceBy(TimeSpan.FromMilliseconds(4999));
            Assert.DoesNotContain(message, _receiver.Errors);
            scheduler.AdvanceBy(TimeSpan.FromMilliseconds(1));
            Assert.Equal(!playsAgain, _receiver.Errors.Contains(message));
        }
    }
}
