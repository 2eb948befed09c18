/*
 * Three mutually exclusive toggles that pick pins, markups or neither. A click only reports the
 * chosen mode through OnFilterModeClick; the toggles change their look only when the owner calls
 * SetFilterState, which turns on exactly the one that matches.
 */
using System;
using UnityEngine;

public class MarkupsToggle3Way : MonoBehaviour {

    public enum FilterMode
    {
        PINS,
        MARKUPS,
        NONE
    }

    [SerializeField]
    public iGUI.iGUIElement container;

    [SerializeField]
    private ComplexToggle pinsToggle, markupsToggle, noneToggle;

    #region events

    public event Action<FilterMode> OnFilterModeClick;

    #endregion
    #region init

    void Awake()
    {
        pinsToggle.clickCallback += e => FireFilterClick(FilterMode.PINS);
        markupsToggle.clickCallback += e => FireFilterClick(FilterMode.MARKUPS);
        noneToggle.clickCallback += e => FireFilterClick(FilterMode.NONE);
    }

    #endregion
    #region methods

    public void SetFilterState(FilterMode mode)
    {
        // Every toggle is set, so switching modes also turns the previous one off.
        pinsToggle.SetState(mode == FilterMode.PINS);
        markupsToggle.SetState(mode == FilterMode.MARKUPS);
        noneToggle.SetState(mode == FilterMode.NONE);
    }

    void FireFilterClick(FilterMode mode)
    {
        if (OnFilterModeClick != null)
        {
            OnFilterModeClick.Invoke(mode);
        }
    }

    #endregion

}
