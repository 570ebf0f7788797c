using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Receives the decoder's changes to a video's cell.
    /// </summary>
    public interface IVideoCellChangeReceiver
    {
        void OnChange(VideoCellChange change);
    }
}
