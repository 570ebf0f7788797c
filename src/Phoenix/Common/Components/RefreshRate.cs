namespace Dranetia.Phoenix.Common.Components
{
    /// <summary>
    /// How often an element's overlay is rasterized again.
    /// </summary>
    public enum RefreshRate
    {
        /// <summary>
        /// Only when an update is requested.
        /// </summary>
        OnDemand,

        /// <summary>
        /// On every frame, for moving graphics.
        /// </summary>
        Continuous
    }
}
