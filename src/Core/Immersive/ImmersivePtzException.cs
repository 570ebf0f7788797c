using System;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    /// <summary>
    /// An immersive PTZ request did not give the expected answer.
    /// </summary>
    public class ImmersivePtzException : Exception
    {
        public ImmersivePtzException()
        {
        }

        public ImmersivePtzException(string message) : base(message)
        {
        }
    }
}
