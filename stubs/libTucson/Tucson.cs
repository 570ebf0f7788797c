// Stand-in for libTucson (the decoder client library): the library instance, which opens connections to decoders.
// Each connection talks to the in-memory stand-in decoder of its address (libTucson.Device.StandInDecoder).
using System.Collections.Generic;
using System.Net;
using libTucson.Common;
using libTucson.Device;

namespace libTucson
{
    public class Tucson
    {
        private readonly LoggerUtil _logger;
        private readonly List<StandInConnection> _connections = new List<StandInConnection>();

        public Tucson(TucsonEventInterface tucsonEventInterface, LoggerUtil logger)
        {
            Listener = tucsonEventInterface;
            _logger = logger;
        }

        /// <summary>Receives OnConnectionLost when a connected decoder goes down (reboot).</summary>
        internal TucsonEventInterface Listener { get; }

        /// <summary>Opens a connection to the decoder at <paramref name="endPoint"/> (connect it with connectReq).</summary>
        /// <exception cref="System.NullReferenceException"><paramref name="endPoint"/> is null.</exception>
        public TombstoneInterface AddTombstone(IPEndPoint endPoint, LoggerUtil logger)
        {
            var connection = new StandInConnection(StandInDecoder.At(endPoint.Address), this);
            (logger ?? _logger)?.Info($"Added decoder {endPoint}");
            lock (_connections)
            {
                _connections.Add(connection);
            }
            return connection;
        }

        /// <summary>Ends a connection; the decoder releases its lock if it held one.</summary>
        public void RemoveTombstone(TombstoneInterface tombstoneInterface)
        {
            if (tombstoneInterface is StandInConnection connection)
            {
                lock (_connections)
                {
                    _connections.Remove(connection);
                }
                connection.End();
            }
        }

        /// <summary>Ends every connection of this instance.</summary>
        public void Destruct()
        {
            List<StandInConnection> connections;
            lock (_connections)
            {
                connections = new List<StandInConnection>(_connections);
                _connections.Clear();
            }
            connections.ForEach(c => c.End());
        }
    }
}
