namespace Dranetia.Phoenix.DataTypes.Streaming
{
    /// <summary>
    /// What a decoder was last told to do with a video: play it, or step it frame by frame.
    /// </summary>
    public enum DecoderOperation
    {
        Playback,
        Step
    }
}
