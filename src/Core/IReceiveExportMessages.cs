namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Receives what happens to one export; handed in by the caller with the export.
    /// </summary>
    public interface IReceiveExportMessages
    {
        /// <summary>
        /// The export failed; the message is meant for the user.
        /// </summary>
        void OnError(string message);

        void OnOut();

        void OnEndOfStream();
    }
}
