namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    /// <summary>
    /// A rectangle: on a monitor in pixels, or within a video as fractions (0..1) for a crop.
    /// </summary>
    public class Region
    {
        public Region(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}
