using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.Interfaces.Devices;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Immersive;
using Dranetia.Phoenix.UI.Tucson.Core.StreamData;
using Dranetia.Phoenix.UI.Tucson.Properties;
using libTucson.Device;
using libTucson.Iptz;
using libTucson.StreamSettings;
using libTucson.utils;
using NodaTime;
using Xunit;
using Coordinates = Dranetia.Phoenix.UI.Tucson.Core.Immersive.Coordinates;
using Region = Dranetia.Phoenix.UI.Tucson.Transport.Region;
using static Dranetia.Phoenix.UI.Tucson.Tests.VideoRig;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// The video operations of DecoderBase on the local decoder and on an enhanced decoder (stand-in at 127.0.0.60).
    /// </summary>
    public class VideoTests : IAsyncLifetime
    {
        /// <summary>
        /// Built per test by InitializeAsync and stopped by DisposeAsync, so every test starts with
        /// no videos on either decoder.
        /// </summary>
        private VideoRig _rig;
        private readonly RecordingReceiver _receiver = new RecordingReceiver();

        /// <summary>
        /// The address gives the enhanced decoder, reachable as _rig.Enhanced.
        /// </summary>
        public async Task InitializeAsync() => _rig = await StartAsync("127.0.0.60");

        public Task DisposeAsync() => _rig.StopAsync();

        [Fact]
        public async Task Add_EachSourceKind_ReachesTheDecoderWithItsSettingsAndPipeline()
        {
            var local = _rig.Local;
            // A recorded RTSP source with a step-down URI. Below, its StepDownUri on the decoder
            // is empty, unlike the live cases further down.
            await Play(local, 1, "rtsp://10.0.0.1/recorded", _receiver, Recorded(), PipelineType.Optera, stepDown: "rtsp://10.0.0.1/low");
            // Added with VideoAdd directly and no cell-change receiver, so Play's wait for an
            // AspectRatio call would not fit this video.
            await local.VideoAdd(2, "http://10.0.0.2/jpeg", null, null, new Region(0, 0, 320, 240), 8, Live(), false,
                new VideoConfiguration { PipelineType = PipelineType.Fisheye, Quality = VideoQuality.High, Authentication = "user:pw" }, _receiver, null);
            await Play(local, 3, "file:///clips/a.mp4", _receiver, Recorded(), PipelineType.Evo, layer: 9, region: new Region(10.7, 20, 300, 200));

            var rtsp = (RtspStreamSettings)OnDecoder(local, 1).Settings;
            // A normal, non-downgraded RTSP stream starts in normal mode, with TCP interleaving
            // and all-frame rewind on.
            Assert.Equal(("rtsp://10.0.0.1/recorded", "", StartUpMode.MODE_NORMAL, true, true), (rtsp.Uri, rtsp.StepDownUri, rtsp.StartUpMode, rtsp.IsTcpInterleaved, rtsp.EnableAllFrameRewind));
            Assert.IsType<PipelineTemplateOptera>(rtsp.PipelineTemplate);
            var jpeg = (JpegPullStreamSettings)OnDecoder(local, 2).Settings;
            // The refresh rate is 500 ms. The authentication string passes through unchanged, and
            // the layer handle is the layer number given.
            Assert.Equal((TimeSpan.FromMilliseconds(500), "user:pw", 8u), (jpeg.RefreshRate, jpeg.Authentication, jpeg.LayerHandle));
            Assert.IsType<PipelineTemplateFisheye>(jpeg.PipelineTemplate);
            var file = OnDecoder(local, 3);
            Assert.IsType<FileStreamSettings>(file.Settings);
            Assert.IsType<PipelineTemplateEvo>(file.Settings.PipelineTemplate);
            Assert.Equal(new System.Windows.Int32Rect(10, 20, 300, 200), file.Region);
            // The decoder's anchor is the recovery parameter's anchor in milliseconds since the
            // epoch.
            Assert.Equal(local.GetVideoInfo(3).RecoveryPlayParameter.Anchor.ToMillisSinceEpoch(), file.PlayState.Anchor);
            // The JPEG video also sends its Out to _receiver, so all three sources count here.
            await Eventually(() => _receiver.Count("Out") == 3, 3000);
        }

        [Fact]
        public async Task Add_DowngradedLiveRtspOnEnhancedDecoder_UsesItsStepDownAndOwnLayerAndShowsTheOverlay()
        {
            var enhanced = _rig.Enhanced;
            // A downgraded live video with a step-down URI, on layer 42 of the enhanced decoder.
            var info = await Play(enhanced, 1, "rtsp://10.0.0.1/live", _receiver, stepDown: "rtsp://10.0.0.1/low", downgraded: true, layer: 42);

            var video = OnDecoder(enhanced, 1);
            var rtsp = (RtspStreamSettings)video.Settings;
            Assert.Equal(("rtsp://10.0.0.1/low", StartUpMode.MODE_LOW_FRAMERATE, false, false), (rtsp.StepDownUri, rtsp.StartUpMode, rtsp.IsTcpInterleaved, rtsp.EnableAllFrameRewind));
            Assert.IsType<PipelineTemplateDefault>(rtsp.PipelineTemplate);
            var standIn = StandIn(enhanced);
            lock (standIn)
            {
                Assert.Contains(standIn.Layers, l => l.Handle == video.LayerHandle);
            }

            // The overlay is shown after Play returns, so the test waits for it.
            await Eventually(() => video.OverlayShown, 3000);
            // These are the overlay's right margin, text colour and opacity as the module sets
            // them for this downgraded video.
            Assert.Equal((34, 0x97CB59u, 0f), (video.OverlayRightMargin, video.OverlayTextRgb, video.OverlayOpacity));
            Assert.True(info.IsPlaying);
        }

        [Fact]
        public async Task Add_FifthPlaybackStream_GetsNoAllFrameRewind()
        {
            for (var id = 1; id <= 5; id++)
            {
                // Each video gets its own region (X = id × 100), so the five cells do not overlap.
                await Play(_rig.Local, id, "file:///clips/" + id, _receiver, Recorded(), region: new Region(id * 100, 0, 100, 100));
            }

            // The first four playback streams get all-frame rewind and the fifth does not, so at
            // most four get it.
            Assert.Equal(new[] { true, true, true, true, false }, Enumerable.Range(1, 5).Select(id => ((FileStreamSettings)OnDecoder(_rig.Local, id).Settings).EnableAllFrameRewind));
        }

        [Fact]
        public async Task PlayPauseStepQueueStop_ReachTheDecoder_AndPlayParametersAreKept()
        {
            var local = _rig.Local;
            var info = await Play(local, 1, "file:///clips/a.mp4", _receiver, Recorded());
            var video = OnDecoder(local, 1);

            // Pause reaches the decoder as speed 0.
            await local.VideoPause(1);
            Assert.Equal(0, video.PlayState.Speed);
            var fast = Recorded(1800, 2);
            await local.VideoPlay(1, fast);
            Assert.Equal((fast.Anchor.ToMillisSinceEpoch(), fast.Initiated.ToMillisSinceEpoch(), 2.0), (video.PlayState.Anchor, video.PlayState.Timestamp, video.PlayState.Speed));
            // VideoPlay stores the given parameter object itself as the recovery parameter.
            Assert.Same(fast, info.RecoveryPlayParameter);

            var anchor = Instant.FromMillisecondsSinceUnixEpoch(1_500_000_000_000);
            // Stepping moves the decoder to the anchor at speed 0. The recovery parameter becomes
            // a Step operation with speed 0.
            await local.VideoStepForward(1, anchor);
            Assert.Equal((1_500_000_000_000, 0.0), (video.PlayState.Anchor, video.PlayState.Speed));
            Assert.Equal((0.0, DecoderOperation.Step), (info.RecoveryPlayParameter.Speed, info.RecoveryPlayParameter.DecoderOperation));
            await local.VideoStepFrameForward(1);
            // One frame step moves the anchor 33 ms on, from 1_500_000_000_000 to
            // 1_500_000_000_033.
            Assert.Equal(1_500_000_000_033, video.PlayState.Anchor);

            // QueuedFrames takes the anchor and, as its speed, 4, the parameter's last argument,
            // not its zero speed.
            var queued = new PlayParameter(0, anchor, anchor, DecoderOperation.Playback, 4);
            await local.VideoQueue(1, queued);
            Assert.Equal((1_500_000_000_000, 4.0), (video.QueuedFrames.Anchor, video.QueuedFrames.Speed));
            // A queued parameter also replaces the recovery parameter.
            Assert.Same(queued, info.RecoveryPlayParameter);

            await local.SetLowLatencyMode(1, true);
            await local.VideoStop(1);
            Assert.True(video.LowLatency && video.IsStopped);
            // Playing again after a stop makes the decoder send a second Out.
            await local.VideoPlay(1, Recorded());
            await Eventually(() => _receiver.Count("Out") == 2, 3000);
        }

        [Fact]
        public async Task QueuedBehindASlowDecoder_StepPlayStepEndsPausedAtTheLastStep_AndModifiesEndWithTheLast()
        {
            var enhanced = _rig.Enhanced;
            var info = await Play(enhanced, 1, "file:///clips/a.mp4", _receiver, Recorded());
            var video = OnDecoder(enhanced, 1);
            // Two step targets one minute apart. b, the later one, is where the sequence must end.
            var (a, b) = (Instant.FromMillisecondsSinceUnixEpoch(1_500_000_000_000), Instant.FromMillisecondsSinceUnixEpoch(1_500_000_060_000));
            var crop = new Region(0.25, 0.25, 0.5, 0.5);

            Task all;
            lock (StandIn(enhanced))
            {
                // The decoder answers nothing while it is locked: the rotate is taken first, the rest wait behind it.
                var requests = new[] { enhanced.VideoRotate(1, 270), enhanced.VideoStepForward(1, a), enhanced.VideoPlay(1, Recorded()), enhanced.VideoStepForward(1, b) }
                    .Concat(Enumerable.Range(1, 20).Select(i => enhanced.VideoModify(1, new Region(i, 2 * i, 100 + i, 50 + i), crop)));
                // All 24 requests are started while the lock is held, so they queue in the order
                // they were made.
                all = Task.WhenAll(requests.ToArray());
                Thread.Sleep(500);
            }

            // Once the lock is released, all queued requests finish within five seconds.
            Assert.Same(all, await Task.WhenAny(all, Task.Delay(5000)));
            // Although a play was queued between the two steps, the video ends paused at b.
            Assert.Equal((b.ToMillisSinceEpoch(), 0.0), (video.PlayState.Anchor, video.PlayState.Speed));
            // The region and crop match the last of the 20 modifies (i = 20): X 20, Y 40, width
            // 120, height 70.
            Assert.Equal((new System.Windows.Int32Rect(20, 40, 120, 70), new System.Windows.Rect(0.25, 0.25, 0.5, 0.5)), (video.Region, video.Crop.Value));
            Assert.Equal((20.0, crop), (info.Region.X, info.CropRegion));
            // The rotation taken before the others reaches both the decoder and the VideoInfo.
            Assert.Equal((270, 270), (video.Rotation, info.Rotation));
        }

        [Fact]
        public async Task DeleteAddAndTransition_ReplaceTheDecoderVideo_ForTheSameVideoInfo()
        {
            var local = _rig.Local;
            var info = await Play(local, 1, "rtsp://10.0.0.1/live", _receiver);
            var firstHandle = info.Handle;

            var recorded = Recorded();
            // Replaces the decoder video with a new URL and recorded playback. The new video sends
            // its own Out.
            await local.VideoDeleteAdd(1, recorded, "rtsp://10.0.0.9/other", null, null);
            await Eventually(() => _receiver.Count("Out") == 2, 3000);
            Assert.Same(info, local.GetVideoInfo(1));
            Assert.False(HasVideo(local, firstHandle));
            Assert.Equal(("rtsp://10.0.0.9/other", recorded.Anchor.ToMillisSinceEpoch()), (OnDecoder(local, 1).Url, OnDecoder(local, 1).PlayState.Anchor));

            var secondHandle = info.Handle;
            var added = false;
            var live = Live();
            // The callback has already run when VideoTransition completes, and the video gets yet
            // another handle.
            await local.VideoTransition(1, live, Task.CompletedTask, () => added = true);
            Assert.True(added);
            Assert.NotEqual(secondHandle, info.Handle);
            Assert.False(HasVideo(local, secondHandle));
            Assert.Same(live, info.RecoveryPlayParameter);
            // A live parameter reaches the decoder as a negative anchor.
            Assert.True(OnDecoder(local, 1).PlayState.Anchor < 0);
        }

        [Fact]
        public async Task Delete_RemovesTheVideo_EvenWhileItsAddIsStillQueued()
        {
            var local = _rig.Local;
            var info = await Play(local, 1, "rtsp://10.0.0.1/live", _receiver);
            await local.VideoDelete(1);
            Assert.Null(local.GetVideoInfo(1));
            Assert.False(HasVideo(local, info.Handle));
            // The removed VideoInfo is marked unrecoverable, so it is not brought back.
            Assert.Equal(StreamRecoveryState.Unrecoverable, info.RecoveryData.StreamRecoveryState);

            // Not awaited, so the delete is issued while the add may still be queued.
            var add = local.VideoAdd(2, "rtsp://10.0.0.2/never", null, null, new Region(0, 0, 10, 10), 7, Live(), false, new VideoConfiguration(), _receiver, null);
            var delete = local.VideoDelete(2);
            await Task.WhenAll(add, delete);
            var standIn = StandIn(local);
            lock (standIn)
            {
                Assert.DoesNotContain(standIn.Videos.Values, v => v.Url == "rtsp://10.0.0.2/never");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task RemoveAll_ClearsTheDecodersVideosAndLayers_UnlessItsConfigurationIsShared(bool shared)
        {
            await Play(_rig.Enhanced, 1, "rtsp://10.0.0.1/live", _receiver);
            await Play(_rig.Enhanced, 2, "rtsp://10.0.0.2/live", _receiver, layer: 8);
            // A process-wide setting. It is reset in finally so the other tests see the
            // shared-configuration case off.
            Settings.Default["ShareCfgMgr"] = shared;
            try
            {
                await _rig.Enhanced.RemoveAllVideoAndGraphics();
            }
            finally
            {
                Settings.Default["ShareCfgMgr"] = false;
            }

            var standIn = StandIn(_rig.Enhanced);
            lock (standIn)
            {
                // With a shared configuration, both videos and both layers (7 and 8) stay on the
                // decoder. Otherwise all are removed.
                Assert.Equal(shared ? (2, 2) : (0, 0), (standIn.Videos.Count, standIn.Layers.Count));
            }
        }

        [Fact]
        public async Task Quality_SwitchesTheDecoderBetweenPrimaryAndStepDown_AndPlaybackIsRestoredToPrimary()
        {
            var local = _rig.Local;
            var info = await Play(local, 1, "rtsp://10.0.0.1/live", _receiver, stepDown: "rtsp://10.0.0.1/low");
            var video = OnDecoder(local, 1);

            // Downgrading switches the decoder to low-framerate mode and marks the VideoInfo
            // downgraded.
            await local.VideoSetQuality(1, true);
            Assert.Equal((StartUpMode.MODE_LOW_FRAMERATE, true), (video.Mode, info.Downgraded));
            await local.VideoSetQuality(1, false);
            Assert.Equal(StartUpMode.MODE_NORMAL, video.Mode);
            await local.VideoSetQuality(1, true);
            // Switch to recorded playback while downgraded, then restore quality.
            await local.VideoPlay(1, Recorded());
            await local.VideoRestoreQuality(1);
            // The restore puts the decoder back in normal mode, while the VideoInfo still says
            // downgraded.
            Assert.Equal((StartUpMode.MODE_NORMAL, true), (video.Mode, info.Downgraded));
        }

        [Fact]
        public async Task Overlays_ReachTheEnhancedDecoder_AndAreKeptInTheVideoInfo()
        {
            var enhanced = _rig.Enhanced;
            var info = await Play(enhanced, 1, "rtsp://10.0.0.1/live", _receiver);
            var video = OnDecoder(enhanced, 1);

            await enhanced.VideoOverlay(1, false, true);
            await enhanced.ShowSimpleMotionOverlay(1, true);
            await enhanced.ShowAnalyticsDrawingDataOverlay(1, true);
            await enhanced.ShowLatencyMeasurementTool(1, true);
            await enhanced.ConfigureOnvifAnalyticsOverlays(1, true, null, true, false, true);
            await enhanced.EnableLiveTimestamp(1, true);
            await enhanced.NotifyPtzStartedOrStopped(1, true, Instant.FromMillisecondsSinceUnixEpoch(1234));

            Assert.Equal((false, 0.5f), (video.OverlayShown, video.OverlayOpacity));
            Assert.True(video.MotionOverlay && video.DrawingOverlay && video.LatencyMeasurement && video.LiveTimestamp && video.PtzMoving);
            Assert.Equal(new[] { true, false, true, false, false }, video.OnvifOverlays);
            Assert.True(info.ShowMotionDataOverlay && info.ShowAnalyticsDrawingDataOverlay && info.ShowLatencyMeasurementTool && info.ShowAdvancedAnalyticsCountingLineCounts);
            // EnableLiveTimestamp turns on the decoder's live timestamp but leaves
            // UseLiveLabelForTimestamp false. The first VideoOverlay argument leaves
            // IsOverlayVisible false.
            Assert.False(info.UseLiveLabelForTimestamp || info.IsOverlayVisible);
        }

        [Fact]
        public async Task DetailStatsCellAndTime_AreReadFromTheDecoder()
        {
            var local = _rig.Local;
            // A multicast group address and an 800x450 cell, so transport and resolution can be
            // told apart from the defaults.
            var info = await Play(local, 1, "rtsp://239.1.1.1/live", _receiver, region: new Region(0, 0, 800, 450));

            // UpdateVideoDetail fills the VideoInfo from the decoder: the 800x450 resolution, 30
            // fps, multicast transport with the group from the URL, and the H.264 encoding.
            await local.UpdateVideoDetail(1, CancellationToken.None);
            Assert.Equal((new System.Windows.Size(800, 450), 30f, Dranetia.Phoenix.DataTypes.Streaming.Transport.Multicast, "239.1.1.1"), (info.Resolution, info.FrameRate, info.Transport, info.MulticastGroup.ToString()));
            Assert.Equal((new Uri("rtsp://239.1.1.1/live"), Dranetia.Phoenix.DataTypes.Video.VideoEncoding.GenericRfc6184), (info.Url, info.Encoding));
            // The last frame time is within one second of now.
            Assert.True(Math.Abs((info.LastFrameTime - SystemClock.Instance.Now).Ticks) < TimeSpan.TicksPerSecond);

            var stats = (await local.GetVideoStats(1)).Value;
            Assert.Equal((0, 30f), (stats.StreamDownGraded, stats.Framerates.DecodedFramerate));
            // The call-up timing's add time is the same value the VideoInfo keeps. The first frame
            // comes after the player's start time.
            Assert.Equal(info.VideoAddTime, stats.CallupTiming.VideoAddCallTime);
            Assert.True(stats.CallupTiming.FirstFrameTime.Ticks > stats.CallupTiming.VxdStartTime.Ticks);
            Assert.Equal(800, (await local.VideoGetCellInfo(1)).Value.Size.Width);
            Assert.True(Math.Abs((await local.GetSystemTime() - SystemClock.Instance.Now).Ticks) < TimeSpan.TicksPerSecond);
        }

        [Theory]
        [InlineData(PipelineType.Fisheye, true)]
        [InlineData(PipelineType.Snowbird, false)]
        public async Task ElementControl_ReturnsTheDecodersAnswerToTheRequest(PipelineType pipeline, bool immersive)
        {
            await Play(_rig.Local, 1, "rtsp://10.0.0.1/live", _receiver, pipeline: pipeline);

            // Asks for divider values. The answer repeats the request id, and succeeds only for
            // the Fisheye pipeline.
            var response = await _rig.Local.VideoElementControl(1, Request.CreateBuilder().SetId("req-7").SetGetDividerValues(true).Build());

            Assert.Equal(("req-7", immersive), (response.Id, response.Result.Success));
            Assert.Equal(immersive, response.DividerValues != null);
            if (immersive)
            {
                // Set absolute coordinates for the bottom sub-cell, then read them back with a
                // separate request.
                var set = Request.CreateBuilder().SetId("set-9").SetSetAbsoluteCoords(libTucson.Iptz.Coordinates.CreateBuilder()
                    .SetX(270).SetY(-30).SetZ(0.5).SetSubCellID(SubCell.Bottom).Build()).Build();
                var get = Request.CreateBuilder().SetId("get-9")
                    .SetGetAbsoluteCoords(GetAbsoluteCoords.CreateBuilder().SetSubCellID(SubCell.Bottom).Build()).Build();

                Assert.True(new TucsonResponse(await _rig.Local.VideoElementControl(1, set)).Success);
                var read = new TucsonResponse(await _rig.Local.VideoElementControl(1, get));

                Assert.Equal(("get-9", true), (read.Id, read.Success));
                // The values read back, converted to Tucson coordinates, match the ones set.
                Assert.Equal(new Coordinates(270, -30, 0.5, SubCell.Bottom), read.Coords.ToTucsonCoordinates());
                var onDecoder = OnDecoder(_rig.Local, 1).Immersive.CoordinatesOf(CellID.BOTTOM);
                Assert.Equal((270.0, -30.0, 0.5), (onDecoder.X, onDecoder.Y, onDecoder.Z));
            }
        }

        [Fact]
        public async Task PlaybackController_PlaysThroughTheVideoHandler_AndWorksOutThePlaybackTime()
        {
            await Play(_rig.Local, 1, "file:///clips/a.mp4", _receiver, Recorded());
            var clock = new ManualClock();
            // DecoderVideoHandler routes the controller's Play to VideoPlay. ManualClock lets the
            // test move time by hand.
            var controller = new VideoPlaybackController(new DecoderVideoHandler(_rig.Local, 1).Handler, clock);
            var start = Instant.FromMillisecondsSinceUnixEpoch(1_600_000_000_000);

            await controller.Play(start, 2);
            Assert.Equal((1_600_000_000_000, 2.0), (OnDecoder(_rig.Local, 1).PlayState.Anchor, OnDecoder(_rig.Local, 1).PlayState.Speed));
            clock.Now += Duration.FromSeconds(5);
            // Five seconds of clock time at speed 2 is ten seconds of video, so the playback time
            // is start + 10 s.
            Assert.Equal(start + Duration.FromSeconds(10), controller.GetCurrentPlaybackTime());

            await controller.GoLive();
            Assert.True(controller.LastRequestedPlayParameter.IsLive() && OnDecoder(_rig.Local, 1).PlayState.Anchor < 0);
            // Live playback time is the clock's time minus 500 ms.
            Assert.Equal(clock.Now + new Duration(-TimeSpan.FromMilliseconds(500).Ticks), controller.GetCurrentPlaybackTime());
        }

        [Fact]
        public async Task Mistakes_ZeroSpeedUnknownVideoAndUnsupportedUri_AreRefused()
        {
            var local = _rig.Local;
            await Play(local, 1, "file:///clips/a.mp4", _receiver, Recorded());
            // A zero speed is refused by VideoPlay as it is called, before any task is returned.
            // That is why Record.Exception catches it without an await.
            Assert.IsType<ArgumentOutOfRangeException>(Record.Exception(() => { local.VideoPlay(1, Recorded(0, 0)); }));
            // This queue parameter, with 0 as its last argument and minimum instants, is refused
            // the same way.
            Assert.IsType<ArgumentOutOfRangeException>(Record.Exception(() => { local.VideoQueue(1, new PlayParameter(0, Instant.MinValue, Instant.MinValue, DecoderOperation.Playback, 0)); }));
            // Neither refused call reached the decoder, so the video still plays at speed 1.
            Assert.Equal(1.0, OnDecoder(local, 1).PlayState.Speed);

            // For an unknown id, pause and element control throw. Rotate and delete-add finish
            // without effect, and stats have no value.
            await Assert.ThrowsAsync<ArgumentException>(() => local.VideoPause(99));
            await Assert.ThrowsAsync<ArgumentException>(() => local.VideoElementControl(99, Request.CreateBuilder().SetId("x").Build()));
            await local.VideoRotate(99, 90);
            await local.VideoDeleteAdd(99, Live());
            Assert.False((await local.GetVideoStats(99)).HasValue);

            var count = StandIn(local).Videos.Count;
            await Assert.ThrowsAsync<NotSupportedException>(() => local.VideoAdd(2, "ftp://10.0.0.1/a", null, null, new Region(0, 0, 1, 1), 7, Live(), false, new VideoConfiguration(), _receiver, null));
            Assert.Equal(count, StandIn(local).Videos.Count);
        }
    }
}
