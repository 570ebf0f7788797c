namespace Dranetia.Phoenix.Interfaces.Devices
{
    /// <summary>
    /// The kind of camera a video comes from, which picks the decoder's pipeline template.
    /// </summary>
    public enum PipelineType
    {
        Evo,
        Optera,
        Fisheye,
        Snowbird
    }
}
