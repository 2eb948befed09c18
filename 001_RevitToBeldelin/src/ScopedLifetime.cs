/*
 * Runs an action with an initial value on construction and with a second value on Dispose,
 * default(T) if omitted, so a using block sets a value and then resets it.
 */
using System;

namespace RevitToBeldelin
{
    public class ScopedLifetime<T> : IDisposable where T : struct
    {
        private readonly T _disposingVal;
        private readonly Action<T> _action;

        public ScopedLifetime(Action<T> action, T initVal) : this(action, initVal, default(T))
        {
        }

        public ScopedLifetime(Action<T> action, T initVal, T disposingVal)
        {
            _disposingVal = disposingVal;
            _action = action;
            action(initVal);
        }
        public void Dispose() => _action(_disposingVal);
    }

}
