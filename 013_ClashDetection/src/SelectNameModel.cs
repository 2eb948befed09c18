/*
 * Model for one row of the name list: it writes the name onto its bound view and forwards that
 * view's clicks to OnClick.
 */
using System;
using UnityEngine;

public class SelectNameModel : ViewModelBase<SelectNameView>
{
    public IGotName name;
    public Action OnClick = () => { };

    public SelectNameModel(IGotName name)
    {
        this.name = name;
    }
    protected override void RefreshView()
    {
        if (View != null)
        {
            // Resetting first drops handlers left by an earlier model when the view is recycled,
            // so a click fires only this model.
            View.ResetEvents();
            View.text = name.nameStr;
            View.OnCickEvent += HandleClick;
        }
    }

    void HandleClick()
    {
        OnClick();
    }
}
