/*
 * Presents one stamp category in the stamps list as a header row that owns, updates and orders a
 * child presenter for each stamp in the category. RefreshData is the central path: it numbers the
 * category's stamps, matches them against existing child presenters, releases the ones left
 * unmatched, creates new ones through the supplied factory, then sorts the children by Order and
 * redraws. The view state (open, selected, highlighted, multiselect, layout and view modes) lives
 * in this presenter and is pushed to the view by RefreshView whenever it changes. Layout,
 * view-mode and multiselect changes can be passed down to the children. Clicks, pointer and drop
 * events from the header view and from every child are re-raised as this presenter's own events,
 * with the child presenter or the category attached.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;

using ui6;

using vim;

using RectTransform = UnityEngine.RectTransform;

/// <summary>
/// Generic over the category data, the child presenter type and the stamp data, so that subclasses
/// can decide what "broken" means and how category data is fetched.
/// </summary>
public abstract class StampCategoryPresenter<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA>
    : Presenter<StampCategoryView>, IStampListElement, UIHelper.IElementsHolder<IStampListElement>
    where CATEGORY_DATA : ICategoryDataForList<STAMP_DATA>
    where STAMP_PRESENTER : StampTypePresenter<STAMP_DATA>
    where STAMP_DATA : IStampDataForList
{
    public string id
    {
        get
        {
            return category.id;
        }
    }

    public CATEGORY_DATA category { get; private set; }
    /// <summary>
    /// Child presenters kept sorted by Order after each RefreshData; Get and Count index into this
    /// list.
    /// </summary>
    public List<STAMP_PRESENTER> stampPresenters = new List<STAMP_PRESENTER>();
    public int Order { get; set; }
    /// <summary>
    /// Set from outside; the owner of the category list reads it to decide whether this category
    /// survived a refresh.
    /// </summary>
    public bool isExist { get; set; }
    public bool IsOpen { get; private set; }

    public event Action OnClick;
    public event Action OnTriangleClick;
    public event Action OnMultiselectClick;
    public event Action<STAMP_PRESENTER> OnStampClick;
    public event Action<STAMP_PRESENTER> OnStampMultiselectClick;
    public event Action<PointerEventData, STAMP_PRESENTER> OnStampPointerDownWasOccurred;
    public event Action<PointerEventData, STAMP_PRESENTER> OnStampPointerUpWasOccurred;
    public event Action<CATEGORY_DATA> OnDropWasOccurred;
    public event Action OnReadyToDropWasOccurred;
    public event Action OnBrokenClick;
    public event Action<STAMP_PRESENTER> OnStampBrokenClick;

    private StampTypeView stampPrefab;
    private StampsListUI.ListMode layoutMode;
    private ManageStampsUI.ViewMode viewMode;

    private bool isSelected;
    private bool isHighlighted;
    private bool isMultiSelected;

    private Func<StampTypePresenterCreateData<STAMP_DATA>, STAMP_PRESENTER> createFunc;

    public abstract MarkerPreset TryGetCategoryData();

    /// <summary>
    /// Every field the child factory reads is stored before RefreshData runs, because RefreshData
    /// builds the first set of children from stampPrefab, layoutMode, viewMode, isMultiSelected and
    /// createFunc.
    /// </summary>
    public StampCategoryPresenter(StampCategoryPresenterCreateData<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA> createData) : base(createData.categoryPrefab)
    {
        stampPrefab = createData.stampPrefab;
        layoutMode = createData.layoutMode;
        viewMode = createData.viewMode;
        isMultiSelected = createData.isMultiselected;
        createFunc = createData.createFunc;
        RefreshData(createData.categoryData);                
    }

    /// <summary>
    /// Categories match by id only, so a holder still matches after its data object has been
    /// replaced.
    /// </summary>
    public bool IsThisCategoryHolder(CATEGORY_DATA category)
    {
        return this.category.id == category.id;
    }

    public bool IsMultiSelected
    {
        get
        {
            return isMultiSelected;
        }
    }

    /// <summary>
    /// Redraws only when the open state actually changes.
    /// </summary>
    public void ToggleOpen(bool open)
    {
        if (IsOpen != open)
        {
            IsOpen = open;
            RefreshView();
        }
    }

    public void ToggleHighlight(bool value)
    {
        if (isHighlighted == value)
        {
            return;
        }

        isHighlighted = value;

        RefreshView();
    }
    /// <summary>
    /// Returns the first child whose stamp id equals the given id, or the type's default (null for
    /// a class) when none matches.
    /// </summary>
    public STAMP_PRESENTER TryGetStampById(string id)
    {
        return stampPresenters.Find(
            (STAMP_PRESENTER stampPresenter) =>
            {
                return stampPresenter.stamp.id == id;
            }
        );
    }

    /// <summary>
    /// Unlike ToggleOpen, this always redraws. Children change only when applyToChildren is true,
    /// so the header alone can be marked without touching each stamp.
    /// </summary>
    public void ToggleMultiSelect(bool multiselect, bool applyToChildren)
    {
        isMultiSelected = multiselect;
        
        if (applyToChildren)
        {
            foreach (var stamp in stampPresenters)
            {
                stamp.ToggleMultiSelect(isMultiSelected);
            }
        }
        
        RefreshView();
    }

    /// <summary>
    /// Clearing one child's multiselect also clears the category flag, but selecting a child never
    /// sets it. A stamp that is not one of this category's children is ignored, though the header
    /// still redraws.
    /// </summary>
    public void ToggleStampMultiSelect(STAMP_PRESENTER stamp, bool multiselect)
    {
        if (stampPresenters.Contains(stamp))
        {
            stamp.ToggleMultiSelect(multiselect);
            if(!multiselect && isMultiSelected)
            {
                isMultiSelected = false;
            }
        }
        RefreshView();
    }

    /// <summary>
    /// The header and every child take the new view mode, so they stay consistent.
    /// </summary>
    public void RefreshViewMode(ManageStampsUI.ViewMode viewMode)
    {
        this.viewMode = viewMode;

        foreach (var item in stampPresenters)
        {
            item.RefreshViewMode(viewMode);
        }

        RefreshView();
    }

    public void RefreshLayoutMode(StampsListUI.ListMode layoutMode)
    {
        this.layoutMode = layoutMode;

        foreach (var item in stampPresenters)
        {
            item.RefreshMode(layoutMode);
        }

        RefreshView();
    }

    /// <summary>
    /// Rebuilds the children to match the given category while keeping the presenters that still
    /// have a matching stamp id.
    /// </summary>
    public void RefreshData(CATEGORY_DATA category)
    {
        this.category = category;

        // Each stamp's order is written back as its position in the category, for example the
        // third stamp gets order 2.
        for (int i = 0; i < category.Count; i++)
        {
            var stampData = category.Get(i);
            stampData.order = i;
        }

        // Presenters and stamps are matched by stamp id, and matched presenters get the new data
        // and an updated Order. The returned values are used below as category indexes for the
        // stamps that had no presenter.
        List<int> newItemIds = UIHelper.CheckNewAndDeleted(
            stampPresenters,
            category,
            (stampPresenter, stampData) =>
            {
                return stampPresenter.stamp.id == stampData.id;
            },
            (stampPresenter, stampData, index) =>
            {
                stampPresenter.RefreshData(stampData);
                stampPresenter.Order = index;
            }
        );

        // Any child whose isExist is false after the check is released and removed. The loop walks
        // backwards so RemoveAt does not shift the indexes still to be visited.
        for (int existingCounter = stampPresenters.Count - 1; existingCounter >= 0; existingCounter--)
        {
            var stampPresenter = stampPresenters[existingCounter];

            if (!stampPresenter.isExist)
            {
                stampPresenter.Release();
                stampPresenters.RemoveAt(existingCounter);
            }
        }

        // New children start with the current layout, view mode and category multiselect state.
        foreach (var newItemId in newItemIds)
        {
            var stampData = category.Get(newItemId);

            var createPresenterData =
                new StampTypePresenterCreateData<STAMP_DATA>
                {
                    stampData = stampData,
                    layoutMode = layoutMode,
                    viewMode = viewMode,
                    prefab = stampPrefab,
                    isMultiSelected = isMultiSelected
                };

            var stampPresenter = createFunc(createPresenterData);

            // A new child takes its category index as Order, so the sort below puts it among the
            // updated children.
            stampPresenter.Order = newItemId;

            // stampPresenter is declared inside the loop, so each lambda forwards events for its
            // own child and not for the last one created.
            stampPresenter.OnClick += () =>
            {
                StampModel_OnClick(stampPresenter);
            };

            stampPresenter.OnPointerDownWasOccurred += (eventData) =>
            {
                StampModel_OnPointerDownWasOccurred(eventData, stampPresenter);
            };

            stampPresenter.OnPointerUpWasOccurred += (eventData) =>
            {
                StampModel_OnPointerUpWasOccurred(eventData, stampPresenter);
            };

            stampPresenter.OnMultiselectClick += () =>
            {
                StampModel_OnMultiselectClick(stampPresenter);
            };

            // Drops on a child raise the same category-level event as drops on the header,
            // carrying this category's data.
            stampPresenter.OnDropWasOccurred += this.OnDropWasOccurredHandler;
            stampPresenter.OnReadyToDropWasOccurred += this.OnReadyToDropWasOccurredHandler;

            stampPresenter.OnBrokenClick += () =>
            {
                FireOnStampBrokenClick(stampPresenter);
            };

            stampPresenters.Add(stampPresenter);
        }

        stampPresenters.Sort(CompareElements);

        RefreshView();
    }


    /// <summary>
    /// Selection comes in through the toggle interface, is kept in isSelected, and is drawn by
    /// RefreshView.
    /// </summary>
    void ITogglable.Toggle(bool on)
    {
        isSelected = on;
        RefreshView();
    }

    bool IHasToggleState.IsToggled
    {
        get
        {
            return isSelected;
        }
    }

    /// <summary>
    /// Does nothing while no view is attached, so state changes made before the view exists are
    /// kept in fields and drawn on a later refresh.
    /// </summary>
    protected override void RefreshView()
    {
        if (IsViewExist)
        {
            View.Refresh(layoutMode, category.type, category.nameStr, IsOpen, isSelected, isHighlighted, viewMode, isMultiSelected, CheckNeedShowBroken());
        }
    }

    /// <summary>
    /// Always false here; subclasses override it to show the broken marker on the header.
    /// </summary>
    protected virtual bool CheckNeedShowBroken()
    {
        return false;
    }

    /// <summary>
    /// Releases this presenter and every child. RefreshData releases only the children that have
    /// gone.
    /// </summary>
    public void ReleaseWithChildren()
    {
        Release();
        stampPresenters.ForEach(s => s.Release());
        stampPresenters.Clear();
    }

    public IStampListElement Get(int i)
    {
        return stampPresenters[i];
    }

    public int Count
    {
        get
        {
            return stampPresenters.Count;
        }
    }

    /// <summary>
    /// Must stay paired with UnsubscribeFromView so that handlers are not attached twice to a
    /// reused view.
    /// </summary>
    protected override void SubscribeForView()
    {
        View.OnClick += View_OnClick;
        View.OnTriangleClick += View_OnTriangleClick;
        View.OnMultiselectClick += View_OnMultiselectClick;
        View.OnDrop += this.OnDropWasOccurredHandler;
        View.OnReadyToDrop += this.OnReadyToDropWasOccurredHandler;
        View.OnBrokenClick += FireOnBrokenClick;
    }

    protected override void UnsubscribeFromView()
    {
        View.OnClick -= View_OnClick;
        View.OnTriangleClick -= View_OnTriangleClick;
        View.OnMultiselectClick -= View_OnMultiselectClick;
        View.OnDrop -= this.OnDropWasOccurredHandler;
        View.OnReadyToDrop -= this.OnReadyToDropWasOccurredHandler;
        View.OnBrokenClick -= FireOnBrokenClick;
    }

    private void StampModel_OnClick(STAMP_PRESENTER stampPresenter)
    {
        if (OnStampClick != null)
        {
            OnStampClick(stampPresenter);
        }
    }

    private void StampModel_OnMultiselectClick(STAMP_PRESENTER stampPresenter)
    {
        if (OnStampMultiselectClick != null)
        {
            OnStampMultiselectClick(stampPresenter);
        }
    }

    private void StampModel_OnPointerDownWasOccurred(PointerEventData eventData, STAMP_PRESENTER stampPresenter)
    {
        if(OnStampPointerDownWasOccurred != null)
        {
            OnStampPointerDownWasOccurred(eventData, stampPresenter);
        }
    }

    private void StampModel_OnPointerUpWasOccurred(PointerEventData eventData, STAMP_PRESENTER stampPresenter)
    {
        if(OnStampPointerUpWasOccurred != null)
        {
            OnStampPointerUpWasOccurred(eventData, stampPresenter);
        }
    }

    /// <summary>
    /// Reached from both the header view and any child, and always reports the category currently
    /// held.
    /// </summary>
    private void OnDropWasOccurredHandler()
    {
        if (OnDropWasOccurred != null)
        {
            OnDropWasOccurred(category);
        }
    }

    private void OnReadyToDropWasOccurredHandler()
    {
        if (OnReadyToDropWasOccurred != null)
        {
            OnReadyToDropWasOccurred();
        }
    }

    private void View_OnTriangleClick()
    {
        if (OnTriangleClick != null)
        {
            OnTriangleClick();
        }
    }

    private void View_OnClick()
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    private void View_OnMultiselectClick()
    {
        if (OnMultiselectClick != null)
        {
            OnMultiselectClick();
        }
    }

    private void FireOnBrokenClick()
    {
        if (OnBrokenClick != null)
        {
            OnBrokenClick();
        }
    }

    private void FireOnStampBrokenClick(STAMP_PRESENTER stampPresenter)
    {
        if(OnStampBrokenClick != null)
        {
            OnStampBrokenClick(stampPresenter);
        }
    }

    /// <summary>
    /// Orders children by ascending Order, which List.Sort uses in RefreshData.
    /// </summary>
    private static int CompareElements(STAMP_PRESENTER x, STAMP_PRESENTER y)
    {
        return x.Order.CompareTo(y.Order);
    }


    /// <summary>
    /// Always null for a category element.
    /// </summary>
    public MarkerPreset TryGetStampData()
    {
        return null;
    }
}
