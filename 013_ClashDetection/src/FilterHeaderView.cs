/*
 * Shows one filter header row: a label, a selected-item count with a clear button, and a select
 * toggle. Awake forwards toggle and clear clicks to the OnSelectClick and OnClearClick events,
 * which fire only when they have subscribers. Refresh sets all display state from outside, and
 * ResetEvents drops every subscriber at once.
 */
using System;
using fts;
using iGUI;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class FilterHeaderView : MonoBehaviour, IView
{
    public event Action OnSelectClick;
    public event Action OnClearClick;
    
    [SerializeField]
    public iGUIElement container;
    
    [SerializeField]
    ToggleButton toggle;
    [SerializeField]
    Element labelElem;
    [SerializeField]
    Element countElement;
    [SerializeField]
    Element clearBtn;

    public GameObject gObject { get { return gameObject; } }

    #region Unity

    void Awake()
    {
        toggle.clickCallback += HandleSelectClick;
        clearBtn.clickCallback += HandleClearClick;
    }

    #endregion

    public void SetY(float y)
    {
        // Writes y straight into the container's positionAndSize.
        container.positionAndSize.y = y;
    }

    public void ResetEvents()
    {
        // Assigning null removes all handlers, not just one.
        OnSelectClick = null;
        OnClearClick = null;
    }

    public bool IsOn()
    {
        return toggle.IsOn;
    }

    public void Refresh(string text, int count, bool selected)
    {
        labelElem.label.text = text;

        SetSelectedCount(count);
        
        Toggle(selected);
    }

    void SetSelectedCount(int count)
    {
        countElement.label.text = count.ToString();
        // A count of 0 hides both the number and the clear button; any positive count shows both.
        countElement.setEnabled(count > 0);
        clearBtn.setEnabled(count > 0);
    }

    void Toggle(bool selected)
    {
        // The toggle state is set as 1 or 0 from the flag.
        toggle.CurrentState = selected ? 1 : 0;
    }

    void HandleSelectClick()
    {
        if (OnSelectClick != null)
        {
            OnSelectClick();
        }
    }

    void HandleClearClick()
    {
        if (OnClearClick != null)
        {
            OnClearClick();
        }
    }
}
