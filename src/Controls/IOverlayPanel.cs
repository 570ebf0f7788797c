namespace Dranetia.Phoenix.UI.Tucson.Controls
{
    /// <summary>
    /// A panel of overlay graphics; its data context is the view model of the video it covers.
    /// </summary>
    public interface IOverlayPanel
    {
        object DataContext { get; set; }
    }
}
