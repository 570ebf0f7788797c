using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Constants;
using Dranetia.Phoenix.Common.Messages;
using Dranetia.Phoenix.UI.Tucson.Core.Update;
using GalaSoft.MvvmLight.Messaging;
using libTucson.Device;
using Xunit;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// The firmware update that DecoderFactory.AddDecoder runs (DecoderUpdater over the decoder's FTP service), and
    /// the version ordering it rests on.
    /// </summary>
    [Collection(FtpCollection.Name)]
    public class UpdateTests
    {
        private static readonly string FirmwareFolder = Path.Combine(CommonDirectories.AppDirectory, "TombstoneFirmware");
        private int _updatesStarted;

        [Theory]
        [InlineData("4.2.1.99", "4.2.1.100")] // four-part versions by number
        [InlineData("9.9.9.9", "1.0.0-1")] // four-part before SemVer
        [InlineData("4.3.0-7-beta", "4.3.0-7")] // tagged before untagged
        [InlineData("4.3.1-1-beta", "4.3.0-7")] // tagged before untagged, whatever the version
        [InlineData("4.3.0-9", "4.3.0-10")] // revisions in numeric order
        public void Versions_Order(string lower, string higher)
        {
            Assert.True(new TombstoneVersion(lower).CompareTo(new TombstoneVersion(higher)) < 0);
            Assert.True(new TombstoneVersion(higher).CompareTo(new TombstoneVersion(lower)) > 0);
        }

        [Theory]
        [InlineData(" ")]
        [InlineData("4.3.0")] // three parts, no revision
        [InlineData("4.3.0-beta")] // revision not a number
        [InlineData("v4.3.0-1")]
        public void Version_RefusesInvalidText(string text)
        {
            Assert.Throws<ArgumentException>(() => new TombstoneVersion(text));
        }

        [Fact]
        public async Task AddDecoder_InstallsNewerFirmware_RebootsAndRenewsFtpPassword()
        {
            var decoder = StandInDecoder.At(IPAddress.Parse(FtpService.UpdateAddress));
            Assert.True(new TombstoneVersion(decoder.Version).CompareTo(new TombstoneVersion("4.3.0.1")) < 0);
            // CR LF and every byte value: the upload must keep the bytes.
            var content = new byte[] { 13, 10 }.Concat(Enumerable.Range(0, 256).Select(i => (byte)i)).ToArray();

            await WithFirmware(FtpService.UpdateAddress, new[] { "fw_4.3.0.1.tgz" }, content, added =>
            {
                Assert.Equal(1, _updatesStarted);
                Assert.Equal(new TombstoneVersion("4.3.0.1"), added.FirmwareVersion);
                Assert.True(added.IsConnected);
                lock (decoder)
                {
                    Assert.Equal("4.3.0.1", decoder.Version);
                    Assert.Null(decoder.InstalledVersion); // validated
                    Assert.NotNull(decoder.FtpPassword); // the reboot into new firmware cleared it
                    Assert.Equal(added.GetFtpPassword(), decoder.FtpPassword);
                }
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(decoder.Folder, "fw_4.3.0.1", "fw_4.3.0.1.tgz")));
            });
        }

        [Theory]
        [InlineData(FtpService.NoUpdateAddress, null, "fw_1.0.0.70.tgz")] // older, and the running version (added below)
        [InlineData("127.0.0.82", "0.0.0.62", "fw_4.3.0.1.tgz")] // decoders below 0.0.0.63 get no updates
        public async Task AddDecoder_UpdatesNothing_WhenNoNewerFirmwareApplies(string address, string running, string file)
        {
            if (running != null)
            {
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(TestEnvironment.DecoderFolder, address)).FullName, "version"), running);
            }
            var decoder = StandInDecoder.At(IPAddress.Parse(address));
            var version = decoder.Version;

            // No FTP service runs for these addresses: an upload attempt fails the add.
            await WithFirmware(address, new[] { file, $"fw_{version}.tgz" }, new byte[] { 1 }, added =>
            {
                Assert.Equal(0, _updatesStarted);
                Assert.Equal(new TombstoneVersion(version), added.FirmwareVersion);
                lock (decoder)
                {
                    Assert.Equal(version, decoder.Version);
                    Assert.Null(decoder.PendingVersion);
                }
            });
        }

        /// <summary>
        /// Adds the enhanced decoder at <paramref name="address"/> with the firmware files in the application's
        /// TombstoneFirmware folder, counting SystemUpdatesStartedMessages, and runs the test on it.
        /// </summary>
        private async Task WithFirmware(string address, string[] files, byte[] content, Action<Decoders.Decoder> test)
        {
            var paths = files.Select(f => Path.Combine(FirmwareFolder, f)).ToList();
            paths.ForEach(p => File.WriteAllBytes(p, content));
            Messenger.Default.Register<SystemUpdatesStartedMessage>(this, m => Interlocked.Increment(ref _updatesStarted));
            try
            {
                var rig = await VideoRig.StartAsync(address);
                try
                {
                    test(rig.Enhanced);
                }
                finally
                {
                    await rig.StopAsync();
                }
            }
            finally
            {
                paths.ForEach(File.Delete);
                Messenger.Default.Unregister<SystemUpdatesStartedMessage>(this);
            }
        }
    }
}
