// Stand-in for NodaTime 1.x (the time library): the clock interface, as the module calls it.
namespace NodaTime
{
    /// <summary>
    /// A source of the current instant; tests may pass a clock of their own.
    /// </summary>
    public interface IClock
    {
        Instant Now { get; }
    }
}
