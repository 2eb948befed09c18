/*
 * Shows a list of named items as toggles and lets the user pick any number of them. Refresh builds
 * one view model per item into a list that the list builder reads through the holder linked in
 * Awake, so Awake must run first and the list is only changed in place. Clicks flip one toggle and
 * shift-clicks apply one value to a range. An optional filter view marks rows as filtered, and the
 * OK button raises OnSelectionDone so callers can read GetSelectedItems.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class MultiSelectToggleList5<DATA> : MonoBehaviour where DATA : class, IGotName
{
    private List<ToggleViewModel5<DATA>> presenters = new List<ToggleViewModel5<DATA>>();
    private FilterImpl<ToggleViewModel5<DATA>> filter = new FilterImpl<ToggleViewModel5<DATA>>();
    
    [Header("Base"),SerializeField]
    protected CustomHeightListBuilder5 listBuilder;
    [SerializeField] private TextToggleView5 itemPrefab;

    [SerializeField]
    protected Button okBtn;
    public event Action OnSelectionDone;
    
    [Header("Optional"), SerializeField] 
    private SimpleFilterViewImpl5 filterView;
    
    private ToggleViewModel5<DATA> lastClickedPresenter;

    protected virtual void Awake()
    {
        okBtn.onClick.AddListener(HandleOkBtnClick);
        
        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel5<DATA>>(presenters));
        
        ObjectPoolExtensions.CreatePool(itemPrefab,1);
        
        if (filterView != null)
        {
            filter.ConnectRequest(new StringFilterRequest5<ToggleViewModel5<DATA>>(filterView));
            filter.OnFilterChanged += HandleFilterValueChanged;
        }
    }

    public void Refresh(List<DATA> elements)
    {
        Clear();
        
        presenters.AddRange(elements.ConvertAll(d => new ToggleViewModel5<DATA>(d,itemPrefab,itemPrefab.height)));

        foreach (var presenter in presenters)
        {
            var local = presenter;
            local.OnClick += () => HandleItemClick(local);
        }
        
        listBuilder.SetDirty();    
    }

    public void RefreshSelection(ICollection<DATA> selectedElements)
    {
        foreach (var presenter in presenters)
        {
            // A null collection clears every toggle.
            if (selectedElements == null)
                presenter.Toggle(false);
            else
                presenter.Toggle(selectedElements.Contains(presenter.data));
        }
    }

    public void SetListBuilderActive(bool value)
    {
        listBuilder.IsActive = value;
    }

    private void HandleItemClick(ToggleViewModel5<DATA> clickedPresenter)
    {
        if (InputHelper.IsAnyShiftPressed)
        {
            // The last clicked presenter is the anchor of the range, and ShiftToggle gives the
            // range and the single value applied to all of it.
            UIHelper.ShiftToggle(presenters, lastClickedPresenter, clickedPresenter,out var range,out var value);

            foreach (var presenter in range)
            {
                presenter.Toggle(value);
            }
        }
        else
        {
            clickedPresenter.Toggle(!clickedPresenter.IsToggled);
        }
        
        lastClickedPresenter = clickedPresenter;
    }
    
    private void HandleFilterValueChanged()
    {
        // Rows that fail the filter are flagged, not removed, so their toggle state survives
        // filtering.
        presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
        listBuilder.SetDirty();
    }
    
    private void HandleOkBtnClick()
    {
        OnSelectionDone?.Invoke();
    }

    public void Clear()
    {
        if(filterView != null)
            filterView.Clear();
        
        listBuilder.Release();
        presenters.Clear();
        // Refresh calls Clear, so the list builder stays inactive after a refresh until
        // SetListBuilderActive(true) is called.
        listBuilder.IsActive = false;
    }

    public List<DATA> GetSelectedItems()
    {
        List<DATA> res = new List<DATA>();
        foreach (var presenter in presenters)
        {
            // Items hidden by the filter still count if they are toggled.
            if (presenter.IsToggled)
                res.Add(presenter.data);
        }
        
        return res;
    }
}
