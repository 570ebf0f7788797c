namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// Clockwise rotation of a video; each value is its angle in degrees.
    /// </summary>
    public enum VideoRotation
    {
        Rotation0 = 0,
        Rotation90 = 90,
        Rotation180 = 180,
        Rotation270 = 270
    }
}
