using System;
using System.IO;
using System.Runtime.CompilerServices;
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

        /// <summary>Runs when the test assembly loads, before any test makes a decoder.</summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(DecoderFolder);
            Environment.SetEnvironmentVariable("TUCSON_STANDIN_DIR", DecoderFolder);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks a method the runtime calls when the module loads (declared here: net48 lacks it; C# 9 uses it).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
