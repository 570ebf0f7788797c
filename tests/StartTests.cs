/*
 * Starts and stops the module the way a host does and checks the decoders and the saved
 * configuration. Host writes a configuration XML to a unique file, loads TucsonConfig from it and
 * deletes the file, so a file found later can only come from a save. It then wires DecoderFactory,
 * MonitorManager, a subscriber factory and TombstoneServer. StartAsync runs through
 * TestEnvironment.OnUiThread, and decoder state is read from the StandInDecoder found at each IP,
 * under a lock on it. Dispose stops the server unless the test already did, unregisters the
 * factory from the messenger and removes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.Interfaces.Streaming;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Models;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using Dranetia.Phoenix.UI.Tucson.Properties;
using Dranetia.Phoenix.UI.Tucson.Transport;
using GalaSoft.MvvmLight.Messaging;
using libTucson;
using libTucson.Device;
using libTucson.utils;
using Xunit;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// The module's start and stop as a host does them: TombstoneServer over the real DecoderFactory, TucsonConfig from a
    /// file, MonitorManager and the subscriber factory, against the stand-in decoders.
    /// </summary>
    public class StartTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps tests from reading each other's saved configuration.
        /// </summary>
        private readonly string _path = Path.Combine(TestEnvironment.DecoderFolder, $"start-{Guid.NewGuid():N}.config");
        private TucsonConfig _config;
        private DecoderFactory _factory;
        private VideoEventSubscriberFactory _subscribers;
        private TombstoneServer _server;
        /// <summary>
        /// Set by the test that calls Stop itself, so Dispose does not stop the server a second
        /// time.
        /// </summary>
        private bool _stopped;

        private static StandInDecoder At(string ip) => StandInDecoder.At(IPAddress.Parse(ip));

        /// <summary>Writes the configuration file, loads it, deletes the file (so only a save brings it back) and builds the host's classes.</summary>
        private void Host(string monitors, string orphans = "", bool fakeSubscribers = false)
        {
            // monitors and orphans go into the XML as written, so callers pass ready fragments
            // such as those built by Enhanced.
            File.WriteAllText(_path, $"<TucsonConfig VncPassword=\"vnc-pw\"><Monitors>{monitors}</Monitors>" +
                                     $"<OrphanedDecoders>{orphans}</OrphanedDecoders></TucsonConfig>");
            _config = new TucsonConfig(_path);
            File.Delete(_path);
            // Fake-interface mode uses the fake factory so that each decoder gets a
            // FakeVideoEventSubscriber, which that test asserts.
            _subscribers = fakeSubscribers
                ? new FakeVideoEventSubscriberFactory(new TimestampProvider(), new SchedulerFactory())
                : new VideoEventSubscriberFactory(new TimestampProvider(), new SchedulerFactory());
            _factory = new DecoderFactory(_config, new MonitorManager(), _subscribers, new DefaultDispatcher());
            _server = new TombstoneServer(_factory, _config);
        }

        /// <summary>
        /// One decoder-connected monitor at X 1920 with 1920x1080 bounds; a null ip leaves out the
        /// Decoder attribute entirely, which the failure test relies on.
        /// </summary>
        private static string Enhanced(int monitorId, string ip) =>
            $"<MonitorConfig ConnectionOption=\"Decoder\"{(ip == null ? "" : $" Decoder=\"{ip}\"")}>" +
            $"<Monitor Id=\"{monitorId}\" X=\"1920\" Y=\"0\" Width=\"1920\" Height=\"1080\" /></MonitorConfig>";

        [Fact]
        public async Task Start_ConnectsLocalAndEnhancedDecoders_DisconnectsOrphans_AndSavesConfiguration()
        {
            // One enhanced decoder owned by monitor 2, plus one orphaned decoder with no monitor.
            Host(Enhanced(2, "127.0.0.40"), "<MonitorConfig ConnectionOption=\"Decoder\" Decoder=\"127.0.0.41\" />");

            await TestEnvironment.OnUiThread(_server.StartAsync);

            Assert.True(_config.LocalDecoder.IsConnected);
            Assert.True(_config.LocalDecoder.Monitors.Single().IsPrimary);
            // Only the enhanced decoder is in Decoders: the local decoder is kept apart and the
            // orphan is not added.
            var decoder = Assert.Single(_config.Decoders).Value;
            Assert.Equal("127.0.0.40", decoder.IP);
            Assert.True(decoder.IsConnected);
            Assert.Equal(ConnectionState.Connected, _config.MonitorConfigurations.Single().ConnectionState);
            var enhanced = At("127.0.0.40");
            lock (enhanced)
            {
                // Once connected, the enhanced decoder is locked by this client, holds the
                // decoder's FTP password and has a desktop connection using the configured VNC
                // password.
                Assert.NotNull(enhanced.LockHolder);
                Assert.Equal(decoder.GetFtpPassword(), enhanced.FtpPassword);
                Assert.True(enhanced.DesktopConnected);
                Assert.Equal("vnc-pw", enhanced.DesktopPassword);
                Assert.NotNull(enhanced.SpinnerFrames);
            }

            var orphan = At("127.0.0.41");
            lock (orphan)
            {
                // The orphan is unlocked and its syslog records the unlock, so Start disconnected
                // it rather than skipping it.
                Assert.Null(orphan.LockHolder);
                Assert.False(orphan.DesktopConnected);
                Assert.Contains(orphan.Syslog, line => line.Contains("Unlocked by client port"));
            }

            // Host deleted the file, so loading it again proves StartAsync saved the
            // configuration, orphans included.
            var saved = new TucsonConfig(_path);
            Assert.Equal("vnc-pw", saved.VncPassword);
            var monitor = Assert.Single(saved.MonitorConfigurations);
            Assert.Equal((2, ConnectionOption.Decoder, "127.0.0.40", 1920), (monitor.Monitor.Id, monitor.ConnectionOption, monitor.DecoderAddress, monitor.Monitor.Bounds.Width));
            Assert.Equal("127.0.0.41", Assert.Single(saved.OrphanedDecoders).DecoderAddress);
        }

        [Fact]
        public async Task Start_InFakeInterfaceMode_GivesTheLocalDecoderTheFakeInterface()
        {
            // Settings.Default is shared by the whole process, so finally resets it to keep other
            // tests out of fake mode.
            Settings.Default["UseFakeTombstoneInterface"] = true;
            try
            {
                Host(Enhanced(2, "127.0.0.43"), fakeSubscribers: true);

                await TestEnvironment.OnUiThread(_server.StartAsync);

                Assert.IsType<FakeTombstoneInterface>(_config.LocalDecoder.GetTombstoneInterface());
                Assert.True(_config.LocalDecoder.IsConnected);
                Assert.IsType<FakeVideoEventSubscriber>(_subscribers.Get(_config.LocalDecoder));
                Assert.True(_config.Decoders[2].IsConnected);
                Assert.IsType<FakeVideoEventSubscriber>(_subscribers.Get(_config.Decoders[2]));
            }
            finally
            {
                Settings.Default["UseFakeTombstoneInterface"] = false;
            }
        }

        [Fact]
        public async Task Start_WithAnEnhancedDecoderWithoutAddress_FailsForIt_OthersStayConnected_AndSavesConfiguration()
        {
            // The first monitor has no decoder address and the second is valid.
            Host(Enhanced(2, null) + Enhanced(3, "127.0.0.44"));

            // The single failure arrives inside an AggregateException while the other decoder
            // still connects, so one bad decoder does not stop the rest.
            var error = await Assert.ThrowsAsync<AggregateException>(() => TestEnvironment.OnUiThread(_server.StartAsync));

            var failure = Assert.IsType<DecoderConnectionException>(Assert.Single(error.InnerExceptions));
            // The missing address shows up as a NullReferenceException wrapped in
            // DecoderConnectionException.
            Assert.IsType<NullReferenceException>(failure.InnerException);
            var configs = _config.MonitorConfigurations.ToList();
            Assert.Equal(ConnectionState.FailedConnection, configs[0].ConnectionState);
            Assert.Equal(ConnectionState.Connected, configs[1].ConnectionState);
            Assert.True(_config.LocalDecoder.IsConnected);
            Assert.Equal(3, Assert.Single(_config.Decoders).Key);
            // The failed monitor is still saved, so both configurations are in the file.
            Assert.Equal(2, new TucsonConfig(_path).MonitorConfigurations.Count());
        }

        [Fact]
        public async Task LocalDecoderConnection_DeletesStrayAudio_AndRestoresKnownAudioAfterAReboot()
        {
            Host("");
            // Another station adds an audio this module did not create; Start must remove it, so
            // the audio list ends up empty.
            using (var other = new OtherStation("127.0.0.1", Settings.Default.SysPort))
            {
                other.Connection.audioAdd("rtsp://stray/audio", new global::Common.PlayState(0, 0, 1), false);

                await TestEnvironment.OnUiThread(_server.StartAsync);
                await VideoRig.Eventually(() => AudioLocalModule.Audios().Count == 0, 3000);

                // Three audios covering RTSP, HLS and a recorded play state, added through the
                // module so it knows them.
                var models = new[] { new AudioModel("rtsp://camera-1/audio", ProtocolType.HTTP), new AudioModel("https://camera-2/audio.m3u8", ProtocolType.Hls),
                    new AudioModel("rtsp://nvr/clip", VideoRig.Recorded(), ProtocolType.HTTP) };
                foreach (var model in models)
                {
                    await _config.AudioDecoder.AudioAdd(model);
                }
                var old = models.Select(m => m.Handle).ToList();
                // Reboots the local decoder over the other station's connection; the module must
                // add each known audio again under a new handle.
                other.Connection.Reboot();

                // Passes when every model plays under a handle not seen before and Audios().Keys
                // hold exactly those handles in ascending order.
                await VideoRig.Eventually(() => models.All(m => m.IsPlaying && !old.Contains(m.Handle)) &&
                    AudioLocalModule.Audios().Keys.SequenceEqual(models.Select(m => m.Handle).OrderBy(h => h)), 5000);
            }
        }

        [Fact]
        public async Task Stop_ReleasesEveryDecoder()
        {
            Host(Enhanced(2, "127.0.0.42"));
            await TestEnvironment.OnUiThread(_server.StartAsync);
            // Both interfaces are fetched before Stop so they can still be queried afterwards.
            var local = _config.LocalDecoder.GetTombstoneInterface();
            var remote = _config.Decoders[2].GetTombstoneInterface();

            // Stop must release the lock on the enhanced decoder and leave both interfaces
            // reporting STATUS_TCN_DISCONNECTED.
            _server.Stop();
            _stopped = true;

            lock (At("127.0.0.42"))
            {
                Assert.Null(At("127.0.0.42").LockHolder);
            }
            var status = new TombstoneStatus();
            Assert.Equal(Status.STATUS_TCN_DISCONNECTED, remote.getStatus(ref status));
            Assert.Equal(Status.STATUS_TCN_DISCONNECTED, local.getStatus(ref status));
        }

        public void Dispose()
        {
            // _factory stays null when Host never ran, and then there is nothing to stop or
            // unregister.
            if (_factory != null)
            {
                // Stop leaves the factory's NTP registration: end it here.
                if (!_stopped)
                {
                    _server.Stop();
                }
                // Messenger.Default is shared by the process, so the factory's registrations would
                // otherwise outlive the test.
                Messenger.Default.Unregister(_factory);
            }
            // Removes the file saved by StartAsync; File.Delete does not throw when no file
            // exists.
            File.Delete(_path);
        }
    }
}
