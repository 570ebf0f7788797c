namespace Dranetia.Phoenix.DataTypes.Streaming
{
    /// <summary>
    /// How a stream's packets reach the decoder.
    /// </summary>
    public enum Transport
    {
        Unknown,
        Multicast,
        Unicast,
        TcpInterleaved
    }
}
