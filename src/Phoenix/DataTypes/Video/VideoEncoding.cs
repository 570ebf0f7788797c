namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// The encoding a decoder reports for a video.
    /// </summary>
    public enum VideoEncoding
    {
        Unknown,
        DranetiaH264Main,
        DranetiaH264Baseline,
        DranetiaJpeg,
        GenericRfc6184
    }
}
