using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using libTucson;
using libTucson.Device;
using Xunit;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// The local decoder (127.0.0.1) as a host sets it up through a NoEnhancedDecoderFactory (a VideoRig): with the
    /// audio decoder, the ExportDecoder and the subscriber that routes their events.
    /// </summary>
    public sealed class AudioLocalModule : IAsyncLifetime
    {
        private VideoRig _rig;

        public TucsonConfig Config => _rig.Config;

        public DecoderBase Decoder => _rig.Local;

        /// <summary>The subscriber that receives the decoder's events.</summary>
        public TombstoneEventInterface Events => _rig.Events(Decoder);

        public TombstoneInterface Tombstone => Decoder.GetTombstoneInterface();

        public static StandInDecoder StandIn => StandInDecoder.At(IPAddress.Loopback);

        public async Task InitializeAsync() => _rig = await VideoRig.StartAsync(noEnhanced: true);

        public Task DisposeAsync() => _rig.StopAsync();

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

        /// <summary>Waits for a task of the module; fails instead of hanging when it never runs.</summary>
        public static void Ran(Task task) => Assert.True(task.Wait(5000), "The task did not run in time.");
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
