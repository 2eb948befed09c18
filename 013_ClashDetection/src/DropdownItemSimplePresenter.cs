/*
 * Binds a data item that has a caption to a DropdownItemSimple row. It pushes the caption,
 * selection state and toggle state to the view and raises the view's hover events again as its
 * own. It can also take over a view supplied from outside and check its caption against a wildcard
 * filter.
 */
using System;
using System.Text.RegularExpressions;
using ui.groups_list;

public class DropdownItemSimplePresenter<DATA> : SelectableToggleablePresenter<DropdownItemSimple, DATA> where DATA : IHasCaption
{

    public event Action OnBeginHover;
    public event Action OnEndHover;


    public string Caption
    {
        // Null data gives an empty caption, so display and filtering never receive null.
        get { return data?.Caption ?? string.Empty; ; }
    }

    public DropdownItemSimplePresenter(DropdownItemSimple prefab, DATA data) : base(data, prefab, prefab.height)
    {

    }

    public void Refresh(DATA data)
    {
        this.data = data;
        RefreshView();
    }

    public void SetCustomView(DropdownItemSimple view)
    {
        // An existing view is released first so that its event handlers are not left attached to
        // it.
        if (IsViewExist)
        {
            Release();
        }

        View = view;
        SubscribeForView();

        RefreshView();
    }

    /// <summary>
    /// Returns true when the caption does not match, meaning the item should be filtered out.
    /// </summary>
    public bool CheckIfShouldBeFiltered(Regex wildcardRegex)
    {
        bool shoudBeFiltered = !wildcardRegex.IsMatch(Caption);
        return shoudBeFiltered;
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            View.Refresh(Caption, IsSelected, IsToggled);
        }
    }

    protected override void SubscribeForView()
    {
        base.SubscribeForView();
        View.OnBeginHover += View_OnBeginHover;
        View.OnEndHover += View_OnEndHover;
    }

    protected override void UnsubscribeFromView()
    {
        base.UnsubscribeFromView();
        View.OnBeginHover -= View_OnBeginHover;
        View.OnEndHover -= View_OnEndHover;
    }

    private void View_OnBeginHover()
    {
        OnBeginHover?.Invoke();
    }

    private void View_OnEndHover()
    {
        OnEndHover?.Invoke();
    }
}
