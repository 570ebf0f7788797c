using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using GalaSoft.MvvmLight.Messaging;
using libTucson.Device;
using libTucson.utils;
using Xunit;
using Region = Dranetia.Phoenix.UI.Tucson.Transport.Region;
using Monitor = Dranetia.Phoenix.UI.Tucson.Core.Configuration.Monitor;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// Enhanced decoders through DecoderFactory against the stand-in decoders at 127.0.0.50 - 59.
    /// </summary>
    public class EnhancedDecoderTests : IDisposable
    {
        private TucsonConfig _config;
        private DecoderFactory _factory;

        public void Dispose()
        {
            // _factory is null when a test failed before Start ran.
            if (_factory != null)
            {
                _factory.Dispose();
                Messenger.Default.Unregister(_factory);
            }
        }

        /// <summary>
        /// A second station leaves a graphic layer on the decoder first. The empty Layers
        /// afterwards shows that the setup cleared it. Monitor 2 is added to the local decoder's
        /// monitors before AddDecoder, yet the local decoder ends up not connected to it.
        /// </summary>
        [Fact]
        public async Task AddDecoder_ConnectsLocksAndSetsUpTheDecoder()
        {
            var decoder = StandIn(50);
            using (var leftover = new OtherStation(Ip(50)))
            {
                uint layer = 0;
                // The layer handle written back by layerAdd is not needed; only the layer left on
                // the decoder matters.
                leftover.Connection.layerAdd(0, 0, 10, 10, ref layer);
                Start(Enhanced(2, 50));
                var local = await _factory.AddLocalDecoder();
                var config = _config.MonitorConfigurations.Single();
                local.Monitors.Add(config.Monitor);

                await _factory.AddDecoder(config);

                var added = _config.Decoders[2];
                Assert.Equal(ConnectionState.Connected, config.ConnectionState);
                Assert.True(added.IsConnected);
                Assert.True(_factory.IsDecoderConnected(2));
                Assert.False(local.IsConnectedToMonitor(2));
                lock (decoder)
                {
                    Assert.Same(added.GetTombstoneInterface(), decoder.LockHolder);
                    Assert.Equal(added.GetFtpPassword(), decoder.FtpPassword);
                    Assert.Equal(decoder.Version, added.FirmwareVersion.ToString());
                    Assert.True(decoder.DesktopConnected);
                    // Matches the VncPassword that Start writes into every config.
                    Assert.Equal("vnc", decoder.DesktopPassword);
                    Assert.NotNull(decoder.SpinnerFrames);
                    Assert.Empty(decoder.Layers);
                }
            }
        }

        /// <summary>
        /// When another station holds the lock, AddDecoder throws DecoderConnectionException with
        /// DecoderLockException inside. The decoder stays locked by that station, and its
        /// FtpPassword stays null, which shows setup stopped before setting the FTP password.
        /// </summary>
        [Fact]
        public async Task AddDecoder_LockedByAnotherStation_FailsAndStopsTheSetup()
        {
            using (var other = new OtherStation(Ip(51)))
            {
                Assert.Equal(Status.SUCCESS, other.Connection.Lock());
                Start(Enhanced(2, 51));
                var config = _config.MonitorConfigurations.Single();

                var e = await Assert.ThrowsAsync<DecoderConnectionException>(() => _factory.AddDecoder(config));

                Assert.IsType<DecoderLockException>(e.InnerException);
                Assert.Equal(ConnectionState.FailedConnection, config.ConnectionState);
                Assert.Empty(_config.Decoders);
                Assert.Same(other.Connection, StandIn(51).LockHolder);
                Assert.Null(StandIn(51).FtpPassword);
            }
        }

        [Fact]
        public async Task RemoveAndDisconnect_UnlockAndReleaseTheDecoders()
        {
            Start(Enhanced(2, 52) + Enhanced(3, 53));
            var configs = _config.MonitorConfigurations.ToList();
            // Both decoders are added concurrently on the UI thread. The two configs are then
            // taken down by the two different paths: RemoveDecoder with the desktop and
            // DisconnectDecoder.
            await TestEnvironment.OnUiThread(() => Task.WhenAll(configs.Select(_factory.AddDecoder)));
            var connections = _config.Decoders.Values.Select(d => d.GetTombstoneInterface()).ToList();

            await _factory.RemoveDecoder(configs[0], disconnectDesktop: true);
            await _factory.DisconnectDecoder(configs[1]);

            Assert.Empty(_config.Decoders);
            // Lock returning DISCONNECTED on every former connection proves the factory closed
            // them, not just unlocked them.
            Assert.All(connections, c => Assert.Equal(Status.DISCONNECTED, c.Lock()));
            Assert.False(_factory.IsDecoderConnected(2) || _factory.IsDecoderConnected(3));
            AssertReleased(52, 53);
        }

        [Fact]
        public async Task DisconnectDecoder_OrphanedDecoders_AreSetUpThenReleased()
        {
            // A null monitors argument gives an empty Monitors element, so the config names no
            // decoder.
            Start(null);
            // These configs belong to no config file. DisconnectDecoder still sets each decoder
            // up, which is why FtpPassword is set, and then releases it.
            var orphans = new[] { 54, 55 }.Select(n => new MonitorConfig(new Monitor(), ConnectionOption.Decoder, Ip(n))).ToList();

            await TestEnvironment.OnUiThread(() => Task.WhenAll(orphans.Select(_factory.DisconnectDecoder)));

            Assert.Empty(_config.Decoders);
            AssertReleased(54, 55);
            Assert.All(new[] { 54, 55 }, n => Assert.NotNull(StandIn(n).FtpPassword));
        }

        [Fact]
        public async Task RebootAndRestoreDefaults_ReachTheDecoder()
        {
            var decoder = StandIn(56);
            Start(Enhanced(2, 56));
            var config = _config.MonitorConfigurations.Single();
            await _factory.AddDecoder(config);
            // Reboots are counted from the syslog lines ending in "Rebooting", so the assertion
            // needs exactly one more after RebootDecoder.
            var reboots = Count(decoder, "Rebooting");

            await _factory.RebootDecoder(config);

            Assert.Equal(reboots + 1, Count(decoder, "Rebooting"));
            Assert.True(_config.Decoders[2].IsConnected);
            Assert.True(decoder.IsUp);
            // The reboot lost the spinner frames; the decoder sends them again.
            await VideoRig.Eventually(() => decoder.SpinnerFrames != null, 5000);

            // After RestoreDecoderDefaults, the FTP password, the desktop connection and the
            // spinner frames are all gone from the decoder.
            await _factory.RestoreDecoderDefaults(config);

            Assert.Null(decoder.FtpPassword);
            Assert.False(decoder.DesktopConnected);
            Assert.Null(decoder.SpinnerFrames);
        }

        /// <summary>
        /// Removing every enhanced decoder turns each config into Direct and Connected, with its
        /// monitor moved to the local decoder. IsDecoderConnected(2) is still true because monitor
        /// 2 is now served locally.
        /// </summary>
        [Fact]
        public async Task RemoveAllEnhancedDecoders_PutsTheirMonitorsOnTheLocalDecoder()
        {
            Start(Enhanced(2, 57) + Enhanced(3, 58));
            var local = await _factory.AddLocalDecoder();
            var configs = _config.MonitorConfigurations.ToList();
            await TestEnvironment.OnUiThread(() => Task.WhenAll(configs.Select(_factory.AddDecoder)));

            await TestEnvironment.OnUiThread(_factory.RemoveAllEnhancedDecoders);

            Assert.Empty(_config.Decoders);
            Assert.All(configs, c => Assert.Equal((ConnectionOption.Direct, ConnectionState.Connected), (c.ConnectionOption, c.ConnectionState)));
            Assert.True(local.IsConnectedToMonitor(2) && local.IsConnectedToMonitor(3));
            Assert.True(_factory.IsDecoderConnected(2));
            AssertReleased(57, 58);
        }

        [Fact]
        public async Task NtpChange_ReachesEachDecoder()
        {
            Start(Enhanced(2, 57) + Enhanced(3, 58));
            await TestEnvironment.OnUiThread(() => Task.WhenAll(_config.MonitorConfigurations.Select(_factory.AddDecoder)));

            // The message names two servers. Each decoder must end with ["ntp1.test", "ntp2.test",
            // ""], so the list is split, trimmed and padded to three with an empty server. The
            // time zone is set to the local one.
            Messenger.Default.Send(new NtpChangedMessage("ntp1.test, ntp2.test"));

            foreach (var decoder in new[] { StandIn(57), StandIn(58) })
            {
                // Waiting on the second server and the time zone together avoids asserting while
                // the decoder is half updated.
                await VideoRig.Eventually(() => decoder.NtpServers[1] == "ntp2.test" && decoder.TimeZone == TimeZoneInfo.Local.Id, 5000);
                Assert.Equal(new[] { "ntp1.test", "ntp2.test", "" }, decoder.NtpServers);
            }
        }

        [Fact]
        public async Task VideoAddError_ReachesTheVideosReceiver()
        {
            Start(Enhanced(2, 56));
            await _factory.AddDecoder(_config.MonitorConfigurations.Single());
            var decoder = _config.Decoders[2];
            var receiver = new RecordingReceiver();
            await AddVideo(decoder, 1, receiver);
            // The decoder ends the session without telling: the next add is refused.
            StandIn(56).LockHolder.disconnectReq();

            await AddVideo(decoder, 2, receiver);

            // The refusal arrives asynchronously as a StreamStartupErrorMessage carrying the id of
            // the second video, 2.
            await VideoRig.Eventually(() => !receiver.Errors.IsEmpty, 5000);
            var message = receiver.Errors.First();
            Assert.IsType<StreamStartupErrorMessage>(message);
            Assert.Equal(2, message.StreamId);
        }

        /// <summary>
        /// With NoEnhancedDecoderFactory, AddDecoder and DisconnectDecoder never create an enhanced
        /// decoder: the config stays NotConnected, and the local decoder keeps monitors 1, 2 and 3.
        /// The export decoder is still the ExportDecoder.
        /// </summary>
        [Fact]
        public async Task NoEnhancedDecoderFactory_KeepsEveryMonitorOnTheLocalDecoder()
        {
            Start(Enhanced(2, 59), noEnhanced: true);
            var config = _config.MonitorConfigurations.Single();

            var local = await _factory.AddLocalDecoder();
            await _factory.AddDecoder(config);
            await _factory.DisconnectDecoder(config);

            Assert.Empty(_config.Decoders);
            Assert.Equal(ConnectionState.NotConnected, config.ConnectionState);
            Assert.Equal(new[] { 1, 2, 3 }, local.Monitors.Select(m => m.Id).OrderBy(i => i));
            Assert.IsType<ExportDecoder>(_config.ExportDecoder);
        }

        private void Start(string monitors, bool noEnhanced = false)
        {
            // A new file name per call, a Guid in N format, keeps tests from reading each other's
            // config.
            var path = Path.Combine(TestEnvironment.DecoderFolder, Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(path, $"<TucsonConfig VncPassword=\"vnc\"><Monitors>{monitors}</Monitors></TucsonConfig>");
            _config = new TucsonConfig(path);
            var subscribers = new VideoEventSubscriberFactory(new TimestampProvider(), new SchedulerFactory());
            _factory = noEnhanced
                ? new NoEnhancedDecoderFactory(_config, new Screens(3), subscribers, new DefaultDispatcher())
                : new DecoderFactory(_config, new Screens(3), subscribers, new DefaultDispatcher());
        }

        private static string Ip(int n) => "127.0.0." + n;

        /// <summary>
        /// Enhanced(2, 50) gives monitor 2 at 1920x1080 on decoder 127.0.0.50. Joining two results
        /// with + puts two MonitorConfig entries into one config.
        /// </summary>
        private static string Enhanced(int monitor, int n) =>
            $"<MonitorConfig ConnectionOption=\"Decoder\" Decoder=\"{Ip(n)}\"><Monitor Id=\"{monitor}\" Width=\"1920\" Height=\"1080\" /></MonitorConfig>";

        private static StandInDecoder StandIn(int n) => StandInDecoder.At(IPAddress.Parse(Ip(n)));

        /// <summary>
        /// A released decoder has no lock holder and no desktop connection.
        /// </summary>
        private static void AssertReleased(params int[] decoders)
        {
            foreach (var decoder in decoders.Select(StandIn))
            {
                Assert.Null(decoder.LockHolder);
                Assert.False(decoder.DesktopConnected);
            }
        }

        private static int Count(StandInDecoder decoder, string line)
        {
            lock (decoder)
            {
                return decoder.Syslog.Count(l => l.EndsWith(line));
            }
        }

        /// <summary>
        /// The video id serves both as the stream id and as the end of the URL, so errors reaching
        /// the receiver can be matched to the add that caused them.
        /// </summary>
        private static Task AddVideo(DecoderBase decoder, int videoId, RecordingReceiver receiver) =>
            decoder.VideoAdd(videoId, "rtsp://camera/" + videoId, null, null, new Region(0, 0, 0.5, 0.5), 7,
                PlayParameter.CreateLivePlayParameter(TimeSpan.Zero), false, new VideoConfiguration(), receiver, null);
    }
}
