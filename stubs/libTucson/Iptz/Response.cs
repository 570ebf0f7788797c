// Stand-in for libTucson (the decoder client library): Iptz response that the decoder sends back through
// OnVideoElementData, with the Id of its Request, the result and the data asked for.
using Google.Protobuf;

namespace libTucson.Iptz
{
    public sealed class Response : IptzMessage<Response>
    {
        public string Id { get; private set; } = "";
        public ActionResult Result { get; private set; }
        public Coordinates Coords { get; private set; }
        public DividerValues DividerValues { get; private set; }
        public CellLayout CellLayout { get; private set; }

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.String(o, 1, Id);
            Wire.Message(o, 2, Result);
            Wire.Message(o, 3, Coords);
            Wire.Message(o, 4, DividerValues);
            Wire.UInt32(o, 5, (uint)CellLayout);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: Id = i.ReadString(); return true;
                case 2: Result = Wire.Message<ActionResult>(i); return true;
                case 3: Coords = Wire.Message<Coordinates>(i); return true;
                case 4: DividerValues = Wire.Message<DividerValues>(i); return true;
                case 5: CellLayout = (CellLayout)i.ReadUInt32(); return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetId(string value) { Draft.Id = value; return this; }
            public Builder SetResult(ActionResult value) { Draft.Result = value; return this; }
            public Builder SetCoords(Coordinates value) { Draft.Coords = value; return this; }
            public Builder SetDividerValues(DividerValues value) { Draft.DividerValues = value; return this; }
            public Builder SetCellLayout(CellLayout value) { Draft.CellLayout = value; return this; }
        }
    }

    /// <summary>
    /// Whether a request succeeded, with a message on failure.
    /// </summary>
    public sealed class ActionResult : IptzMessage<ActionResult>
    {
        public bool Success { get; private set; }
        public string Message { get; private set; } = "";

        public static Builder CreateBuilder() => new Builder();

        internal override void WriteFields(CodedOutputStream o)
        {
            Wire.Bool(o, 1, Success);
            Wire.String(o, 2, Message);
        }

        internal override bool ReadField(int field, CodedInputStream i)
        {
            switch (field)
            {
                case 1: Success = i.ReadBool(); return true;
                case 2: Message = i.ReadString(); return true;
                default: return false;
            }
        }

        public sealed class Builder : BuilderBase
        {
            public Builder SetSuccess(bool value) { Draft.Success = value; return this; }
            public Builder SetMessage(string value) { Draft.Message = value; return this; }
        }
    }
}
