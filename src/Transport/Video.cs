namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    /// <summary>
    /// A video that a piece shows.
    /// </summary>
    public class Video
    {
    }
}
