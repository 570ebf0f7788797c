namespace Dranetia.Phoenix.Common.Threading
{
    /// <summary>
    /// The dispatcher that the host hands to the decoder factories.
    /// </summary>
    public interface IDispatcher
    {
    }
}
