/*
 * A drop-down list that keeps one selected item of any named data type. Refresh and Refresh2
 * rebuild one ToggleViewModel per item, size the items area and set the initial selection
 * silently. A user click then selects through SelectItem, raises OnUserSelectedItem and folds the
 * list. The expand button, an outside click and a background update signal all act on the Expanded
 * flag, which switches the list builder and the items area together.
 */
using ui;
using ui6;
using ui6.generic_search;
using UnityEngine;
using System.Collections.Generic;
using System;
using ui.common;

public class OneSelectToggleList<DATA> : MonoBehaviour where DATA : class, IGotName
{
    [SerializeField]
    private ui.common.ToggleButton expandButton;

    [SerializeField]
    private ui.common.ToggleButton expandButtonTextComponent;

    [SerializeField]
    private iGUIToggleView prefab;

    [SerializeField]
    private CustomHeightListBuilderIGUI listBuilder;

    [SerializeField]
    private Area itemsArea;

    [Header("optional")]
    [SerializeField]
    private SimpleFilterViewImpl objectsFilterView;

    [SerializeField]
    private bool disableUi5ClicksOnExpand;

    /// <summary>
    /// When false, the items area is placed above its anchor instead of below; see RefreshScroll.
    /// </summary>
    bool dropDirectioIsDown = true;

    public event Action OnUserSelectedItem;

    EventedProperty<bool> expandedProp = new EventedProperty<bool>(false);

    List<ToggleViewModel<DATA>> presenters = new List<ToggleViewModel<DATA>>();

    /// <summary>
    /// When true, clicking the item that is already selected still raises OnUserSelectedItem.
    /// </summary>
    public bool NotifyEvenWhenSameItemIsSelected = false;

    public bool Expanded
    {
        get
        {
            return expandedProp.Value;
        }
        set
        {
            // Setting the same value again does nothing, so the builder and area are not switched
            // again for no change.
            if (expandedProp.Value == value)
                return;

            expandedProp.Value = value;
            listBuilder.IsActive = value;
            itemsArea.setEnabled(value);

            if (expandButton != null)
            {
                expandButton.CurrentState = expandedProp.Value ? 1 : 0;
            }
        }
    }

    public bool Interactable
    {
        set
        {
            if (expandButton != null)
            {
                expandButton.Interactable = value;
            }
        }
    }

    public iGUI.iGUIElement GestureBlockerElement
    {
        get { return itemsArea; }
    }

    ToggleHolder<ToggleViewModel<DATA>> selectionHolder = new ToggleHolder<ToggleViewModel<DATA>>();
    public DATA SelectedItem
    {
        get
        {
            return selectionHolder.current != null ? selectionHolder.current.data : null;
        }
    }

    FilterImpl<ToggleViewModel<DATA>> filter = new FilterImpl<ToggleViewModel<DATA>>();

    protected virtual void Awake()
    {
        itemsArea.clickCallback += () => { };
        // A click outside the open list folds it after a short delay rather than at once.
        itemsArea.OnExternalClick += () => { this.StartCoroutine(FoldWithDelay()); };

        if (expandButton != null)
        {
            expandButton.clickCallback += () =>
            {
                Expanded = !Expanded;
            };
        }

        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel<DATA>>(presenters));

        prefab.CreatePool(1);

        if (objectsFilterView != null)
        {
            filter.ConnectRequest(new StringFilterRequest<ToggleViewModel<DATA>>(objectsFilterView, 0));
            filter.OnFilterChanged += HandleFilterValueChanged;
        }

