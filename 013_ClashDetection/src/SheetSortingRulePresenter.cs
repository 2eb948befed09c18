/*
 * Holds one sort condition and manages a pooled row view for it. Create spawns the view, paints it
 * and subscribes to its buttons; Release unsubscribes and recycles the view. Toggling direction
 * replaces Rule with a new condition and repaints the row, while the remove click is forwarded to
 * the popup. Every hit test returns false when no view exists.
 */
using System;
using static DocumentsGallery;
using ui6;
using UnityEngine;

public class SheetSortingRulePresenter : IDrawableCustomHeight
{
    /// <summary>
    /// Read by the popup when building its result; toggling replaces this value rather than
    /// changing it.
    /// </summary>
    public SortingCondition Rule;

    private SheetSortingRuleView viewPrefab;
    private SheetSortingRuleView view;

    public bool IsViewExist => view != null;
    public event Action OnButtonRemoveClicked;

    public bool isFiltered { get; set; }

    public SheetSortingRulePresenter(SortingCondition rule, SheetSortingRuleView prefab)
    {
        this.Rule = rule;
        this.viewPrefab = prefab;
    }

    public void Create(Transform parent)
    {
        // Does nothing when a view already exists, so repeated calls neither spawn a second view
        // nor subscribe twice.
        if (!IsViewExist)
        {
            view = viewPrefab.Spawn(parent);
            RefreshView();
            Subscribe();
        }
    }

    public void Release()
    {
        if (IsViewExist)
        {
            Unsubscribe();
            view.Recycle();
            view = null;
        }
    }

    void RefreshView()
    {
        if (IsViewExist)
        {
            view.RefreshDropLine(SheetSortingRuleView.eDropPosition.None);
            view.Refresh(Rule);
        }
    }

    void Subscribe()
    {
        if (IsViewExist)
        {
            view.OnToggleAscendingClicked += HandleToggleAscending;
            view.OnRemoveClicked += OnButtonRemoveClickHandler;
        }
    }

    void Unsubscribe()
    {
        if (IsViewExist)
        {
            view.OnToggleAscendingClicked -= HandleToggleAscending;
            view.OnRemoveClicked -= OnButtonRemoveClickHandler;
        }
    }

    private void HandleToggleAscending()
    {
        Rule = new SortingCondition(Rule.parameter, !Rule.accending);
        RefreshView();
    }

    void OnButtonRemoveClickHandler()
    {
        OnButtonRemoveClicked?.Invoke();
    }

    /// <summary>
    /// Needs a view, so call this only after Create.
    /// </summary>
    public void SetPosition(float x, float y)
    {
        view.SetPosition(x, y);
    }

    public void SetDropPosition(SheetSortingRuleView.eDropPosition pos)
    {
        if (IsViewExist)
        {
            view.RefreshDropLine(pos);
        }
    }

    public bool IsDragStartHandled(Vector2 mouse)
    {
        return IsViewExist && view.IsDragStartHandled(mouse);
    }

    public bool IsDragHandler(Vector2 mouse)
    {
        return IsViewExist && view.IsDragHandled(mouse);
    }

    /// <summary>
    /// Uses the drag-start area, so hovering counts only over the row's drag handle.
    /// </summary>
    public bool IsHoverHandled(Vector2 mouse)
    {
        return IsViewExist && view.IsDragStartHandled(mouse);
    }

    public bool IsMouseYHigher(Vector2 mouse)
    {
        return IsViewExist && view.IsMouseYHigher(mouse);
    }

    /// <summary>
    /// Every row has a fixed height of 33.
    /// </summary>
    public float height => 33;
}
