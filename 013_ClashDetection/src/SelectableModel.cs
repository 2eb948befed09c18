/*
 * Generic model for a named item that can be toggled on and off and drives a SelectableView. Each
 * data change or selection change redraws the view. The redraw clears the old listeners and adds
 * one fresh click listener that raises Click, so handlers never pile up.
 */
using System;

public class SelectableModel<V, D> : ViewModelBase<V> where V: SelectableView where D: IGotName
{
    public event Action Click = delegate { };
    public D data;

    public bool selected { get; private set; }

    public SelectableModel(D data)
    {
        Refresh(data);
    }

    public void Refresh(D data)
    {
        this.data = data;
        RefreshView();
    }

    public void ToggleSelected(bool select)
    {
        selected = select;
        RefreshView();
    }

    public void Toggle()
    {
        ToggleSelected(!selected);
    }

    protected override void RefreshView()
    {
        if(View == null)
            return;

        View.ResetEvents();
        View.Refresh(data, selected);
        View.btn.onClick.AddListener(() =>
        {
            Click();
        });
    }
}
