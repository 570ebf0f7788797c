/*
 * Converts the UI-side Coordinates, CellLayout and DividerValues to and from their libTucson.Iptz
 * counterparts, and adds tolerance, zero and display helpers for coordinates. Coordinate
 * conversion builds the library type through its builder and reads it back through the
 * HasSubCellID flag, so a round trip keeps all four values.
 */
using System;

using libTucson.Iptz;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    public static class ImmersiveExtensions
    {
        public static bool EqualsWithinTolerance(this Coordinates coord, double tolerance)
        {
            // A null coordinate yields false instead of throwing.
            if (coord == null)
            {
                return false;
            }

            return (coord.EqualsWithinTolerance(coord.X, coord.Y, coord.Z, tolerance));
        }

        public static bool EqualsWithinTolerance(this Coordinates coord, double x, double y, double z, double tolerance)
        {
            // The test is strict: with tolerance 0.01, a difference of exactly 0.01 on any axis
            // returns false. SubCell is not compared.
            return (Math.Abs(coord.X - x) < tolerance &&
                    Math.Abs(coord.Y - y) < tolerance &&
                    Math.Abs(coord.Z - z) < tolerance);
        }

        public static string ToFriendlyString(this libTucson.Iptz.Coordinates coord)
        {
            return string.Format("({0}, {1}, {2})", coord.X, coord.Y, coord.Z);
        }

        public static bool IsZero(this Coordinates coord)
        {
            // Exact comparison on the three axes only; SubCell is ignored.
            return coord.X == 0 && coord.Y == 0 && coord.Z == 0;
        }

        public static libTucson.Iptz.Coordinates ToIptzCoordinates(this Immersive.Coordinates coords)
        {
            libTucson.Iptz.Coordinates.Builder newBuilder = libTucson.Iptz.Coordinates.CreateBuilder()
                .SetX(coords.X)
                .SetY(coords.Y)
                .SetZ(coords.Z);
            // SubCell.Default is encoded as an absent SubCellID, which ToTucsonCoordinates turns
            // back into Default.
            if (coords.SubCell != SubCell.Default)
            {
                newBuilder.SetSubCellID(coords.SubCell);
            }

            return newBuilder.Build();
        }

        public static Coordinates ToTucsonCoordinates(this libTucson.Iptz.Coordinates coords)
        {
            return new Coordinates(coords.X, coords.Y, coords.Z, coords.HasSubCellID ? (SubCell)coords.SubCellID : SubCell.Default);
        }

        internal static libTucson.Iptz.CellLayout ToIptzCellLayout(this CellLayout immCellLayout)
        {
            // A plain numeric enum cast, so each CellLayout member must share its underlying value
            // with the library member it stands for.
            return (libTucson.Iptz.CellLayout)immCellLayout;
        }

        internal static CellLayout ToTucsonCellLayout(this libTucson.Iptz.CellLayout cellLayout)
        {
            return (CellLayout)cellLayout;
        }

        internal static libTucson.Iptz.DividerValues ToIptzDividerValues(this Immersive.DividerValues values)
        {
            return libTucson.Iptz.DividerValues.CreateBuilder()
                .SetPercentHeightOfDivider(values.PercentHeightOfDivider)
                .SetPercentToCenterOfDivider(values.PercentToCenterOfDivider)
                .SetIsPositionDynamic(values.IsPositionDynamic)
                .Build();
        }

        internal static Immersive.DividerValues ToTucsonDividerValues(this libTucson.Iptz.DividerValues values)
        {
            return new Immersive.DividerValues(values.PercentHeightOfDivider, values.PercentToCenterOfDivider, values.IsPositionDynamic);
        }
    }
}
