using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    public class TombstoneServer : IServer
    {
        private readonly IDecoderFactory _factory;
        private readonly ITucsonConfig _configuration;

        public TombstoneServer(IDecoderFactory factory,
                               ITucsonConfig configuration)
        {
            _factory = factory;
            _configuration = configuration;
        }

        public async Task StartAsync()
        {
            // The local decoder is awaited before any remote decoder is added.
            Log.Debug("Adding and connecting to local decoder.");
            // kick this off in the background and in a separate thread.
            await Task.Run(async () => await _factory.AddLocalDecoder());

            Log.Debug("Adding and connecting to enhanced decoders.");
            List<Task> connections = _configuration.MonitorConfigurations.Select(config => _factory.AddDecoder(config)).ToList();
                                
            Log.Debug($"Found {_configuration.OrphanedDecoders.Count} orphaned decoders to disconnect.");
            List<Task> orphanedConnections = _configuration.OrphanedDecoders.Select(config => _factory.DisconnectDecoder(config)).ToList();

            // Connects and orphan disconnects run together; WhenAll finishes only after every task
            // ends, even when some fail.
            Task connectionTask = Task.WhenAll(connections.Concat(orphanedConnections));
            try
            {
                // can throw, which is expected for an unknown host or connection refused.
                await connectionTask;
                Log.Debug("Connecting to local and enhanced decoders completed.");

            }
            catch (Exception) when (connectionTask.Exception != null)
            {
                // A cancelled connection with no failure has no Exception; its cancellation goes
                // on to the caller as it is.
                Log.WarnException(connectionTask.Exception);
                // Rethrows the AggregateException holding every decoder failure, not only the
                // first one that await surfaced, so callers see all failed hosts.
                throw connectionTask.Exception;
            }
            finally
            {
                // Runs whether connecting succeeded or threw, so the configuration is saved in
                // both cases.
                _configuration.SaveConfig();
            }
        }

        /// <summary>
        /// Disposing the factory releases every decoder it holds.
        /// </summary>
        public void Stop()
        {
            _factory.Dispose();
        }
    }
}
