namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// Part of an immersive video cell. The values match libTucson.Iptz.CellID (MainCell, NONE, TOP, BOTTOM).
    /// </summary>
    public enum SubCell
    {
        /// <summary>No sub-cell given: the cell as a whole.</summary>
        Default = 0,
        None = 1,
        /// <summary>The panoramic part.</summary>
        Top = 2,
        /// <summary>The immersive part.</summary>
        Bottom = 3,
    }
}
