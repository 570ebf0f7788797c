namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// The requested quality of a video; for JPEG pull streams it sets how often images are fetched.
    /// </summary>
    public enum VideoQuality
    {
        High,
        Low
    }
}
