/*
 * Model for one sheet-filter category. It holds the category's item models, its selected count,
 * its expanded state and its border flags, and pushes them to its view when one is bound. Refresh
 * brings the items in line with a new list of names, releasing removed items and wiring new ones
 * to toggle on click. With localizeCaption on, the caption is re-localized and the view refreshed
 * each time the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Daltalia.Localization;

public class SheetFilterCategoryModel : ViewModelBase<SheetFilterCategoryView>, IGotName
{
    public string nameStr { get { return _showName; } }
    public string name { get; private set; }
    string sourceTitle { get; set; }
    string _showName;

    public Func<DocumentNode, bool> matchFilter;

    public bool ExpandedByUser { get; set; }
    public bool ExpandedByValue { get; set; }
    /// <summary>
    /// Reads true when either the user or a value has expanded the category. Writing it sets both
    /// flags.
    /// </summary>
    public bool Expanded
    {
        get { return ExpandedByUser || ExpandedByValue; }
        set { ExpandedByValue = ExpandedByUser = value; }
    }

    bool _DrawTopBorder;
    /// <summary>
    /// The value is stored even without a view, so a later view can be given it.
    /// </summary>
    public bool DrawTopBorder
    {
        get { return _DrawTopBorder; }
        set
        {
            _DrawTopBorder = value;
            if (View != null) View.DrawTopBorder = value;
        }
    }

    bool _DrawBottomBorder;
    public bool DrawBottomBorder
    {
        get { return _DrawBottomBorder; }
        set
        {
            _DrawBottomBorder = value;
            if (View != null) View.DrawBottomBorder = value;
        }
    }

    static private LocalizationImpl _localizer;
    /// <summary>
    /// Fetched from the LocalizationImpl singleton on first use and reused after that.
    /// </summary>
    static LocalizationImpl localizer
    {
        get
        {
            if (_localizer == null)
                _localizer = Daltalia.Localization.LocalizationImpl.Instance;

            return _localizer;
        }
    }

    public SheetFilterCategoryModel(string name, string title, bool localizeCaption, bool localizeCategories)
    {
        this.name = name;
        this.sourceTitle = title;

        this.localizeCategories = localizeCategories;

        this.localizeCaption = localizeCaption;

        if (this.localizeCaption)
        {
            LocalizeCaption();
            // Subscribes to the singleton's language event. Each model built with localized
            // captions adds its own handler.
            localizer.OnLanguageWasChanged += () =>
            {
                LocalizeCaption();
                RefreshView();
            };
        }
        else
            _showName = sourceTitle;
    }
    void LocalizeCaption()
    {
        _showName = localizer.Localize(sourceTitle);
    }

    public List<SheetFilterItemModel> items = new List<SheetFilterItemModel>();

    bool localizeCategories;
    bool localizeCaption;

    public event Action OnExpandCollapse = () => { };
    public event Action OnClear = () => { };
    public event Action OnChange = () => { };

    public int selectedCount = 0;

    /// <summary>
    /// Items that match a name get that name's index as their order. Items whose isExist is false
    /// afterwards are released and removed, and new names get new items. Sorting by order then
    /// gives the items the list's order. Returns true when a removed item was selected, which means
    /// the active filter changed.
    /// </summary>
    public bool Refresh(List<string> newList)
    {
        bool anyFilterDisabled = false;

        var indeiciesToAdd = UIHelper.CheckNewAndDeleted(items, newList, (item, v) => { return v == item.sourceName; }, (item, v, index) => { item.RefreshOrder(index); });

        // Runs backwards so RemoveAt does not move items that have not been checked yet.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var f = items[i];
            if (!f.isExist)
            {
                if (f.state)
                    anyFilterDisabled = true;

                f.Release();
                items.RemoveAt(i);
            }
        }

        foreach (var index in indeiciesToAdd)
        {
            var name = newList[index];

            var newFilter = new SheetFilterItemModel(name, localizeCategories);
            newFilter.RefreshOrder(index);
            // Each item's click toggles its own state. A state change raises this category's
            // OnChange.
            newFilter.OnClick += () => { HandleOnClick(newFilter); };
            newFilter.OnStateChanged += () => { OnStateChanged(newFilter); };
            items.Add(newFilter);
        }

        items.Sort();
        RefreshSelectedCount();
        RefreshView();
        return anyFilterDisabled;
    }

    void OnStateChanged(SheetFilterItemModel filter)
    {
        OnChange();
    }

    void HandleOnClick(SheetFilterItemModel filter)
    {
        filter.SetState(!filter.state);
        RefreshSelectedCount();
        RefreshView();
    }

    /// <summary>
    /// Clears the view's events before subscribing again, so repeated refreshes do not stack
    /// handlers on a shared view.
    /// </summary>
    protected override void RefreshView()
    {
        if (View != null)
        {
            View.ResetEvents();
            View.Refresh(this);
            View.OnExpandCollapse += () => { OnExpandCollapse(); };
            View.OnClear += () => { OnClear(); };
            View.DrawTopBorder = DrawTopBorder;
        }
    }

    void RefreshSelectedCount()
    {
        // Counts the items whose state is true.
        selectedCount = items.FindAll((f) => { return f.state; }).Count();
    }

    /// <summary>
    /// Releases every item view but keeps the items and their states.
    /// </summary>
    public void ReleaseItems()
    {
        for (int i = 0; i < items.Count; i++)
            items[i].Release();
    }

    /// <summary>
    /// Each item that was selected raises OnChange once through its own SetState. This method
    /// refreshes only the count, not the category view.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < items.Count; i++)
            items[i].SetState(false);

        RefreshSelectedCount();
    }

    public void ViewRefresh()
    {
        RefreshView();
    }
}
