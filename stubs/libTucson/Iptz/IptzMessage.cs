// Stand-in for libTucson (the decoder client library): the base of the protobuf-style Iptz messages (immersive PTZ
// control), in the protobuf-csharp-port manner (immutable message, nested Builder), encoded with Google.Protobuf.
using System.IO;
using Google.Protobuf;

namespace libTucson.Iptz
{
    /// <summary>
    /// A message in protobuf binary form: fields are written in order, nested messages length-delimited.
    /// </summary>
    public abstract class IptzMessage<TMessage> where TMessage : IptzMessage<TMessage>, new()
    {
        internal abstract void WriteFields(CodedOutputStream output);

        /// <summary>Reads one field; false for an unknown field number, which is skipped.</summary>
        internal abstract bool ReadField(int field, CodedInputStream input);

        public void WriteTo(Stream stream)
        {
            var output = new CodedOutputStream(stream, true);
            WriteFields(output);
            output.Flush();
        }

        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            {
                WriteTo(stream);
                return stream.ToArray();
            }
        }

        /// <summary>Throws InvalidProtocolBufferException on malformed data.</summary>
        public static TMessage ParseFrom(byte[] data)
        {
            var message = new TMessage();
            var input = new CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if (!message.ReadField(WireFormat.GetTagFieldNumber(tag), input))
                {
                    input.SkipLastField();
                }
            }
            return message;
        }

        /// <summary>
        /// Base of the nested builders: setters change a private copy, Build hands out a copy of it.
        /// </summary>
        public abstract class BuilderBase
        {
            protected TMessage Draft { get; } = new TMessage();

            public TMessage Build()
            {
                return (TMessage)Draft.MemberwiseClone();
            }
        }
    }

    /// <summary>
    /// Writes and reads single fields.
    /// </summary>
    internal static class Wire
    {
        public static void Double(CodedOutputStream o, int field, double value)
        {
            o.WriteTag(field, WireFormat.WireType.Fixed64);
            o.WriteDouble(value);
        }

        public static void Bool(CodedOutputStream o, int field, bool value)
        {
            o.WriteTag(field, WireFormat.WireType.Varint);
            o.WriteBool(value);
        }

        public static void UInt32(CodedOutputStream o, int field, uint value)
        {
            o.WriteTag(field, WireFormat.WireType.Varint);
            o.WriteUInt32(value);
        }

        public static void String(CodedOutputStream o, int field, string value)
        {
            if (value != null)
            {
                o.WriteTag(field, WireFormat.WireType.LengthDelimited);
                o.WriteString(value);
            }
        }

        public static void Message<T>(CodedOutputStream o, int field, T value) where T : IptzMessage<T>, new()
        {
            if (value != null)
            {
                o.WriteTag(field, WireFormat.WireType.LengthDelimited);
                o.WriteBytes(ByteString.CopyFrom(value.ToByteArray()));
            }
        }

        public static T Message<T>(CodedInputStream input) where T : IptzMessage<T>, new()
        {
            return IptzMessage<T>.ParseFrom(input.ReadBytes().ToByteArray());
        }
    }
}
