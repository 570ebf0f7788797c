using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.Interfaces.Devices;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Dranetia.Phoenix.UI.Tucson.Transport;
using GalaSoft.MvvmLight.Messaging;
using libTucson;
using libTucson.Device;
using libTucson.utils;
using NodaTime;
using Xunit;
using Monitor = Dranetia.Phoenix.UI.Tucson.Core.Configuration.Monitor;
using Region = Dranetia.Phoenix.UI.Tucson.Transport.Region;
using StreamError = Dranetia.Phoenix.DataTypes.Streaming.StreamError;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>A video tile's receivers: records, in order, what the module tells it.</summary>
    public sealed class RecordingReceiver : IReceiveStreamMessages, IVideoCellChangeReceiver
    {
        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<BasicStreamErrorMessage> Errors { get; } = new ConcurrentQueue<BasicStreamErrorMessage>();
        public bool Valid { get; set; } = true;
        public int Count(string call) => Calls.Count(c => c == call);

        public bool IsValidMessageRecipient(int videoId) => Valid;
        public Task OnError(BasicStreamErrorMessage message)
        {
            Errors.Enqueue(message);
            Calls.Enqueue("Error " + message.StreamError);
            return Task.CompletedTask;
        }
        public void OnOut() => Calls.Enqueue("Out");
        public void OnWarning(StreamError warning, VideoInfo info, DecoderBase decoder) => Calls.Enqueue("Warning " + warning);
        public void OnWarningCleared() => Calls.Enqueue("WarningCleared");
        public void OnDegraded(VideoDegradedMessage message) => Calls.Enqueue("Degraded " + message.Quality);
        public void OnVideoCellChange(double aspectRatio) => Calls.Enqueue("AspectRatio " + aspectRatio.ToString("0.00", CultureInfo.InvariantCulture));
        public void OnRebufferingStarted(Instant time) => Calls.Enqueue("Rebuffering " + time.Ticks / TimeSpan.TicksPerMillisecond);
        public void OnBufferingPercentChange(int percentFull) => Calls.Enqueue("Buffering " + percentFull);
        public void OnLineCountersChanged(List<string> changedCounterIds) => Calls.Enqueue("LineCounters " + string.Join(",", changedCounterIds));
        public void OnChange(VideoCellChange change) => Calls.Enqueue($"Cell {change.Size.Width}x{change.Size.Height}");
    }

    public sealed class ManualClock : IClock
    {
        public Instant Now { get; set; } = SystemClock.Instance.Now;
    }

    /// <summary>
    /// The client's video handler of one video on a decoder, as VideoPlaybackController uses it: Play goes to VideoPlay,
    /// LastRequestedPlayParameter is the parameter the decoder keeps for the video; other calls throw. A transparent
    /// proxy, as IVideoHandler has members with WPF types.
    /// </summary>
    public sealed class DecoderVideoHandler : RealProxy
    {
        private readonly DecoderBase _decoder;
        private readonly int _videoId;

        public DecoderVideoHandler(DecoderBase decoder, int videoId) : base(typeof(IVideoHandler))
        {
            _decoder = decoder;
            _videoId = videoId;
        }

        public IVideoHandler Handler => (IVideoHandler)GetTransparentProxy();

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var result = call.MethodName == "Play" ? _decoder.VideoPlay(_videoId, (PlayParameter)call.Args[0])
                : call.MethodName == "get_LastRequestedPlayParameter" ? (object)_decoder.GetVideoInfo(_videoId).RecoveryPlayParameter
                : throw new NotSupportedException(call.MethodName);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>
    /// A video tile that has no controller at the moment. (ITucsonController has a WPF-typed event, so no object of it
    /// can be made under Mono.)
    /// </summary>
    public sealed class TileWithoutController : IHaveTucsonController
    {
        public ITucsonController TucsonController => null;
    }

    /// <summary>The workstation's screens side by side, the first one primary.</summary>
    public sealed class Screens : IMonitorManager
    {
        private readonly int _count;

        public Screens(int count = 1)
        {
            _count = count;
        }

        public IEnumerable<Monitor> Monitors => Enumerable.Range(1, _count)
            .Select(i => new Monitor { Id = i, IsPrimary = i == 1, Bounds = new Rectangle((i - 1) * 1920, 0, 1920, 1080) });
    }

    /// <summary>Another station's connection to a decoder, through its own libTucson API; ended on Dispose.</summary>
    public sealed class OtherStation : IDisposable
    {
        private readonly libTucson.Tucson _api = new libTucson.Tucson(null, null);

        public OtherStation(string address, int port = 43241)
        {
            Connection = _api.AddTombstone(new IPEndPoint(IPAddress.Parse(address), port), null);
            Connection.connectReq();
        }

        public TombstoneInterface Connection { get; }

        public void Dispose() => _api.Destruct();
    }

    /// <summary>
    /// The module as its host wires it: a DecoderFactory (or NoEnhancedDecoderFactory) with a real
    /// VideoEventSubscriberFactory (or the fake one), the local decoder (127.0.0.1) and optionally an enhanced decoder,
    /// against the stand-in decoders.
    /// </summary>
    public sealed class VideoRig
    {
        private MonitorConfig _enhancedConfig;

        public TucsonConfig Config { get; private set; }
        public TimestampProvider Timestamps { get; } = new TimestampProvider();
        public VideoEventSubscriberFactory Subscribers { get; private set; }
        public DecoderFactory Factory { get; private set; }
        public DecoderBase Local { get; private set; }
        public Decoders.Decoder Enhanced { get; private set; }

        public static async Task<VideoRig> StartAsync(string enhancedAddress = null, bool fakeSubscribers = false, bool noEnhanced = false)
        {
            var rig = new VideoRig { Config = new TucsonConfig(Path.Combine(TestEnvironment.DecoderFolder, Guid.NewGuid() + ".config")) };
            rig.Subscribers = fakeSubscribers ? new FakeVideoEventSubscriberFactory(rig.Timestamps, new SchedulerFactory())
                : new VideoEventSubscriberFactory(rig.Timestamps, new SchedulerFactory());
            rig.Factory = noEnhanced ? new NoEnhancedDecoderFactory(rig.Config, new Screens(), rig.Subscribers, new DefaultDispatcher())
                : new DecoderFactory(rig.Config, new Screens(), rig.Subscribers, new DefaultDispatcher());
            rig.Local = await rig.Factory.AddLocalDecoder();
            if (enhancedAddress != null)
            {
                var monitor = new Monitor { Id = 60, Bounds = new Rectangle(1920, 0, 1920, 1080) };
                rig._enhancedConfig = new MonitorConfig(monitor, ConnectionOption.Decoder, enhancedAddress);
                await rig.Factory.AddDecoder(rig._enhancedConfig);
                rig.Enhanced = rig.Config.Decoders[60];
            }

            return rig;
        }

        /// <summary>
        /// Removes this rig's videos, audio, exports and decoders (the local decoder is shared) and the factory's
        /// registrations.
        /// </summary>
        public async Task StopAsync()
        {
            await Local.RemoveAllVideoAndGraphics();
            if (Enhanced != null)
            {
                await Enhanced.RemoveAllVideoAndGraphics();
                await Factory.RemoveDecoder(_enhancedConfig);
            }

            // Factory.Dispose starts these without waiting and then ends the connection.
            await Task.WhenAny(Config.AudioDecoder.RemoveAllAudio(), Task.Delay(5000));
            Config.ExportDecoder.Dispose();
            Factory.Dispose();
            Messenger.Default.Unregister(Factory);
            Timestamps.Dispose();
        }

        /// <summary>The decoder's events as the stand-in raises them: the subscriber registered for it.</summary>
        public TombstoneEventInterface Events(DecoderBase decoder) => (TombstoneEventInterface)Subscribers.Get(decoder);

        public static StandInDecoder StandIn(DecoderBase decoder) => StandInDecoder.At(IPAddress.Parse(decoder.IP));

        /// <summary>The stand-in decoder's video of the module's video (null when the decoder has none).</summary>
        public static StandInVideo OnDecoder(DecoderBase decoder, int videoId)
        {
            var info = decoder.GetVideoInfo(videoId);
            var standIn = StandIn(decoder);
            lock (standIn)
            {
                return info != null && standIn.Videos.TryGetValue(info.Handle, out var video) ? video : null;
            }
        }

        public static PlayParameter Live() => PlayParameter.CreateLivePlayParameter(TimeSpan.FromMilliseconds(500));

        /// <summary>Recorded playback at speed 1 that shows, now, the time <paramref name="behind"/> seconds ago.</summary>
        public static PlayParameter Recorded(int behind = 3600, double speed = 1)
        {
            var now = SystemClock.Instance.Now;
            return new PlayParameter(speed, now + Duration.FromSeconds(-behind), now, DecoderOperation.Playback, 1);
        }

        public static bool HasVideo(DecoderBase decoder, uint handle)
        {
            var standIn = StandIn(decoder);
            lock (standIn)
            {
                return standIn.Videos.ContainsKey(handle);
            }
        }

        /// <summary>Adds a video and waits for its first frame and the cell event after it.</summary>
        public static async Task<VideoInfo> Play(DecoderBase decoder, int id, string uri, RecordingReceiver receiver, PlayParameter play = null,
            PipelineType pipeline = PipelineType.Snowbird, int layer = 7, string stepDown = null, bool downgraded = false, Region region = null)
        {
            var cells = receiver.Calls.Count(c => c.StartsWith("AspectRatio"));
            await decoder.VideoAdd(id, uri, stepDown, null, region ?? new Region(0, 0, 640, 360), layer, play ?? Live(), downgraded,
                new VideoConfiguration { PipelineType = pipeline, ProtocolType = Interfaces.Streaming.ProtocolType.Hls }, receiver, receiver);
            await Eventually(() => decoder.GetVideoInfo(id)?.IsPlaying == true && receiver.Calls.Count(c => c.StartsWith("AspectRatio")) > cells, 3000);
            return decoder.GetVideoInfo(id);
        }

        /// <summary>Waits until <paramref name="condition"/> holds (events come from other threads).</summary>
        public static async Task Eventually(Func<bool> condition, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < end)
            {
                await Task.Delay(20);
            }

            Assert.True(condition(), "The condition did not hold in time.");
        }
    }
}
