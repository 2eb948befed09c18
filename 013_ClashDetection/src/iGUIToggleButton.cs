/*
 * A button that cycles through a list of toggle states on each click, swapping its three
 * backgrounds and label text and running the state's onClick action. Assigning CurrentState
 * changes only the visuals and runs no action.
 */
using UnityEngine;
using System;
using iGUI;

public class iGUIToggleButton : iGUIButton
{
    public int CurrentState
    {
        get { return _currentState; }
        set
        {
            _currentState = value;
            if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState)
            {
                Set(toggleStates[_currentState]);
            }
        }
    }

    private int _currentState;
    public ToggleState[] toggleStates;

    // Use this for initialization
    void Start()
    {
        clickCallback += clickCallbackImplemetation;
        if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState)
        {
            Apply(toggleStates[_currentState]);
        }
    }

    /// <summary>
    /// A negative or out-of-range state, or a missing list, turns cycling off. Otherwise the index
    /// wraps: with three states, a click from 2 goes to 3 % 3 = 0.
    /// </summary>
    void clickCallbackImplemetation(iGUIElement caller)
    {
        if (_currentState < 0 || toggleStates == null || toggleStates.Length <= _currentState)
        {
            return;
        }

        _currentState++;
        _currentState %= toggleStates.Length;
        
        Apply(toggleStates[_currentState]);
    }

    /// <summary>
    /// Applies the visuals first, then starts the state's onClick action if one is set; Start also
    /// calls this for the initial state, so that state's action runs at startup.
    /// </summary>
    void Apply(ToggleState state)
    {
        Set(state);

        if (state == null)
        {
            return;
        }

        if (state.onClick == null)
        {
            return;
        }
        
        state.onClick.startActRoutine(this);
    }

    void Set(ToggleState state)
    {
        if (state == null)
        {
            return;
        }
        
        style.normal.background = state.normalBackground;
        style.hover.background = state.hoverBackground;
        style.active.background = state.activeBackground;
        
        label.text = state.text;
    }


    [Serializable]
    public class ToggleState
    {
        public Texture2D normalBackground;
        public Texture2D hoverBackground;
        public Texture2D activeBackground;
        public string text;
        public iGUIAction onClick;
    }
}
