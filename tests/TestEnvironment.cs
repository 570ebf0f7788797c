using System;
using System.IO;
using Xunit;

// The decoders are shared state (one stand-in decoder per address, the local decoder at 127.0.0.1,
// Settings.Default, Messenger.Default): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// Gives each test run its own folder for the stand-in decoders' files (firmware version, FTP
    /// password, syslog), so a run starts from new decoders.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string DecoderFolder = Path.Combine(Path.GetTempPath(), "tucson-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(DecoderFolder);
            Environment.SetEnvironmentVariable("TUCSON_STANDIN_DIR", DecoderFolder);
        }

        /// <summary>Call before the first decoder of a test is made.</summary>
        public static void Ensure()
        {
        }
    }
}
