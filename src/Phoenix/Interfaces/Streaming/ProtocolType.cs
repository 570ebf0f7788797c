namespace Dranetia.Phoenix.Interfaces.Streaming
{
    /// <summary>
    /// How a stream is carried: HTTP streams use interleaved TCP; HLS is HTTP Live Streaming.
    /// </summary>
    public enum ProtocolType
    {
        HTTP,
        Hls
    }
}