        if (disableUi5ClicksOnExpand)
        {
            // With this option the expanded state is registered with the visibility observer, and
            // a background project update folds the list; OnDestroy removes that subscription.
            IGUIMsg_VisibilityObserver.RegisterS(expandedProp);
            aux.Singleton<RevisionControl>.Instance.OnProjectBackgroundUpdateStarted += HandleProjectBackgroundUpdateStarted;
        }
    }

    protected virtual void OnDestroy()
    {
        if (disableUi5ClicksOnExpand)
        {
            aux.Singleton<RevisionControl>.Instance.OnProjectBackgroundUpdateStarted -= HandleProjectBackgroundUpdateStarted;
        }
    }

    private void HandleProjectBackgroundUpdateStarted()
    {
        Expanded = false;
    }

    public void Clear()
    {
        if (objectsFilterView != null)
        {
            objectsFilterView.Clear();
        }

        listBuilder.Release();
        presenters.Clear();
        // Clearing selects null silently, so no event is raised and the button title is emptied if
        // the selection changed.
        SelectItem(null, true);
        listBuilder.SetDirty();
    }

    public void Refresh(List<DATA> elements, int maxVisibleElements, int defaultSelectIndex, bool dropDirectioIsDown)
    {
        this.dropDirectioIsDown = dropDirectioIsDown;

        Clear();

        presenters.AddRange(elements.ConvertAll((d) => new ToggleViewModel<DATA>(d, prefab, prefab.height)));
        RefreshScroll(elements.Count, maxVisibleElements);

        if (presenters.Count > 0)
        {
            int indexToSelect = 0;
            // An out-of-range default falls back to the first item: with 3 elements and
            // defaultSelectIndex 5, the first item is selected.
            if (defaultSelectIndex >= 0 && defaultSelectIndex < presenters.Count)
            {
                indexToSelect = defaultSelectIndex;
            }
            SelectItem(presenters[indexToSelect], true);

            foreach(var p in presenters)
            {
                // Each handler gets its own local copy so that every closure reports its own item.
                var pLocalScope = p;
                p.OnClick += () => Item_OnClick(pLocalScope);
            }
        }
        else
        {
            SelectItem(null, true);
        }

        listBuilder.SetDirty();
    }

    public void Refresh2(List<DATA> elements, int maxVisibleElements, int? indexToSelect, bool dropDirectioIsDown)
    {
        this.dropDirectioIsDown = dropDirectioIsDown;

        Clear();

        presenters.AddRange(elements.ConvertAll((d) => new ToggleViewModel<DATA>(d, prefab, prefab.height)));
        RefreshScroll(elements.Count, maxVisibleElements);

        ToggleViewModel<DATA> targetModel;
        if (presenters.Count > 0)
        {
            // Unlike Refresh, a null or out-of-range index leaves nothing selected instead of
            // picking the first item.
            if (indexToSelect != null && indexToSelect >= 0 && indexToSelect < presenters.Count)
                targetModel = presenters[indexToSelect.Value];
            else
                targetModel = null;

            foreach (var p in presenters)
            {
                var pLocalScope = p;
                p.OnClick += () => Item_OnClick(pLocalScope);
            }
        }
        else
        {
            targetModel = null;
        }
        SelectItem(targetModel, true);

        listBuilder.SetDirty();
    }

    void Item_OnClick(ToggleViewModel<DATA> model)
    {
        // A user click is the only non-silent selection, so only a click can raise
        // OnUserSelectedItem.
        SelectItem(model, false);
        Expanded = false;
    }

    void SelectItem(ToggleViewModel<DATA> item, bool silent)
    {
        // The holder's result decides whether the button title is updated and, unless
        // NotifyEvenWhenSameItemIsSelected is set, whether the event may fire.
        var changed = selectionHolder.Set(item);

        if (changed && expandButtonTextComponent != null)
        {
            if (SelectedItem != null)
                expandButtonTextComponent.Title = SelectedItem.nameStr;
            else
                expandButtonTextComponent.Title = string.Empty;
        }

        if (changed || NotifyEvenWhenSameItemIsSelected)
        {
            if (!silent)
            {
                OnUserSelectedItem?.Invoke();
            }
        }
    }

    void HandleFilterValueChanged()
    {
        // Items that fail the filter are flagged rather than removed, and the builder is marked
        // dirty so it redraws.
        presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
        listBuilder.SetDirty();
    }

    void RefreshScroll(int itemsCount, int maxElements)
    {
        // The area is as tall as the items, capped at maxElements rows: with 10 items and a cap of
        // 5, it gets the height of 5 rows.
        var height = listBuilder.GetHeightForXElementsSameHeight(itemsCount, prefab.height);
        var maxHeight = listBuilder.GetHeightForXElementsSameHeight(maxElements, prefab.height);
        var h = Mathf.Min(height, maxHeight);
        itemsArea.setHeight(h);
        // For an upward drop the area is moved up by its own height so that it opens above.
        if (!dropDirectioIsDown)
            itemsArea.setY(-h);
    }

    System.Collections.IEnumerator FoldWithDelay()
    {
        yield return new WaitForSeconds(0.1f);
        Expanded = false;
    }

}
