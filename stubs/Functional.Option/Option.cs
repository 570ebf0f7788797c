// Stand-in for Functional.Option (the option-type library): the untyped Option, as the module
// calls it.
namespace Functional.Option
{
    /// <summary>
    /// Makes options: Option.None converts to an empty Option of any type, Option.Create wraps a
    /// value.
    /// </summary>
    public sealed class Option : OptionBase
    {
        private Option()
        {
        }

        public static Option None { get; } = new Option();

        public static Option<T> Create<T>(T value) => value;
    }

    /// <summary>
    /// Holds the generic None, which can't share a class with the None property.
    /// </summary>
    public abstract class OptionBase
    {
        public static Option<T> None<T>() => default(Option<T>);
    }
}
