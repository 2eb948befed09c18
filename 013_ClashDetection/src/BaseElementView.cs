/*
 * Base for list item views that wrap one toggle button, turning its clicks into Clicked or
 * ShiftClicked events and letting subclasses fill the view from a data item.
 */
using System;
using ui;
using ui6;
using ui.common;
using UnityEngine;

public abstract class BaseElementView<SPECIFIC_DATA> : BaseViewIGUI
{
    [SerializeField]
    protected ToggleButton toggle;

    [SerializeField]
    public float height;

    public abstract void RefreshFromData(SPECIFIC_DATA value);

    public event Action Clicked, ShiftClicked;

    void Awake()
    {
        toggle.clickCallback += HandleClick;
        toggle.clickCallbackWithDetails += HandleClickWithDetails;
    }

    private void HandleClick()
    {
        if (Clicked != null)
        {
            Clicked();
        }
    }

    /// <summary>
    /// A detailed click with Shift held raises ShiftClicked; any other detailed click raises
    /// Clicked, as HandleClick does for the plain callback.
    /// </summary>
    private void HandleClickWithDetails(EventWrapper details)
    {
        if (details.Modifiers.Has(EventModifiers.Shift))
        {
            if (ShiftClicked != null)
            {
                ShiftClicked();
            }
        }
        else
        {
            if (Clicked != null)
            {
                Clicked();
            }
        }
    }

    public virtual void SetToggled(bool state)
    {
        toggle.CurrentState = state ? 1 : 0;
    }
}
