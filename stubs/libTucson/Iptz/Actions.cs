// Stand-in for libTucson (the decoder client library): the Iptz action messages carried by a Request.
using Google.Protobuf;

namespace libTucson.Iptz
{
    /// <summary>
    /// Continuous PTZ movement: velocities in -1..1 (1 crosses the view in ScreenCrossInSeconds; zoom 1 runs the
    /// whole zoom range in that time). Zeros stop the movement.
    /// </summary>
    public sealed class PtzVelocities : IptzMessage<PtzVelocities>
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public CellID SubCellID { get; private set; }
        public double ScreenCrossInSeconds { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.Double(o, 1, X);
            Wire.Double(o, 2, Y);
            Wire.Double(o, 3, Z);
            Wire.UInt32(o, 4, (uint)SubCellID);
            Wire.Double(o, 5, ScreenCrossInSeconds);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: X = i.ReadDouble(); return true;
                case 2: Y = i.ReadDouble(); return true;
                case 3: Z = i.ReadDouble(); return true;
                case 4: SubCellID = (CellID)i.ReadUInt32(); return true;
                case 5: ScreenCrossInSeconds = i.ReadDouble(); return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetX(double value) { Draft.X = value; return this; }
            public Builder SetY(double value) { Draft.Y = value; return this; }
            public Builder SetZ(double value) { Draft.Z = value; return this; }
            public Builder SetSubCellID(CellID value) { Draft.SubCellID = value; return this; }
            public Builder SetScreenCrossInSeconds(double value) { Draft.ScreenCrossInSeconds = value; return this; }
        }
    }

    /// <summary>
    /// Drags the view from one cell position to another; Slide lets the view run on after the release.
    /// </summary>
    public sealed class Drag : IptzMessage<Drag>
    {
        public Coordinates FromCellCoords { get; private set; }
        public Coordinates ToCellCoords { get; private set; }
        public bool Slide { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.Message(o, 1, FromCellCoords);
            Wire.Message(o, 2, ToCellCoords);
            Wire.Bool(o, 3, Slide);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: FromCellCoords = Wire.Message<Coordinates>(i); return true;
                case 2: ToCellCoords = Wire.Message<Coordinates>(i); return true;
                case 3: Slide = i.ReadBool(); return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetFromCellCoords(Coordinates value) { Draft.FromCellCoords = value; return this; }
            public Builder SetToCellCoords(Coordinates value) { Draft.ToCellCoords = value; return this; }
            public Builder SetSlide(bool value) { Draft.Slide = value; return this; }
        }
    }

    /// <summary>
    /// Asks for the absolute coordinates of a sub-cell's view.
    /// </summary>
    public sealed class GetAbsoluteCoords : IptzMessage<GetAbsoluteCoords>
    {
        public CellID SubCellID { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.UInt32(o, 1, (uint)SubCellID);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            if (field != 1)
            {
                return false;
            }
            SubCellID = (CellID)i.ReadUInt32();
            return true;
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetSubCellID(CellID value) { Draft.SubCellID = value; return this; }
        }
    }

    /// <summary>
    /// Moves the divider to a fixed position (fraction of the cell height; 0 all immersive, 1 all panoramic).
    /// </summary>
    public sealed class SetDividerPosition : IptzMessage<SetDividerPosition>
    {
        public double PercentToCenterOfDivider { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.Double(o, 1, PercentToCenterOfDivider);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            if (field != 1)
            {
                return false;
            }
            PercentToCenterOfDivider = i.ReadDouble();
            return true;
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetPercentToCenterOfDivider(double value) { Draft.PercentToCenterOfDivider = value; return this; }
        }
    }

    /// <summary>
    /// Shows or hides an indicator line drawn by the decoder; Color is packed ABGR.
    /// </summary>
    public sealed class OverlayLineSettings : IptzMessage<OverlayLineSettings>
    {
        public bool Enabled { get; private set; }
        public uint Color { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.Bool(o, 1, Enabled);
            Wire.UInt32(o, 2, Color);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: Enabled = i.ReadBool(); return true;
                case 2: Color = i.ReadUInt32(); return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetEnabled(bool value) { Draft.Enabled = value; return this; }
            public Builder SetColor(uint value) { Draft.Color = value; return this; }
        }
    }
}
