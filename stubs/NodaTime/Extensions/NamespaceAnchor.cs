// Stand-in for NodaTime 1.x (the time library): the module imports NodaTime.Extensions but calls
// nothing in it, and a namespace of a referenced assembly exists only while it holds a type.
namespace NodaTime.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}
