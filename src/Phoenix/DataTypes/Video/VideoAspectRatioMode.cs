namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// How a video fits its region: keeping its own aspect ratio, or filling the region and
    /// cropping what does not fit.
    /// </summary>
    public enum VideoAspectRatioMode
    {
        KeepAspectRatio,
        FillWithCropping
    }
}
