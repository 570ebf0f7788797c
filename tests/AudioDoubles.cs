using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Monitor = Dranetia.Phoenix.UI.Tucson.Core.Configuration.Monitor;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using GalaSoft.MvvmLight.Messaging;
using libTucson;
using libTucson.Device;
using Xunit;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// The local decoder (127.0.0.1) as a host sets it up: AddLocalDecoder of a NoEnhancedDecoderFactory (ExportDecoder)
    /// or of a DecoderFactory (NullExportDecoder), with the audio decoder and the subscriber that routes its events.
    /// </summary>
    public sealed class AudioLocalModule : IDisposable
    {
        private readonly VideoEventSubscriberFactory _subscribers = new VideoEventSubscriberFactory(new TimestampProvider(), new SchedulerFactory());
        private readonly DecoderFactory _factory;

        public AudioLocalModule() : this(true)
        {
        }

        internal AudioLocalModule(bool exports)
        {
            TestEnvironment.Ensure();
            Config = new TucsonConfig(Path.Combine(TestEnvironment.DecoderFolder, Guid.NewGuid().ToString("N") + ".config"));
            _factory = exports
                ? new NoEnhancedDecoderFactory(Config, new PrimaryScreen(), _subscribers, new DefaultDispatcher())
                : new DecoderFactory(Config, new PrimaryScreen(), _subscribers, new DefaultDispatcher());
            Decoder = _factory.AddLocalDecoder().GetAwaiter().GetResult();
            Events = (TombstoneEventInterface)_subscribers.Get(Decoder);
        }

        public TucsonConfig Config { get; }

        public DecoderBase Decoder { get; }

        /// <summary>The subscriber that receives the decoder's events.</summary>
        public TombstoneEventInterface Events { get; }

        public TombstoneInterface Tombstone => Decoder.GetTombstoneInterface();

        public static StandInDecoder StandIn => StandInDecoder.At(IPAddress.Loopback);

        /// <summary>The audio the stand-in decoder plays: handle to URL.</summary>
        public static SortedDictionary<uint, string> Audios()
        {
            lock (StandIn)
            {
                return new SortedDictionary<uint, string>(StandIn.Audios.ToDictionary(a => a.Key, a => a.Value.Url));
            }
        }

        public static bool HasExport(uint handle)
        {
            lock (StandIn)
            {
                return StandIn.Exports.ContainsKey(handle);
            }
        }

        public static void Eventually(Func<bool> condition, int timeoutMillis = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < timeoutMillis)
            {
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(condition(), "Condition not met in time.");
        }

        /// <summary>Waits for a task of the module; fails instead of hanging when it never runs.</summary>
        public static void Ran(Task task) => Assert.True(task.Wait(5000), "The task did not run in time.");

        public void Dispose()
        {
            Config.AudioDecoder.RemoveAllAudio().Wait(5000);
            Config.ExportDecoder.Dispose();
            _factory.Dispose();
            _subscribers.Dispose();
            Messenger.Default.Unregister(_factory);
        }

        private sealed class PrimaryScreen : IMonitorManager
        {
            public IEnumerable<Monitor> Monitors => new[] { new Monitor { Id = 1, IsPrimary = true, Bounds = new Rectangle(0, 0, 1920, 1080) } };
        }
    }

    /// <summary>Records what an export's receiver is told, in order.</summary>
    public sealed class ExportReceiver : IReceiveExportMessages
    {
        private readonly ConcurrentQueue<string> _calls = new ConcurrentQueue<string>();

        public string[] Calls => _calls.ToArray();

        public void OnError(string message) => _calls.Enqueue("Error: " + message);

        public void OnOut() => _calls.Enqueue("Out");

        public void OnEndOfStream() => _calls.Enqueue("EndOfStream");
    }
}
