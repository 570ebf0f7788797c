using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Dranetia.Phoenix.Interfaces.Streaming;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Models;
using libTucson.utils;
using Xunit;
using static Dranetia.Phoenix.UI.Tucson.Tests.AudioLocalModule;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>The local decoder's audio, through the AudioDecoder and the event handler that AddLocalDecoder set up.</summary>
    public class AudioTests : IClassFixture<AudioLocalModule>, IDisposable
    {
        private readonly AudioLocalModule _module;

        public AudioTests(AudioLocalModule module)
        {
            _module = module;
        }

        private AudioDecoder Audio => _module.Config.AudioDecoder;

        private static AudioModel NewModel(string name, ProtocolType protocol = ProtocolType.HTTP) =>
            new AudioModel($"rtsp://{name}/audio", protocol);

        private static SortedDictionary<uint, string> Playing(params AudioModel[] models)
        {
            var expected = new SortedDictionary<uint, string>();
            Array.ForEach(models, m => expected.Add(m.Handle, m.Uri));
            return expected;
        }

        public void Dispose()
        {
            Audio.RemoveAllAudio().Wait(5000);
            Audio._knownAudio.Clear();
        }

        [Fact(Timeout = 10000)]
        public async Task AddDeleteAndDeleteAddReachTheDecoder()
        {
            var live = NewModel("camera-1");
            var hls = NewModel("camera-2", ProtocolType.Hls);
            await Audio.AudioAdd(live);
            await Audio.AudioAdd(hls);
            Assert.Equal(Playing(live, hls), Audios());
            lock (StandIn)
            {
                // Live RTSP audio may use UDP; HLS is asked to use TCP.
                Assert.False(StandIn.Audios[live.Handle].ForceTcp);
                Assert.True(StandIn.Audios[hls.Handle].ForceTcp);
            }

            var first = live.Handle;
            await Audio.DeleteAdd(live, null);
            Assert.NotEqual(first, live.Handle);
            Assert.Equal(Playing(live, hls), Audios());

            await Audio.AudioDelete(live);
            Assert.False(live.IsPlaying);
            Assert.Equal(Playing(hls), Audios());
        }

        [Fact(Timeout = 10000)]
        public async Task RemoveAllEndsEveryAudioAndForgetsIt()
        {
            await Audio.AudioAdd(NewModel("camera-1"));
            await Audio.AudioAdd(NewModel("camera-2"));
            await Audio.RemoveAllAudio();
            Assert.Empty(Audios());

            await Audio.RestoreAudio();
            Assert.Empty(Audios());
        }

        [Fact(Timeout = 10000)]
        public async Task RestoreAddsAgainOnlyWhatTheDecoderLost()
        {
            var lost = NewModel("camera-1");
            var kept = NewModel("camera-2");
            await Audio.AudioAdd(lost);
            await Audio.AudioAdd(kept);
            var keptHandle = kept.Handle;
            _module.Tombstone.audioDelete(lost.Handle);

            await Audio.RestoreAudio();
            Assert.Equal(keptHandle, kept.Handle);
            Assert.Equal(Playing(lost, kept), Audios());
        }

        [Fact(Timeout = 10000)]
        public async Task AudioTheDecoderPlaysForNoOneIsDeleted()
        {
            var known = NewModel("camera-1");
            await Audio.AudioAdd(known);
            _module.Tombstone.audioAdd("rtsp://stray/audio", new global::Common.PlayState(0, 0, 1), false);

            await Audio.DeleteUnknownAudio();
            Assert.Equal(Playing(known), Audios());
        }

        [Fact(Timeout = 10000)]
        public async Task NetworkErrorIsRecoveredAfterTheDelay()
        {
            var model = NewModel("camera-1");
            await Audio.AudioAdd(model);
            var old = model.Handle;
            var watch = Stopwatch.StartNew();

            _module.Events.OnAudioEvent("network down", AudioEvent.AUDIO_EVENT_NETWORK_ERROR, old);
            Assert.False(model.IsPlaying);
            Eventually(() => model.IsPlaying && model.Handle != old);
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
            Assert.Equal(Playing(model), Audios());
        }

        [Theory(Timeout = 10000)]
        [InlineData(false)]
        [InlineData(true)]
        public async Task StoppedPlayingErrorIsRecovered(bool decoderDroppedIt)
        {
            var model = NewModel("camera-1");
            await Audio.AudioAdd(model);
            var old = model.Handle;
            if (decoderDroppedIt)
            {
                _module.Tombstone.audioDelete(old);
            }

            _module.Events.OnVxdError("end of stream", VxdError.VXD_ERROR_EOF, old);
            Eventually(() => model.IsPlaying && model.Handle != old);
            Assert.Equal(Playing(model), Audios());
        }
    }
}
