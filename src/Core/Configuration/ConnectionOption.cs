namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// Whether a monitor is driven by this workstation (Direct) or by an enhanced decoder.
    /// </summary>
    public enum ConnectionOption
    {
        Direct,
        Decoder
    }
}
