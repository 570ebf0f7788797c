using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using Dranetia.Phoenix.UI.Tucson.Transport;
using GalaSoft.MvvmLight.Messaging;
using libTucson;
using libTucson.Device;
using libTucson.utils;
using NodaTime;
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
        private libTucson.Tucson _otherStation;

        public EnhancedDecoderTests()
        {
            TestEnvironment.Ensure();
        }

        public void Dispose()
        {
            _otherStation?.Destruct();
            if (_factory != null)
            {
                _factory.Dispose();
                Messenger.Default.Unregister(_factory);
                // The factory leaves its enhanced decoders running.
                _config.Decoders.Values.ToList().ForEach(d => d.Dispose());
            }
        }

        [Fact]
        public async Task AddDecoder_ConnectsLocksAndSetsUpTheDecoder()
        {
            var decoder = StandIn(50);
            var leftover = OtherStation(50);
            uint layer = 0;
            leftover.layerAdd(0, 0, 10, 10, ref layer);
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
                Assert.Equal("vnc", decoder.DesktopPassword);
                Assert.NotNull(decoder.SpinnerFrames);
                Assert.Empty(decoder.Layers);
            }
        }

        [Fact]
        public async Task AddDecoder_LockedByAnotherStation_FailsAndStopsTheSetup()
        {
            var other = OtherStation(51);
            Assert.Equal(Status.SUCCESS, other.Lock());
            Start(Enhanced(2, 51));
            var config = _config.MonitorConfigurations.Single();

            var e = await Assert.ThrowsAsync<DecoderConnectionException>(() => _factory.AddDecoder(config));

            Assert.IsType<DecoderLockException>(e.InnerException);
            Assert.Equal(ConnectionState.FailedConnection, config.ConnectionState);
            Assert.Empty(_config.Decoders);
            Assert.Same(other, StandIn(51).LockHolder);
            Assert.Null(StandIn(51).FtpPassword);
        }

        [Fact]
        public async Task RemoveAndDisconnect_UnlockAndReleaseTheDecoders()
        {
            Start(Enhanced(2, 52) + Enhanced(3, 53));
            var configs = _config.MonitorConfigurations.ToList();
            await Task.WhenAll(configs.Select(_factory.AddDecoder));
            var connections = _config.Decoders.Values.Select(d => d.GetTombstoneInterface()).ToList();

            await _factory.RemoveDecoder(configs[0], disconnectDesktop: true);
            await _factory.DisconnectDecoder(configs[1]);

            Assert.Empty(_config.Decoders);
            Assert.All(connections, c => Assert.Equal(Status.DISCONNECTED, c.Lock()));
            Assert.False(_factory.IsDecoderConnected(2) || _factory.IsDecoderConnected(3));
            AssertReleased(52, 53);
        }

        [Fact]
        public async Task DisconnectDecoder_OrphanedDecoders_AreSetUpThenReleased()
        {
            Start(null);
            var orphans = new[] { 54, 55 }.Select(n => new MonitorConfig(new Monitor(), ConnectionOption.Decoder, Ip(n))).ToList();

            await Task.WhenAll(orphans.Select(_factory.DisconnectDecoder));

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
            var reboots = Count(decoder, "Rebooting");

            await _factory.RebootDecoder(config);

            Assert.Equal(reboots + 1, Count(decoder, "Rebooting"));
            Assert.True(_config.Decoders[2].IsConnected);
            Assert.True(decoder.IsUp);
            // The reboot lost the spinner frames; the decoder sends them again.
            await Eventually(() => decoder.SpinnerFrames != null);

            await _factory.RestoreDecoderDefaults(config);

            Assert.Null(decoder.FtpPassword);
            Assert.False(decoder.DesktopConnected);
            Assert.Null(decoder.SpinnerFrames);
        }

        [Fact]
        public async Task RemoveAllEnhancedDecoders_PutsTheirMonitorsOnTheLocalDecoder()
        {
            Start(Enhanced(2, 57) + Enhanced(3, 58));
            var local = await _factory.AddLocalDecoder();
            var configs = _config.MonitorConfigurations.ToList();
            await Task.WhenAll(configs.Select(_factory.AddDecoder));

            await _factory.RemoveAllEnhancedDecoders();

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
            await Task.WhenAll(_config.MonitorConfigurations.Select(_factory.AddDecoder));

            Messenger.Default.Send(new NtpChangedMessage("ntp1.test, ntp2.test"));

            foreach (var decoder in new[] { StandIn(57), StandIn(58) })
            {
                await Eventually(() => decoder.NtpServers[1] == "ntp2.test" && decoder.TimeZone == TimeZoneInfo.Local.Id);
                Assert.Equal(new[] { "ntp1.test", "ntp2.test", "" }, decoder.NtpServers);
            }
        }

        [Fact]
        public async Task VideoAddError_ReachesTheVideosReceiver()
        {
            Start(Enhanced(2, 56));
            await _factory.AddDecoder(_config.MonitorConfigurations.Single());
            var decoder = _config.Decoders[2];
            var receiver = new Receiver();
            await AddVideo(decoder, 1, receiver);
            // The decoder ends the session without telling: the next add is refused.
            StandIn(56).LockHolder.disconnectReq();

            await AddVideo(decoder, 2, receiver);

            var message = await receiver.Error.Task.TimeoutAfter(TimeSpan.FromSeconds(5));
            Assert.IsType<StreamStartupErrorMessage>(message);
            Assert.Equal(2, message.StreamId);
        }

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
            var path = Path.Combine(TestEnvironment.DecoderFolder, Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(path, $"<TucsonConfig VncPassword=\"vnc\"><Monitors>{monitors}</Monitors></TucsonConfig>");
            _config = new TucsonConfig(path);
            var subscribers = new VideoEventSubscriberFactory(new TimestampProvider(), new SchedulerFactory());
            _factory = noEnhanced
                ? new NoEnhancedDecoderFactory(_config, new Screens(), subscribers, new DefaultDispatcher())
                : new DecoderFactory(_config, new Screens(), subscribers, new DefaultDispatcher());
        }

        private static string Ip(int n) => "127.0.0." + n;

        private static string Enhanced(int monitor, int n) =>
            $"<MonitorConfig ConnectionOption=\"Decoder\" Decoder=\"{Ip(n)}\"><Monitor Id=\"{monitor}\" Width=\"1920\" Height=\"1080\" /></MonitorConfig>";

        private static StandInDecoder StandIn(int n) => StandInDecoder.At(IPAddress.Parse(Ip(n)));

        /// <summary>A connected session of another station to the decoder.</summary>
        private TombstoneInterface OtherStation(int n)
        {
            _otherStation = _otherStation ?? new libTucson.Tucson(null, null);
            var connection = _otherStation.AddTombstone(new IPEndPoint(IPAddress.Parse(Ip(n)), 43241), null);
            connection.connectReq();
            return connection;
        }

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

        private static Task AddVideo(DecoderBase decoder, int videoId, Receiver receiver) =>
            decoder.VideoAdd(videoId, "rtsp://camera/" + videoId, null, null, new Region(0, 0, 0.5, 0.5), 7,
                PlayParameter.CreateLivePlayParameter(TimeSpan.Zero), false, new VideoConfiguration(), receiver, null);

        private static async Task Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "Timed out waiting for the decoder.");
                await Task.Delay(20);
            }
        }

        private class Screens : IMonitorManager
        {
            public IEnumerable<Monitor> Monitors => Enumerable.Range(1, 3)
                .Select(i => new Monitor { Id = i, IsPrimary = i == 1, Bounds = new Rectangle((i - 1) * 1920, 0, 1920, 1080) });
        }

        private class Receiver : IReceiveStreamMessages
        {
            public TaskCompletionSource<BasicStreamErrorMessage> Error { get; } = new TaskCompletionSource<BasicStreamErrorMessage>();
            public bool IsValidMessageRecipient(int videoId) => true;
            public Task OnError(BasicStreamErrorMessage message) => Task.FromResult(Error.TrySetResult(message));
            public void OnOut() { }
            public void OnWarning(StreamError warning, VideoInfo info, DecoderBase decoder) { }
            public void OnWarningCleared() { }
            public void OnDegraded(VideoDegradedMessage message) { }
            public void OnVideoCellChange(double aspectRatio) { }
            public void OnRebufferingStarted(Instant time) { }
            public void OnBufferingPercentChange(int percentFull) { }
            public void OnLineCountersChanged(List<string> changedCounterIds) { }
        }
    }
}
