/*
 * Holds a T value that subclasses set through the protected Value setter. OnChanged is raised with
 * the new value only when the stored comparer finds it differs from the previous one. Dispose
 * drops all subscribers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;


public class EventedPropertyGet<T> : IGetEventedProperty<T>, IHasValue<T>, IDisposable
{
    T _prop;
    private IEqualityComparer<T> comaprer;

    public T Value { get { return _prop; } protected set { var previous = _prop; _prop = value; if (!comaprer.Equals(previous, _prop) && OnChanged != null) { OnChanged(_prop); } } }

    public event Action<T> OnChanged;

    /// <summary>
    /// A null comparer falls back to EqualityComparer&lt;T&gt;.Default. The initial value is stored
    /// directly and raises no event.
    /// </summary>
    public EventedPropertyGet(T defaultVal = default(T), IEqualityComparer<T> comaprer = null)
    {
        if (comaprer != null)
        {
            this.comaprer = comaprer;
        }
        else
        {
            this.comaprer = EqualityComparer<T>.Default;
        }

        _prop = defaultVal;

    }

    public void Dispose()
    {
        OnChanged = null;
    }

}
