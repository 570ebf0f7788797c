namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// How late frames were shown: the share of late frames and their average lateness.
    /// </summary>
    public class DisplayJitter
    {
        public DisplayJitter(float lateFramesRatio, long avgFrameLatenessInUSec)
        {
            LateFramesRatio = lateFramesRatio;
            AvgFrameLatenessInUSec = avgFrameLatenessInUSec;
        }

        public float LateFramesRatio { get; }

        public long AvgFrameLatenessInUSec { get; }
    }
}
