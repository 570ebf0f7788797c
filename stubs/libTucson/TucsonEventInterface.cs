// Stand-in for libTucson (the decoder client library): the events of the library itself.
namespace libTucson
{
    /// <summary>
    /// Receives the events of a <see cref="Tucson"/> instance that concern no single decoder's streams.
    /// </summary>
    public interface TucsonEventInterface
    {
        /// <summary>A connected decoder stopped answering or its connection broke.</summary>
        void OnConnectionLost(TombstoneInterface tombstoneInterface);
        /// <summary>A decoder was found on the network.</summary>
        void OnDiscovered(TombstoneInterface tombstoneInterface);
        void OnError(string errmsg);
    }
}
