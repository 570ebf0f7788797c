using GalaSoft.MvvmLight.Messaging;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// Sent when the NTP server that the decoders keep their clocks by has changed.
    /// </summary>
    public class NtpChangedMessage : MessageBase
    {
        /// <summary>
        /// The NTP server: one address, or up to three separated by commas.
        /// </summary>
        public string NtpServer { get; }

        public NtpChangedMessage(string ntpServer)
        {
            NtpServer = ntpServer;
        }
    }
}
