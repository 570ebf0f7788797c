using libTucson.Iptz;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// Sets a product SubCell on the Iptz builders, which take the equal-valued CellID.
    /// </summary>
    public static class SubCellExtensions
    {
        public static libTucson.Iptz.Coordinates.Builder SetSubCellID(this libTucson.Iptz.Coordinates.Builder builder, SubCell subCell)
        {
            return builder.SetSubCellID((CellID)subCell);
        }

        public static GetAbsoluteCoords.Builder SetSubCellID(this GetAbsoluteCoords.Builder builder, SubCell subCell)
        {
            return builder.SetSubCellID((CellID)subCell);
        }
    }
}
