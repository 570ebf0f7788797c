// Stand-in for libTucson (the decoder client library): errors a decoder reports for a stream or an export.
namespace libTucson.Errors
{
    using libTucson.utils;

    /// <summary>A failure of a video pipeline: its code and the decoder's text about it.</summary>
    public class StreamError
    {
        public StreamError(int errorCode, string debugInfo)
        {
            ErrorCode = errorCode;
            DebugInfo = debugInfo;
        }

        public int ErrorCode { get; }
        public string DebugInfo { get; }
    }

    /// <summary>A file an export reads or writes failed.</summary>
    public class FileIOError
    {
        public FileIOError(FILEIO_ERROR_CODE errorCode)
        {
            ErrorCode = errorCode;
        }

        public FILEIO_ERROR_CODE ErrorCode { get; }
    }

    /// <summary>An RTSP request of a stream was answered with an error status.</summary>
    public class RtspError
    {
        public RtspError(int statusCode, string reason)
        {
            StatusCode = statusCode;
            Reason = reason;
        }

        public int StatusCode { get; }
        public string Reason { get; }

        public override string ToString() => $"RTSP {StatusCode} {Reason}";
    }

    /// <summary>An HTTP request of a stream was answered with an error status.</summary>
    public class HttpError
    {
        public HttpError(int statusCode, string reason)
        {
            StatusCode = statusCode;
            Reason = reason;
        }

        public int StatusCode { get; }
        public string Reason { get; }

        public override string ToString() => $"HTTP {StatusCode} {Reason}";
    }
}
