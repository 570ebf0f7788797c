/*
 * StreamDetail that passes the constant 30 to its base constructor.
 */
namespace Dranetia.Phoenix.UI.Tucson.Core
{
    public class AudioDetail : StreamDetail
    {
        private const int DEFAULT_FRAME_RATE = 30;

        public AudioDetail() : base(DEFAULT_FRAME_RATE)
        {
        }
    }
}
