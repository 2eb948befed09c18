/*
 * Presenter for one sheet row. It supplies the lowercased name as its filter string, pushes the
 * name and toggled state into the row view, and re-raises the view's double-click as its own event
 * while a view is attached.
 */
using ui6;
using UnityEngine;

using System;


public class SheetSelectablePresenter : ToggleablePresenter<SelectDocumentElementView, SheetFilterWarapper>, IFilterableByString, IDoubleClickable
{
    private string _filterString;
    public  event Action OnDoubleClick;
    string IFilterableByString.filterString => _filterString;

    public SheetSelectablePresenter(SheetFilterWarapper data, SelectDocumentElementView prefab, float height) : base(data, prefab, height)
    {
        // Lowercased once here, so filtering matches against the lowercase name.
        _filterString = data.nameStr.ToLower();
    }

    protected override void RefreshView()
    {
        if (base.IsViewExist)
        {
            base.View.Refresh(base.data.nameStr, base.IsToggled);
        }
    }

    protected override void SubscribeForView()
    {
        base.SubscribeForView();
        View.OnDoubleClick += View_OnDoubleClick;
    }

    protected override void UnsubscribeFromView()
    {
        base.UnsubscribeFromView();
        View.OnDoubleClick -= View_OnDoubleClick;
    }

    private void View_OnDoubleClick()
    {
        if (OnDoubleClick != null) OnDoubleClick();
    }

}
