// Stand-in for libTucson (the decoder client library): Iptz message for a position; absolute coordinates are
// x = pan (degrees), y = tilt (degrees), z = zoom (0 widest .. 1 closest), cell coordinates are fractions of a cell.
using Google.Protobuf;

namespace libTucson.Iptz
{
    public sealed class Coordinates : IptzMessage<Coordinates>
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public bool HasSubCellID { get; private set; }
        public CellID SubCellID { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.Double(o, 1, X);
            Wire.Double(o, 2, Y);
            Wire.Double(o, 3, Z);
            if (HasSubCellID)
            {
                Wire.UInt32(o, 4, (uint)SubCellID);
            }
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: X = i.ReadDouble(); return true;
                case 2: Y = i.ReadDouble(); return true;
                case 3: Z = i.ReadDouble(); return true;
                case 4: SubCellID = (CellID)i.ReadUInt32(); HasSubCellID = true; return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetX(double value) { Draft.X = value; return this; }
            public Builder SetY(double value) { Draft.Y = value; return this; }
            public Builder SetZ(double value) { Draft.Z = value; return this; }
            public Builder SetSubCellID(CellID value) { Draft.SubCellID = value; Draft.HasSubCellID = true; return this; }
        }
    }

    /// <summary>
    /// Where the divider between the panoramic (top) and immersive (bottom) sub-cells lies, as fractions of the cell height.
    /// </summary>
    public sealed class DividerValues : IptzMessage<DividerValues>
    {
        public double PercentHeightOfDivider { get; private set; }
        public double PercentToCenterOfDivider { get; private set; }
        public bool IsPositionDynamic { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.Double(o, 1, PercentHeightOfDivider);
            Wire.Double(o, 2, PercentToCenterOfDivider);
            Wire.Bool(o, 3, IsPositionDynamic);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: PercentHeightOfDivider = i.ReadDouble(); return true;
                case 2: PercentToCenterOfDivider = i.ReadDouble(); return true;
                case 3: IsPositionDynamic = i.ReadBool(); return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetPercentHeightOfDivider(double value) { Draft.PercentHeightOfDivider = value; return this; }
            public Builder SetPercentToCenterOfDivider(double value) { Draft.PercentToCenterOfDivider = value; return this; }
            public Builder SetIsPositionDynamic(bool value) { Draft.IsPositionDynamic = value; return this; }
        }
    }
}
