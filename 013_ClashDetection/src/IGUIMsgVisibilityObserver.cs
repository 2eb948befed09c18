/*
 * Combines any number of boolean evented properties into one flag that is true while any of them
 * is true, backed by an AnyTrueProps. The two subclasses are reached through LSingleton, so
 * callers register visibility properties through static methods without holding an instance. Only
 * the scrolling variant also offers a static change event, which forwards subscriptions to the
 * shared instance's OnChanged.
 */
using System;
using aux;

public class IGUIMsgWithScroll_VisibilityObserver : DynamicAnyPropsObserver
{
    static IGUIMsgWithScroll_VisibilityObserver instance => LSingleton<IGUIMsgWithScroll_VisibilityObserver>.Instance;

    public static void RegisterS(IGetEventedProperty<bool> visibility)
    {
        instance.AddToAnyFlags(visibility);
    }

    public static event Action<bool> OnChangedS
    {
        add => instance.OnChanged += value;
        remove => instance.OnChanged -= value;
    }
}

public class IGUIMsg_VisibilityObserver : DynamicAnyPropsObserver
{
    static IGUIMsg_VisibilityObserver instance => LSingleton<IGUIMsg_VisibilityObserver>.Instance;

    public static void RegisterS(IGetEventedProperty<bool> visibility)
    {
        instance.AddToAnyFlags(visibility);
    }
}

public class DynamicAnyPropsObserver : IGetEventedProperty<bool>
{
    public bool Value => flagsAny.Value;

    public event Action<bool> OnChanged
    {
        add => flagsAny.OnChanged += value;
        remove => flagsAny.OnChanged -= value;
    }

    public void AddToAnyFlags(IGetEventedProperty<bool> visibility)
    {
        flagsAny.Add(visibility);
    }

    private AnyTrueProps flagsAny = new AnyTrueProps();
}
