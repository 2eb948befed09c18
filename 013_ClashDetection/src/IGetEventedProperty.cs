/*
 * A read-only value that raises OnChanged and passes it a value of type T.
 */
using System;

public interface IGetEventedProperty<T> : IHasValue<T>
{
    event Action<T> OnChanged;
}
