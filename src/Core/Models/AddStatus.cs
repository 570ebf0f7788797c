namespace Dranetia.Phoenix.UI.Tucson.Core.Models
{
    /// <summary>
    /// How far adding a stream to the decoder has got.
    /// </summary>
    public enum AddStatus
    {
        NotAdded,
        Adding,
        Added,
        Failed
    }
}
