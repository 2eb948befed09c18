/*
 * A boolean evented property that is true while a watched property equals a target value. It is
 * recomputed on every change of the source, using the given comparer or the type's default
 * equality.
 */
using iGUI;
using System;

public class EventedPropObserver<T> : EventedPropertyGet<bool>
{
    private T targetValue;

    private IGetEventedProperty<T> sourceProp;
    
    private System.Collections.Generic.IEqualityComparer<T> comaprer;

    public EventedPropObserver(T targetValue, IGetEventedProperty<T> sourceProp, System.Collections.Generic.IEqualityComparer<T> comaprer = null) : base(false, null)
    {
        if (comaprer != null)
            this.comaprer = comaprer;
        else
            this.comaprer = System.Collections.Generic.EqualityComparer<T>.Default;

        this.targetValue = targetValue;
        this.sourceProp = sourceProp;

        RefreshValue();
        sourceProp.OnChanged += (v) => RefreshValue();
    }

    void RefreshValue()
    {
        base.Value = comaprer.Equals(targetValue, sourceProp.Value);
    }
}
