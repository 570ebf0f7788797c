using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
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

        /// <summary>
        /// Builds the expected map in the same shape as Audios(), a SortedDictionary keyed by
        /// handle, so Assert.Equal does not depend on the order the models are passed. Two models
        /// with the same handle would make Add throw.
        /// </summary>
        private static SortedDictionary<uint, string> Playing(params AudioModel[] models)
        {
            var expected = new SortedDictionary<uint, string>();
            Array.ForEach(models, m => expected.Add(m.Handle, m.Uri));
            return expected;
        }

        /// <summary>
        /// xUnit disposes each test instance while the fixture lives on. Clearing _knownAudio as
        /// well as the decoder keeps a later RestoreAudio from re-adding models of an earlier test.
        /// </summary>
        public void Dispose()
        {
            Audio.RemoveAllAudio().Wait(5000);
            Audio._knownAudio.Clear();
        }

        [Fact]
        public void AddDeleteAndDeleteAddReachTheDecoder()
        {
            var live = NewModel("camera-1");
            var hls = NewModel("camera-2", ProtocolType.Hls);
            Ran(Audio.AudioAdd(live));
            Ran(Audio.AudioAdd(hls));
            Assert.Equal(Playing(live, hls), Audios());
            lock (StandIn)
            {
                // Live RTSP audio may use UDP; HLS is asked to use TCP.
                Assert.False(StandIn.Audios[live.Handle].ForceTcp);
                Assert.True(StandIn.Audios[hls.Handle].ForceTcp);
            }

            // The old handle is kept to prove that DeleteAdd replaced the decoder process rather
            // than leaving the same one playing.
            var first = live.Handle;
            Ran(Audio.DeleteAdd(live, null));
            Assert.NotEqual(first, live.Handle);
            Assert.Equal(Playing(live, hls), Audios());

            Ran(Audio.AudioDelete(live));
            Assert.False(live.IsPlaying);
            Assert.Equal(Playing(hls), Audios());
        }

        [Fact]
        public void RemoveAllEndsEveryAudioAndForgetsIt()
        {
            Ran(Audio.AudioAdd(NewModel("camera-1")));
            Ran(Audio.AudioAdd(NewModel("camera-2")));
            Ran(Audio.RemoveAllAudio());
            Assert.Empty(Audios());

            Ran(Audio.RestoreAudio());
            Assert.Empty(Audios());

            // The decoder has already lost the audio: it is forgotten all the same.
            var lost = NewModel("camera-3");
            Ran(Audio.AudioAdd(lost));
            // Deletes on the connection, behind the AudioDecoder's back. RemoveAllAudio must then
            // cope with audio the decoder no longer has, and RestoreAudio must not bring it back.
            _module.Tombstone.audioDelete(lost.Handle);
            Ran(Audio.RemoveAllAudio());
            Ran(Audio.RestoreAudio());
            Assert.Empty(Audios());
        }

        [Fact]
        public async Task Reconnect_KeepsAudioTheDecoderPlays_ReaddsLostAudio_AndDeletesStrayAudio()
        {
            var lost = NewModel("camera-1");
            var kept = NewModel("camera-2");
            Ran(Audio.AudioAdd(lost));
            Ran(Audio.AudioAdd(kept));
            var (lostHandle, keptHandle) = (lost.Handle, kept.Handle);
            // The first audio disappears from the decoder only, and a stray audio appears that the
            // AudioDecoder never added.
            _module.Tombstone.audioDelete(lostHandle);
            _module.Tombstone.audioAdd("rtsp://stray/audio", new global::Common.PlayState(0, 0, 1), false);

            // Simulates a reconnect. The wait ends once the lost model has a new handle and
            // exactly two audios remain, which means the stray audio was deleted.
            _module.Events.OnConnected(IPAddress.Loopback, 0);
            await VideoRig.Eventually(() => lost.Handle != lostHandle && Audios().Count == 2, 3000);
            // An unchanged handle shows the audio the decoder still played was kept, not deleted
            // and added again.
            Assert.Equal(keptHandle, kept.Handle);
            Assert.Equal(Playing(lost, kept), Audios());
        }

        [Fact]
        public async Task NetworkErrorIsRecoveredAfterTheDelay()
        {
            var model = NewModel("camera-1");
            Ran(Audio.AudioAdd(model));
            var old = model.Handle;
            var watch = Stopwatch.StartNew();

            _module.Events.OnAudioEvent("network down", AudioEvent.AUDIO_EVENT_NETWORK_ERROR, old);
            // The model stops playing at once on the network error. Recovery must then take at
            // least 1000 ms and at most 5000 ms.
            Assert.False(model.IsPlaying);
            await VideoRig.Eventually(() => model.IsPlaying && model.Handle != old, 5000);
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
            Assert.Equal(Playing(model), Audios());
        }

        /// <summary>
        /// Recovery from VXD_ERROR_EOF is checked in two cases: the decoder still runs the old
        /// handle, or it has already dropped it. In both cases only the new handle may remain.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task StoppedPlayingErrorIsRecovered(bool decoderDroppedIt)
        {
            var model = NewModel("camera-1");
            Ran(Audio.AudioAdd(model));
            var old = model.Handle;
            if (decoderDroppedIt)
            {
                _module.Tombstone.audioDelete(old);
            }

            _module.Events.OnVxdError("end of stream", VxdError.VXD_ERROR_EOF, old);
            await VideoRig.Eventually(() => model.IsPlaying && model.Handle != old, 5000);
            Assert.Equal(Playing(model), Audios());
        }
    }
}
