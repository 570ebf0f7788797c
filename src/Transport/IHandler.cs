namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    /// <summary>
    /// Marks a handler of one stream on the decoders (see IVideoHandler).
    /// </summary>
    public interface IHandler
    {
    }
}
