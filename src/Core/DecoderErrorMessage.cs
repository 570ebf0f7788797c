using GalaSoft.MvvmLight.Messaging;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Message sent in the case that the decoder died with an unknown exception.
    /// </summary>
    public class DecoderErrorMessage : MessageBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorText">error description.</param>
        /// <param name="errorDetailText">error details.</param>
        public DecoderErrorMessage(string errorText, string errorDetailText)
        {
            // This is an MVVM Light message, so the constructor sets no sender or target.
            Text = errorText;
            ErrorDetailText = errorDetailText;
        }

        /// <summary>
        /// Error description.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Details of the error pertinent to diagnostics.
        /// </summary>
        public string ErrorDetailText { get; private set; }
    }
}
