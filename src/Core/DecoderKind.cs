namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Where a decoder runs: on this workstation, or as an enhanced decoder device.
    /// </summary>
    public enum DecoderKind
    {
        Local,
        Enhanced
    }
}
