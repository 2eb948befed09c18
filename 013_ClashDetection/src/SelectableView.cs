/*
 * Three small selectable views for a colour, a priority and a status. Each subscribes in Awake to
 * its button's click and re-raises it as its own OnClick event. Refresh draws the value and shows
 * whether it is selected.
 */
using iGUI;
using ui.common;
using ui6;
using UnityEngine;

public class SelectableColor : BaseViewIGUI, IClickable
{
    [SerializeField] ToggleButton toggle;
    [SerializeField] Element colorElem;
    [SerializeField] public float height;

    public event System.Action OnClick;

    void Awake()
    {
        toggle.clickCallback += HandleClick;
    }

    void HandleClick()
    {
        OnClick?.Invoke();
    }

    public void Refresh(markup.ColorTypeEnum data, bool state)
    {
        // A true state maps to toggle state 1 and false to 0; the colour is converted from the
        // markup colour enum.
        toggle.CurrentState = state ? 1 : 0;
        colorElem.backgroundColor = ColorsDef.ConvertToColor(data);
    }
}

public class SelectablePriority : BaseViewIGUI, IClickable
{
    [SerializeField] iGUIAreaButton area;
    [SerializeField] iGUIElement highlight;
    [SerializeField] MarkerPriority priority;
    [SerializeField] public float height;    

    public event System.Action OnClick;

    void Awake()
    {
        area.clickCallback += HandleClick;
    }

    void HandleClick(iGUIElement caller)
    {
        OnClick?.Invoke();
    }

    public void Refresh(IssuePriorityData data, bool state)
    {
        priority.Refresh(data);
        // The highlight element is enabled only while state is true, after the priority marker is
        // redrawn.
        highlight.setEnabled(state);
    }
}

public class SelectableStatus : BaseViewIGUI, IClickable
{
    [SerializeField] iGUIAreaButton area;
    [SerializeField] iGUIElement highlight;
    [SerializeField] MarkerStatus status;
    [SerializeField] public float height;

    public event System.Action OnClick;

    void Awake()
    {
        area.clickCallback += HandleClick;
    }

    void HandleClick(iGUIElement caller)
    {
        OnClick?.Invoke();
    }

    public void Refresh(MarkersHelper.Status data, bool state)
    {
        // The status marker is refreshed with null as its second argument; only the highlight
        // reflects selection.
        status.Refresh(data, null);
        highlight.setEnabled(state);
    }
}
