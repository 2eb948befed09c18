/*
 * Combines several evented booleans into one. Each subscribed input's change triggers a
 * recalculation through the subclass's CalculateState, and OnChanged fires only when the combined
 * Value flips. AllTrueProps yields true when no input is false, and AnyTrueProps yields true when
 * at least one input is true, so with no inputs they give true and false respectively.
 */
using System.Collections.Generic;

public abstract class FlagProps : IGetEventedProperty<bool>, IHasValue<bool>
{
    protected abstract bool CalculateState();

    protected List<IGetEventedProperty<bool>> flags;
    public bool Value { get; private set; }
    public event System.Action<bool> OnChanged;

    public FlagProps(params IGetEventedProperty<bool>[] props)
    {
        flags = new List<IGetEventedProperty<bool>>();
        // Value starts false, so a first result of true raises OnChanged, but no subscriber can
        // exist yet inside the constructor.
        Refresh(props);
    }

    public void Refresh(params IGetEventedProperty<bool>[] props)
    {
        // Refresh replaces the inputs rather than appending to them: all previous inputs are
        // unsubscribed first, so no input stays subscribed twice.
        UnsubscribeAndClear();

        if (props != null)
        {
            for (int i = 0; i < props.Length; i++)
            {
                AddProp(props[i]);
            }
        }

        UpdateState();
    }

    public void Add(IGetEventedProperty<bool> prop)
    {
        AddProp(prop);
        UpdateState();
    }

    public void UnsubscribeAndClear(bool updateState = false)
    {
        for (int i = 0; i < flags.Count; i++)
        {
            // UpdateState here resolves to the bool overload, the same delegate AddProp
            // subscribed, so the removal matches.
            flags[i].OnChanged -= UpdateState;
        }

        flags.Clear();


        if (updateState)
        {
            UpdateState();
        }
    }

    /// <summary>
    /// This adapter matches Action&lt;bool&gt; so it can be attached to each input's OnChanged. It
    /// ignores the received value and recalculates the whole state.
    /// </summary>
    void UpdateState(bool someValueChanged)
    {
        UpdateState();
    }

    private void AddProp(IGetEventedProperty<bool> prop)
    {
        if (prop != null)
        {
            flags.Add(prop);
            prop.OnChanged += UpdateState;
        }
    }

    private void UpdateState()
    {
        var prevVal = Value;
        Value = CalculateState();
        if(prevVal != Value && OnChanged != null)
        {
            OnChanged(Value);
        }
    }
}

public class AllTrueProps : FlagProps
{
    public AllTrueProps(List<IGetEventedProperty<bool>> props) : base(props.ToArray())
    {
    }

    public AllTrueProps(params IGetEventedProperty<bool>[] props) : base(props)
    {
    }

    protected override bool CalculateState()
    {
        for (int i = 0; i < flags.Count; i++)
        {
            if (flags[i].Value == false)
            {
                return false;
            }
        }
        return true;
    }
}

public class AnyTrueProps : FlagProps
{
    public AnyTrueProps(List<IGetEventedProperty<bool>> props) : base(props.ToArray())
    {
    }

    public AnyTrueProps(params IGetEventedProperty<bool>[] props) : base(props)
    {
    }

    protected override bool CalculateState()
    {
        for (int i = 0; i < flags.Count; i++)
        {
            if (flags[i].Value == true)
            {
                return true;
            }
        }
        return false;
    }
}
