namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// How an immersive video cell is split. The values match libTucson.Iptz.CellLayout.
    /// </summary>
    public enum CellLayout
    {
        PANORAMIC_ONLY = 0,
        IMMERSIVE_ONLY = 1,
        PANORAMIC_AND_IMMERSIVE = 2,
    }
}
