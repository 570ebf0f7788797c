using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dranetia.Phoenix.UI.Tucson.Core;
using libTucson.Device;
using Xunit;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// Decoder logs for support: DecoderLogsForSupport fetches each decoder's zipped syslog over FTP (DecoderLogDownload).
    /// </summary>
    [Collection(FtpCollection.Name)]
    public class LogDownloadTests
    {
        [Fact]
        public async Task GetLogsFromDecoders_WritesAddressLogGz_AndDeletesTheDecodersFile()
        {
            var destination = Directory.CreateDirectory(Path.Combine(TestEnvironment.DecoderFolder, $"support-{Guid.NewGuid():N}")).FullName;
            var decoder = StandInDecoder.At(IPAddress.Parse(FtpService.LogAddress));
            // The rig's local decoder is not among Config.Decoders: only the enhanced decoder's log is fetched.
            var rig = await VideoRig.StartAsync(FtpService.LogAddress);
            string[] kept;
            try
            {
                // A download that fails (here: no destination folder) is reported and leaves the log on the decoder.
                await Assert.ThrowsAnyAsync<Exception>(() => new DecoderLogsForSupport(rig.Config).GetLogsFromDecoders(Path.Combine(destination, "missing")));
                kept = Directory.GetFiles(decoder.Folder, "*.gz");
                Assert.Single(kept);

                await new DecoderLogsForSupport(rig.Config).GetLogsFromDecoders(destination);
            }
            finally
            {
                await rig.StopAsync();
            }

            var file = Assert.Single(Directory.GetFiles(destination));
            Assert.Equal(FtpService.LogAddress + ".log.gz", Path.GetFileName(file));
            string log;
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress)))
            {
                log = reader.ReadToEnd();
            }
            lock (decoder)
            {
                Assert.Contains(decoder.Syslog.First(l => l.Contains("FTP password changed")), log);
            }
            Assert.Equal(kept, Directory.GetFiles(decoder.Folder, "*.gz"));
        }
    }
}
