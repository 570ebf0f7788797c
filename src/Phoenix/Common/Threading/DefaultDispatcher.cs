namespace Dranetia.Phoenix.Common.Threading
{
    /// <summary>
    /// The dispatcher for a host that has none of its own, as when the module is started without
    /// a user interface.
    /// </summary>
    public sealed class DefaultDispatcher : IDispatcher
    {
    }
}
