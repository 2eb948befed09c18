/*
 * Evented property variants: a settable one, one that clamps set values to a range, and a
 * read-only boolean that reports the negation of another.
 */
using iGUI;
using System;

public class EventedProperty<T> : EventedPropertyGet<T>, IEventedProperty<T>
{
    /// <summary>
    /// Re-exposes the base value with a public setter; change events come from the base.
    /// </summary>
    public new T Value
    {
        get
        {
            return base.Value;
        }
        set
        {
            base.Value = value;
        }
    }

    public EventedProperty() : base(default(T), null)
    {
    }

    public EventedProperty(T value) : base(value, null)
    {
    }

    public EventedProperty(T defaultVal, System.Collections.Generic.IEqualityComparer<T> comaprer) : base(defaultVal, comaprer)
    {
    }
}

public class EventedPropertyWithLimits<T> : EventedProperty<T>, IEventedProperty<T>
{
    public readonly T minValue;

    public readonly T maxValue;

    private readonly System.Collections.Generic.IComparer<T> comparer;

    /// <summary>
    /// Values are clamped with Comparer&lt;T&gt;.Default: with limits 0..10, setting 15 stores 10
    /// and setting -3 stores 0. The min check runs first, so if min exceeds max, max wins. The
    /// clamp applies only when set through this type; an EventedProperty&lt;T&gt; reference reaches
    /// the base setter instead.
    /// </summary>
    public new T Value
    {
        get
        {
            return base.Value;
        }
        set
        {
            value = comparer.Compare(value, minValue) < 0 ? minValue : value;
            value = comparer.Compare(maxValue, value) < 0 ? maxValue : value;
            base.Value = value;
        }
    }

    public EventedPropertyWithLimits(){
        comparer = System.Collections.Generic.Comparer<T>.Default;
    }

    public EventedPropertyWithLimits(T value, T minValue, T maxValue) : base(value)
    {
        comparer = System.Collections.Generic.Comparer<T>.Default;
        this.minValue = minValue;
        this.maxValue = maxValue;
    }
}

public class PropertyNot : IGetEventedProperty<bool>
{
    public bool Value
    {
        get
        {
            return !toReverse.Value;
        }
    }

    public event Action<bool> OnChanged;

    private IGetEventedProperty<bool> toReverse;

    public PropertyNot(IGetEventedProperty<bool> toReverse)
    {
        this.toReverse = toReverse;
        toReverse.OnChanged += ToReverse_OnChanged;
    }

    /// <summary>
    /// Value is computed on read, so the event carries the negation of the new source value; a
    /// source of false gives true.
    /// </summary>
    private void ToReverse_OnChanged(bool valueToReverse)
    {
        if (OnChanged != null)
            OnChanged(Value);
    }
}
