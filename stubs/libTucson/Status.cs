// Stand-in for libTucson (the decoder client library): result codes and event/error kinds.
namespace libTucson.utils
{
    using System.Drawing;

    /// <summary>Result of a decoder command. Success has several names, all equal.</summary>
    public enum Status
    {
        SUCCESS = 0,
        STATUS_OK = SUCCESS,
        UNIT_STATUS_OK = SUCCESS,
        ST_OK = SUCCESS,
        ST_ERR_FORMAT,
        DISCONNECTED,
        INVALID_ARGUMENT,
        INVALID_OPERATION,
        INVALID_STATE,
        NOT_FOUND,
        ALREADY_LOCKED,
        STATUS_NUL_PTR,
        STATUS_INVALID_VALUE,
        STATUS_INSUF_MEM,
        STATUS_IN_USE,
        STATUS_NOT_IN_USE,
        STATUS_TCN_TIMEOUT,
        STATUS_IMPERMISSIBLE,
        STATUS_SYSTEM_ERROR,
        STATUS_TCN_RESPONSE_ERROR,
        STATUS_TCN_NO_SOCKET,
        STATUS_TCN_DISCONNECTED,
        STATUS_TCN_SEND_ERROR,
        STATUS_CMD_UNKNOWN,
    }

    /// <summary>How a video starts: all frames, I-frames only, a reduced frame rate, or blended from a previous stream.</summary>
    public enum StartUpMode
    {
        MODE_NORMAL,
        MODE_I_FRAME,
        MODE_LOW_FRAMERATE,
        MODE_BLEND,
    }

    public enum VideoEncoding
    {
        DRANETIA_H264_MAIN,
        DRANETIA_H264_BASELINE,
        DRANETIA_JPEG,
        GENERIC_RFC6184,
    }

    public enum Transport
    {
        RTP_UDP_MULTICAST,
        RTP_TCP_UNICAST,
        RTP_UDP_UNICAST,
    }

    /// <summary>Video events. <see cref="Out"/> is another name of <see cref="VOut"/>: the first frame is shown.</summary>
    public enum VideoEvent
    {
        Invalid,
        VOut,
        Out = VOut,
        OPT_READY_DELAYED,
        OPT_READY,
        NETWORK_DOWN,
        END_OF_STREAM_ERROR,
        EndOfStream,
        W_QUALITY_PRIMARY,
        W_QUALITY_SECONDARY,
        W_QUALITY_FULLFRAME,
        W_QUALITY_IFONLY,
        W_QUALITY_TERMINATED,
        W_QUALITY_RESTORED,
    }

    /// <summary>Errors of the video player process; <see cref="Invalid"/> means none.</summary>
    public enum VxdError
    {
        Invalid,
        VXDE_PARSING,
        VXDE_BC_UNSUPPORTED,
        VXDE_PLAYER_GENERAL,
        VXDE_ACTIVE_SINK_NO_TS_ANNEX,
        VXD_ERROR_EOF,
        VXD_ERROR_INVALID_STREAM_INFO,
        VXD_ERROR_NETWORK_ERROR,
        VXD_ERROR_PLAY_STREAM_FAILED,
    }

    public enum AudioEvent
    {
        AUDIO_EVENT_STREAM_START,
        AUDIO_EVENT_NETWORK_ERROR,
    }

    /// <summary>Decoder events. Code 28 is kept: older firmware reports the result of an install with it.</summary>
    public enum Event
    {
        PleoBuildRequested = 29,
    }

    /// <summary>Decoder errors. Code 28 is kept: older firmware reports the result of an install with it.</summary>
    public enum Error
    {
        PleoBuildError = 29,
    }

    /// <summary>Why an export could not read its input or write its output file.</summary>
    public enum FILEIO_ERROR_CODE
    {
        FILEIO_ERROR_OPENFORWRITE,
        FILEIO_ERROR_READ,
        FILEIO_ERROR_SEEK,
        FILEIO_ERROR_NOT_ALLOWED,
        FILEIO_ERROR_NOSPACE,
    }

    /// <summary>The frame size a video cell shows now.</summary>
    public class VideoCellChange
    {
        public VideoCellChange(Size size)
        {
            Size = size;
        }

        public Size Size { get; }
    }
}
