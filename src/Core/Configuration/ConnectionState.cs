namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// The outcome of the last attempt to connect a monitor's decoder.
    /// </summary>
    public enum ConnectionState
    {
        NotConnected,
        Connected,
        FailedConnection
    }
}
