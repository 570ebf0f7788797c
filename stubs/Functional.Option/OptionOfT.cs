// Stand-in for Functional.Option (the option-type library): Option<T>, as the module calls it.
using System;

namespace Functional.Option
{
    /// <summary>
    /// A value that may be missing. The default value holds nothing, and so does an option made
    /// from null.
    /// </summary>
    public struct Option<T>
    {
        private readonly T _value;

        private Option(T value)
        {
            _value = value;
            HasValue = value != null;
        }

        public static Option<T> None => default(Option<T>);

        public bool HasValue { get; }

        /// <summary>
        /// The value; throws InvalidOperationException when there is none.
        /// </summary>
        public T Value => HasValue ? _value : throw new InvalidOperationException($"The Option<{typeof(T).Name}> has no value.");

        /// <summary>
        /// The value, or default(T) when there is none.
        /// </summary>
        public T ValueOrDefault => _value;

        /// <summary>
        /// Runs some with the value, or none when there is no value; a null action is skipped.
        /// </summary>
        public void Match(Action none = null, Action<T> some = null)
        {
            if (HasValue)
            {
                some?.Invoke(_value);
            }
            else
            {
                none?.Invoke();
            }
        }

        public TOut Match<TOut>(Func<TOut> none, Func<T, TOut> some) => HasValue ? some(_value) : none();

        public static implicit operator Option<T>(T value) => new Option<T>(value);

        public static implicit operator Option<T>(Option none) => default(Option<T>);
    }
}
