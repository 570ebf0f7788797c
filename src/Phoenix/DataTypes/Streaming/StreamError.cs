namespace Dranetia.Phoenix.DataTypes.Streaming
{
    /// <summary>
    /// Why a stream failed: StreamError is a general stream failure.
    /// </summary>
    public enum StreamError
    {
        StreamError,
        NetworkError,
        EndOfStream,
        OpteraUnresponsive
    }
}
