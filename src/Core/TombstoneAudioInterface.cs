/*
 * Wraps the decoder's audio calls so callers see only successes. Each method forwards to the
 * TombstoneInterface it was given. Any Status other than SUCCESS is turned into a message by the
 * translator and thrown as a DecoderResponseException.
 */
using libTucson;
using libTucson.utils;
using Dranetia.Phoenix.UI.Tucson.Exceptions;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// The audio calls over a decoder's TombstoneInterface; a failed Status is thrown as a
    /// DecoderResponseException.
    /// </summary>
    public class TombstoneAudioInterface : ITombstoneAudioInterface
    {
        private readonly TombstoneInterface _tombstoneInterface;
        private readonly TombstoneResponseTranslator _translator = new TombstoneResponseTranslator();

        public TombstoneAudioInterface(TombstoneInterface tombstoneInterface)
        {
            _tombstoneInterface = tombstoneInterface;
        }

        public AudioStatus GetStatus()
        {
            var status = new TombstoneStatus();
            // getStatus fills a fresh TombstoneStatus by reference. Only its audio handle list is
            // passed on.
            ThrowIfFailed(_tombstoneInterface.getStatus(ref status));
            return new AudioStatus(status.AudioHandleList);
        }

        public void AudioDelete(uint handle)
        {
            ThrowIfFailed(_tombstoneInterface.audioDelete(handle));
        }

        public uint AudioAdd(string uri, global::Common.PlayState playState, bool forceTcp)
        {
            var response = _tombstoneInterface.audioAdd(uri, playState, forceTcp);
            // The result is checked before the handle is read, so a refused add throws instead of
            // returning a handle.
            ThrowIfFailed(response.Result);
            return response.NewProcessHandle.ValueOrDefault;
        }

        private void ThrowIfFailed(Status status)
        {
            // Every status other than SUCCESS throws, not just some of them.
            if (status != Status.SUCCESS)
            {
                throw new DecoderResponseException(_translator.Translate(status));
            }
        }
    }
}
