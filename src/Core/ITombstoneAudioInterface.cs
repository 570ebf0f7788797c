namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// The audio calls of a decoder. Each throws DecoderResponseException when the decoder
    /// refuses.
    /// </summary>
    public interface ITombstoneAudioInterface
    {
        AudioStatus GetStatus();

        void AudioDelete(uint handle);

        /// <summary>
        /// Starts the audio stream and returns its handle.
        /// </summary>
        uint AudioAdd(string uri, global::Common.PlayState playState, bool forceTcp);
    }
}
