// Stand-in for libTucson (the decoder client library): enums of the Iptz (immersive PTZ) protocol.
namespace libTucson.Iptz
{
    /// <summary>
    /// Sub-cell of an immersive video cell. The values match the product's SubCell (Default, None, Top, Bottom):
    /// MainCell is the whole cell's PTZ view (the immersive view), TOP the panoramic part, BOTTOM the immersive part.
    /// </summary>
    public enum CellID
    {
        MainCell = 0,
        NONE = 1,
        TOP = 2,
        BOTTOM = 3,
    }

    /// <summary>
    /// How an immersive cell is split. The values match the product's CellLayout.
    /// </summary>
    public enum CellLayout
    {
        PANORAMIC_ONLY = 0,
        IMMERSIVE_ONLY = 1,
        PANORAMIC_AND_IMMERSIVE = 2,
    }
}
