// Stand-in for libTucson (the decoder client library): Iptz request sent through videoElementCtrl; it carries an
// Id (echoed by the Response) and one action.
using Google.Protobuf;

namespace libTucson.Iptz
{
    public sealed class Request : IptzMessage<Request>
    {
        public string Id { get; private set; } = "";
        public PtzVelocities PtzVelocities { get; private set; }
        public Drag Drag { get; private set; }
        public GetAbsoluteCoords GetAbsoluteCoords { get; private set; }
        public Coordinates SetAbsoluteCoords { get; private set; }
        public bool GetDividerValues { get; private set; }
        public SetDividerPosition SetDividerPosition { get; private set; }
        public bool GetCellLayout { get; private set; }
        public bool HasSetCellLayout { get; private set; }
        public CellLayout SetCellLayout { get; private set; }
        public OverlayLineSettings ShowImmersiveAreaOnPanoramic { get; private set; }
        public Coordinates GetAbsoluteCoordsFromCellCoords { get; private set; }
        public Coordinates GetCellCoordsFromAbsoluteCoords { get; private set; }
        public Coordinates SetZoomUnderCellCoords { get; private set; }
        public OverlayLineSettings ShowLinkedPtzIndicator { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.String(o, 1, Id);
            Wire.Message(o, 2, PtzVelocities);
            Wire.Message(o, 3, Drag);
            Wire.Message(o, 4, GetAbsoluteCoords);
            Wire.Message(o, 5, SetAbsoluteCoords);
            if (GetDividerValues)
            {
                Wire.Bool(o, 6, true);
            }
            Wire.Message(o, 7, SetDividerPosition);
            if (GetCellLayout)
            {
                Wire.Bool(o, 8, true);
            }
            if (HasSetCellLayout)
            {
                Wire.UInt32(o, 9, (uint)SetCellLayout);
            }
            Wire.Message(o, 10, ShowImmersiveAreaOnPanoramic);
            Wire.Message(o, 11, GetAbsoluteCoordsFromCellCoords);
            Wire.Message(o, 12, GetCellCoordsFromAbsoluteCoords);
            Wire.Message(o, 13, SetZoomUnderCellCoords);
            Wire.Message(o, 14, ShowLinkedPtzIndicator);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: Id = i.ReadString(); return true;
                case 2: PtzVelocities = Wire.Message<PtzVelocities>(i); return true;
                case 3: Drag = Wire.Message<Drag>(i); return true;
                case 4: GetAbsoluteCoords = Wire.Message<GetAbsoluteCoords>(i); return true;
                case 5: SetAbsoluteCoords = Wire.Message<Coordinates>(i); return true;
                case 6: GetDividerValues = i.ReadBool(); return true;
                case 7: SetDividerPosition = Wire.Message<SetDividerPosition>(i); return true;
                case 8: GetCellLayout = i.ReadBool(); return true;
                case 9: SetCellLayout = (CellLayout)i.ReadUInt32(); HasSetCellLayout = true; return true;
                case 10: ShowImmersiveAreaOnPanoramic = Wire.Message<OverlayLineSettings>(i); return true;
                case 11: GetAbsoluteCoordsFromCellCoords = Wire.Message<Coordinates>(i); return true;
                case 12: GetCellCoordsFromAbsoluteCoords = Wire.Message<Coordinates>(i); return true;
                case 13: SetZoomUnderCellCoords = Wire.Message<Coordinates>(i); return true;
                case 14: ShowLinkedPtzIndicator = Wire.Message<OverlayLineSettings>(i); return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetId(string value) { Draft.Id = value; return this; }
            public Builder SetPtzVelocities(PtzVelocities value) { Draft.PtzVelocities = value; return this; }
            public Builder SetDrag(Drag value) { Draft.Drag = value; return this; }
            public Builder SetGetAbsoluteCoords(GetAbsoluteCoords value) { Draft.GetAbsoluteCoords = value; return this; }
            public Builder SetSetAbsoluteCoords(Coordinates value) { Draft.SetAbsoluteCoords = value; return this; }
            public Builder SetGetDividerValues(bool value) { Draft.GetDividerValues = value; return this; }
            public Builder SetSetDividerPosition(SetDividerPosition value) { Draft.SetDividerPosition = value; return this; }
            public Builder SetGetCellLayout(bool value) { Draft.GetCellLayout = value; return this; }
            public Builder SetSetCellLayout(CellLayout value) { Draft.SetCellLayout = value; Draft.HasSetCellLayout = true; return this; }
            public Builder SetShowImmersiveAreaOnPanoramic(OverlayLineSettings value) { Draft.ShowImmersiveAreaOnPanoramic = value; return this; }
            public Builder SetGetAbsoluteCoordsFromCellCoords(Coordinates value) { Draft.GetAbsoluteCoordsFromCellCoords = value; return this; }
            public Builder SetGetCellCoordsFromAbsoluteCoords(Coordinates value) { Draft.GetCellCoordsFromAbsoluteCoords = value; return this; }
            public Builder SetSetZoomUnderCellCoords(Coordinates value) { Draft.SetZoomUnderCellCoords = value; return this; }
            public Builder SetShowLinkedPtzIndicator(OverlayLineSettings value) { Draft.ShowLinkedPtzIndicator = value; return this; }
        }
    }
}
