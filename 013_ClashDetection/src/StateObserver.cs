/*
 * Exposes as an evented bool whether the app's current screen equals one target screen, by
 * listening to FeaturesController state changes.
 */
using application.logic;
using aux;
using System;

public class StateObserver : IGetEventedProperty<bool>
{
    private ScreensEnum target;
    public bool Value { get; private set; }
    public event Action<bool> OnChanged;

    public StateObserver(ScreensEnum target)
    {
        this.target = target;
        var controller = Singleton<FeaturesController>.Instance;
        controller.CurrentStateChanged += ProcessStateChanging;
    }
    private void ProcessStateChanging(ScreensEnum arg1, ScreensEnum to)
    {
        var prev = Value;
        // OnChanged fires only on transitions. Moving between two non-target screens raises
        // nothing, and Value stays false until the first change.
        Value = to == target;
        if (prev != Value)
        {
            OnChanged?.Invoke(Value);
        }
    }
}
