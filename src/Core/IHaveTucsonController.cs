namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Something (a video tile) that holds the controller of its video; the controller may change or be null.
    /// </summary>
    public interface IHaveTucsonController
    {
        ITucsonController TucsonController { get; }
    }
}
