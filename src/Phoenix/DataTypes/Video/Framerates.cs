namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// Frames per second a decoder decoded and rendered.
    /// </summary>
    public class Framerates
    {
        public Framerates(float decodedFramerate, float renderedFramerate)
        {
            DecodedFramerate = decodedFramerate;
            RenderedFramerate = renderedFramerate;
        }

        public float DecodedFramerate { get; }

        public float RenderedFramerate { get; }
    }
}
