/*
 * Model for one selectable value in a filter category. Its state drives the view's toggle. order
 * is the value's position in the category's source list and sets the sort order. The category
 * reads isExist to drop values that are no longer in the list. Item captions are localized in the
 * same way as category captions.
 */
using System;
using Daltalia.Localization;

public class SheetFilterItemModel : ViewModelBase<SheetFilterItemView>, IGotName, IComparable<SheetFilterItemModel>, UIHelper.IExist
{
    public string nameStr { get { return _showName; } }
    string _showName;

    /// <summary>
    /// The unlocalized value. The category matches it against incoming names.
    /// </summary>
    public string sourceName;

    public bool state { get; private set; }

    public event Action OnClick = () => { };
    public event Action OnStateChanged = () => { };

    /// <summary>
    /// Index of the value in the list last given to the category's Refresh.
    /// </summary>
    private int order;

    static private LocalizationImpl _localizer;
    static LocalizationImpl localizer
    {
        get
        {
            if (_localizer == null)
                _localizer = Daltalia.Localization.LocalizationImpl.Instance;

            return _localizer;
        }
    }

    public SheetFilterItemModel(string name, bool localize)
    {
        sourceName = name;

        if (localize)
        {
            LocalizeCaption();
            localizer.OnLanguageWasChanged += () =>
            {
                LocalizeCaption();
                RefreshView();
            };
        }
        else
            _showName = name;
    }


    public void RefreshOrder(int order)
    {
        this.order = order;
    }

    /// <summary>
    /// Always refreshes the view. OnStateChanged is raised only when the value actually changes.
    /// </summary>
    public void SetState(bool state)
    {
        bool prevState = this.state;
        this.state = state;

        RefreshView();

        if (prevState != state)
            OnStateChanged();
    }

    /// <summary>
    /// Sorts items by their position in the source list, not by name.
    /// </summary>
    public int CompareTo(SheetFilterItemModel other)
    {
        return order.CompareTo(other.order);
    }

    void LocalizeCaption()
    {
        _showName = localizer.Localize(sourceName);
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            View.ResetEvents();
            View.Refresh(this);
            View.onClick += () => { OnClick(); };
        }
    }


    /// <summary>
    /// Read by the category's Refresh to decide which items to drop.
    /// </summary>
    public bool isExist { get; set; }
}
