namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// A decoder's answer to a request; see <see cref="TombstoneResponseTranslator"/>.
    /// </summary>
    public enum DecoderResponseStatus
    {
        Ok,
        NullPointer,
        InvalidValue,
        InsufficientMemory,
        InUse,
        NotInUse,
        TcnTimeOut,
        Impermissible,
        SystemError,
        TcnResponseError,
        TcnNoSocket,
        TcnDisconnected,
        TcnSendError,
        CommandUnknown
    }
}
