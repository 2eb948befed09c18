/*
 * Defines the model and view of one toggle row, a search request that filters rows by name, and a
 * builder type for such lists. The model holds a named item and an on/off state. RefreshView
 * clears the view's click handlers and rebinds them to the model's OnClick, so a recycled view
 * reports clicks only to the model it currently shows.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ToggleModel5 : ViewModelBase<ToogleIView5>
{
    public event Action OnClick = () => { };
    public bool state;
    public IGotName data;

    public ToggleModel5(IGotName data)
    {
        this.data = data;
    }

    public void Refresh()
    {
        RefreshView();
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            View.ResetEvents();
            View.onClick += () =>
            {
                OnClick();
            };
            View.Refresh(data.nameStr, state);
        }
    }
}

internal class ToggleModel5SearchRequest : SearchRequest5<ToggleModel5>
{
    public override bool MatchFilter(ToggleModel5 item)
    {
        // An empty search matches every item; otherwise items with no data fail and the rest are
        // tested with wildcardRegex on their name.
        if (StringRequest == String.Empty)
            return true;

        if (item.data == null)
            return false;

        if (wildcardRegex.IsMatch(item.data.nameStr))
            return true;

        return false;
    }

    public ToggleModel5SearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
        : base(view, orderId, false)
    {
    }
}

public class TogglesListBuilder5 : ReusableItemController5<ToggleModel5, ToogleIView5>
{
}

public class ToogleIView5 : MonoBehaviour, IView5
{
    public event System.Action onClick;
 
    [SerializeField] private RectTransform rect;
    [SerializeField] private ui5.TextButtonToggle5 toggle;

    private void Awake()
    {
        toggle.clickCallback += () => {
            if (onClick != null)
                onClick();
        };
    }

    public bool reparentOnRecycle
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Drops all click handlers so a previous model no longer receives clicks from this view.
    /// </summary>
    public void ResetEvents()
    {
        onClick = null;
    }

    public void Refresh(string name, bool state)
    {
        toggle.Title = name;
        toggle.SetState(state);
    }

    /// <summary>
    /// Rows are placed downward from the top, so a row offset y gets a negative anchored y.
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }
}
