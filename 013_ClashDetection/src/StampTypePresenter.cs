/*
 * Presents a single stamp row. It holds the stamp data and display state (layout mode, view mode,
 * toggled, multiselect), and each setter stores the new value and calls RefreshView, which draws
 * only while a view is attached. Events from the view are re-raised as this presenter's own
 * events. The owning category presenter subscribes to them and adds the presenter as context.
 * isExist and Order are written from outside and used by the category presenter for matching,
 * release and sorting.
 */
using System;

using ui6;

using UnityEngine.EventSystems;

public abstract class StampTypePresenter<STAMP_DATA>
    : Presenter<StampTypeView>, IStampListElement
    where STAMP_DATA : IStampDataForList
{
    public STAMP_DATA stamp { get; private set; }
    /// <summary>
    /// Read by the category presenter after matching; a child left false is released.
    /// </summary>
    public bool isExist { get; set; }
    public int Order { get; set; }
    public bool IsToggled { get; private set; }

    public event Action OnClick;
    public event Action OnMultiselectClick;
    public event Action<PointerEventData> OnPointerDownWasOccurred;
    public event Action<PointerEventData> OnPointerUpWasOccurred;
    public event Action OnDropWasOccurred;
    public event Action OnReadyToDropWasOccurred;
    public event Action OnBrokenClick;

    private StampsListUI.ListMode layoutMode;

    private bool isMultiSelected;
    private ManageStampsUI.ViewMode viewMode;

    public string id
    {
        get
        {
            return stamp.id;
        }
    }

    public abstract vim.MarkerPreset TryGetCategoryData();
    public abstract vim.MarkerPreset TryGetStampData();

    /// <summary>
    /// Stores the state without drawing; the first draw happens once a view is attached and
    /// RefreshView runs.
    /// </summary>
    public StampTypePresenter(StampTypePresenterCreateData<STAMP_DATA> createData) : base(createData.prefab)
    {
        stamp = createData.stampData;
        layoutMode = createData.layoutMode;
        isMultiSelected = createData.isMultiSelected;
        viewMode = createData.viewMode;
    }

    public bool IsMultiSelected
    {
        get
        {
            return isMultiSelected;
        }
    }

    /// <summary>
    /// Replaces the stamp data, so id now comes from the new stamp.
    /// </summary>
    public void RefreshData(STAMP_DATA stamp)
    {
        this.stamp = stamp;
        RefreshView();
    }

    public void RefreshMode(StampsListUI.ListMode mode)
    {
        this.layoutMode = mode;
        RefreshView();
    }

    public void RefreshViewMode(ManageStampsUI.ViewMode viewMode)
    {
        this.viewMode = viewMode;
        RefreshView();
    }

    public void ToggleMultiSelect(bool isMultiSelected)
    {
        this.isMultiSelected = isMultiSelected;
        RefreshView();
    }

    /// <summary>
    /// Always redraws, even when the toggled state is unchanged.
    /// </summary>
    public void Toggle(bool on)
    {
        this.IsToggled = on;
        RefreshView();
    }

    protected override void RefreshView()
    {
        if (IsViewExist)
        {
            View.Refresh(layoutMode, stamp, IsToggled, viewMode, isMultiSelected, CheckNeedShowBroken());
        }
    }

    /// <summary>
    /// Always false here; subclasses override it to show the broken marker.
    /// </summary>
    protected virtual bool CheckNeedShowBroken()
    {
        return false;
    }

    /// <summary>
    /// Must stay paired with UnsubscribeFromView so that handlers are not attached twice to a
    /// reused view.
    /// </summary>
    protected override void SubscribeForView()
    {
        View.OnClick += View_OnClick;
        View.OnMultiselectClick += View_OnMultiselectClick;
        View.OnPointerDownWasOccurred += FireOnPointerDownWasOccurred;
        View.OnPointerUpWasOccurred += FireOnPointerUpWasOccurred;
        View.OnDrop += FireOnDropWasOccurred;
        View.OnReadyToDrop += FireOnReadyToDropWasOccurred;
        View.OnBrokenClick += FireOnBrokenClick;
    }

    protected override void UnsubscribeFromView()
    {
        View.OnClick -= View_OnClick;
        View.OnMultiselectClick -= View_OnMultiselectClick;
        View.OnPointerDownWasOccurred -= FireOnPointerDownWasOccurred;
        View.OnPointerUpWasOccurred -= FireOnPointerUpWasOccurred;
        View.OnDrop -= FireOnDropWasOccurred;
        View.OnReadyToDrop -= FireOnReadyToDropWasOccurred;
        View.OnBrokenClick -= FireOnBrokenClick;
    }

    /// <summary>
    /// Each forwarder checks for subscribers first, because raising an event that has no
    /// subscribers would throw.
    /// </summary>
    private void View_OnMultiselectClick()
    {
        if (OnMultiselectClick != null)
        {
            OnMultiselectClick();
        }
    }

    private void View_OnClick()
    {
        FireClick();
    }

    private void FireClick()
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    private void FireOnPointerDownWasOccurred(PointerEventData eventData)
    {
        if (OnPointerDownWasOccurred != null)
        {
            OnPointerDownWasOccurred(eventData);
        }
    }

    private void FireOnPointerUpWasOccurred(PointerEventData eventData)
    {
        if (OnPointerUpWasOccurred != null)
        {
            OnPointerUpWasOccurred(eventData);
        }
    }

    private void FireOnDropWasOccurred()
    {
        if(OnDropWasOccurred != null)
        {
            OnDropWasOccurred();
        }
    }

    private void FireOnReadyToDropWasOccurred()
    {
        if (OnReadyToDropWasOccurred != null)
        {
            OnReadyToDropWasOccurred();
        }
    }

    private void FireOnBrokenClick()
    {
        if(OnBrokenClick != null)
        {
            OnBrokenClick();
        }
    }
}
