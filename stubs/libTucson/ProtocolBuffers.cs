// Stand-in for the protocol buffers runtime libTucson was built with (Google.ProtocolBuffers): the namespace only,
// which exists for a using directive once it holds a type.
namespace Google.ProtocolBuffers
{
    internal static class Namespace
    {
    }
}
