/*
 * A two-state button that flips between styleData and styleData2 on click and raises a Toggle
 * event, with the onToggle actions initialized in afterInit.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using iGUI;

public class iGUIToggleButtonExtented : iGUIButtonExtended
{
    static int hash;

    public ButtonStyle styleData2;

    public bool enableClickCallback = true;

    public iGUIAction[] onToggle = new iGUIAction[0];

    static iGUIToggleButtonExtented()
    {
        // This type-name hash seeds GUIUtility.GetControlID in Awake.
        hash = "iGUIToggleButtonExtented".GetHashCode();
    }

    protected override void Awake()
    {
        base.Awake();

        id = GUIUtility.GetControlID(hash, FocusType.Passive);

        clickCallback += clickCallbackImplemetation;
        UpdateStyle();
    }

    private int _currentState;
    public int CurrentState
    {
        get { return _currentState; }
        set
        {
            // Assigning the current value again skips the style refresh.
            if (_currentState == value)
            {
                return;
            }

            _currentState = value;
            UpdateStyle();
        }
    }

    [NonSerialized]
    [HideInInspector]
    public iGUIEventCallback toggleCallback;

    /// <summary>
    /// The Toggle event fires on every click, even when enableClickCallback is false or the state
    /// is outside 0–1. The state flips 0 → 1 → 0, and any other value is left as it is.
    /// </summary>
    private void clickCallbackImplemetation(iGUIElement caller)
    {
        triggerEvent("Toggle");

        if (enableClickCallback == false)
        {
            return;
        }

        if (CurrentState < 0 || CurrentState > 1)
        {
            return;
        }

        CurrentState = (CurrentState + 1) % 2;
    }

    /// <summary>
    /// State 1 selects styleData2; every other value, including negatives, uses styleData.
    /// </summary>
    protected override void UpdateStyle()
    {
        ButtonStyle currentStyleData = (CurrentState == 1) ? styleData2 : styleData;

        UpdateStyle(currentStyleData);
    }

    public override List<string> getEventNames()
    {
        base.getEventNames();
        eventNames.Add("Toggle");
        return eventNames;
    }

    protected override void afterInit()
    {
        initActions(onToggle);
    }
}
