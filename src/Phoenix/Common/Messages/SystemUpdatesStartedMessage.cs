using GalaSoft.MvvmLight.Messaging;

namespace Dranetia.Phoenix.Common.Messages
{
    /// <summary>
    /// Sent when decoder firmware updates begin.
    /// </summary>
    public class SystemUpdatesStartedMessage : MessageBase
    {
    }
}
