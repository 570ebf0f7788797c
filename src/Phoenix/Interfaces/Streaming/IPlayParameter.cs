using NodaTime;

namespace Dranetia.Phoenix.Interfaces.Streaming
{
    /// <summary>
    /// What to play: from Anchor (stream time) at Speed, counted from the moment Initiated.
    /// </summary>
    public interface IPlayParameter
    {
        Instant Anchor { get; }

        Instant Initiated { get; }

        double Speed { get; }
    }
}
