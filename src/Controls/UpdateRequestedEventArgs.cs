using System;

namespace Dranetia.Phoenix.UI.Tucson.Controls
{
    /// <summary>
    /// Asks the handlers to redraw the graphics, the video, or both.
    /// </summary>
    public class UpdateRequestedEventArgs : EventArgs
    {
        [Flags]
        public enum UpdateTypes
        {
            Graphic = 1,
            Video = 2,
            All = Graphic | Video
        }

        public static readonly UpdateRequestedEventArgs UpdateAll = new UpdateRequestedEventArgs(UpdateTypes.All);

        public static readonly UpdateRequestedEventArgs Graphic = new UpdateRequestedEventArgs(UpdateTypes.Graphic);

        public static readonly UpdateRequestedEventArgs Video = new UpdateRequestedEventArgs(UpdateTypes.Video);

        public UpdateRequestedEventArgs(UpdateTypes types)
        {
            Types = types;
        }

        /// <summary>
        /// What is to be redrawn.
        /// </summary>
        public UpdateTypes Types { get; }
    }
}
