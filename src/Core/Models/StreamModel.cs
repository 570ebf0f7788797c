/*
 * Common state for a played stream: a fixed id, URI and protocol, a fresh RecoveryData per
 * instance, and a replaceable last play parameter. Handle and the playing flag can only be set by
 * code in the same assembly.
 */
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.Interfaces.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core.Models
{
    public abstract class StreamModel
    {
        protected StreamModel(string uri, PlayParameter param, int id, ProtocolType protocol)
        {
            Uri = uri;
            RecoveryData = new RecoveryData();
            Id = id;
            LastPlayParameter = param;
            Protocol = protocol;
        }

        public int Id { get; }

        public string Uri { get; }

        public RecoveryData RecoveryData { get; }

        public uint Handle { get; internal set; }

        public bool IsPlaying { get; internal set; } = false;

        public PlayParameter LastPlayParameter { get; set; }

        public ProtocolType Protocol { get; }

        public override string ToString()
        {
            // Prints only Id and Handle, e.g. "Id=7000, Handle=0" before a handle is assigned.
            return nameof(Id) + "=" + Id + ", " +
                   nameof(Handle) + "=" + Handle;
        }
    }
}
