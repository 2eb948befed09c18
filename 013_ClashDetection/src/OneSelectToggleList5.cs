/*
 * Base for a single-select list of named items whose button text subclasses render through
 * RefreshButtonText. Refresh clears the list, builds one view model per item into the list linked
 * to the list builder in Awake, sizes the scroll area and applies the default selection silently.
 * A click goes through SelectItem, where the ToggleHolder decides whether the selection changed;
 * only then is the button text refreshed and, unless silent, OnUserSelectedItem raised. Language
 * changes refresh the button text from Start until OnDestroy.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public abstract class OneSelectToggleList5<DATA> : MonoBehaviour where DATA : class, IGotName
{
    [Header("Base"), SerializeField]
    protected CustomHeightListBuilder5 listBuilder;
    [SerializeField] private TextToggleView5 itemPrefab;
    [SerializeField] private RectTransform itemsContainer;
    [SerializeField] private LayoutElement scrollRectLayout;
    
    [Header("Optional"), SerializeField] 
    private SimpleFilterViewImpl5 filterView;

    private string defaultBtnText;
    private bool defaultBtnTextLocalizable;

    private List<ToggleViewModel5<DATA>> presenters = new List<ToggleViewModel5<DATA>>();
    private ToggleHolder<ToggleViewModel5<DATA>> selectionHolder = new ToggleHolder<ToggleViewModel5<DATA>>();
    private FilterImpl<ToggleViewModel5<DATA>> filter = new FilterImpl<ToggleViewModel5<DATA>>();

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    public DATA SelectedItem => selectionHolder.current != null ? selectionHolder.current.data : default;
        
    public event Action OnUserSelectedItem;

    protected virtual void Awake()
    {
        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel5<DATA>>(presenters));
        
        ObjectPoolExtensions.CreatePool(itemPrefab,1);
        
        if (filterView != null)
        {
            filter.ConnectRequest(new StringFilterRequest5<ToggleViewModel5<DATA>>(filterView));
            filter.OnFilterChanged += HandleFilterValueChanged;
        }
    }

    void Start()
    {
        // Subscribed in Start and removed in OnDestroy.
        Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshButtonText;
    }

    protected virtual void OnDestroy()
    {
        // Unsubscribes the handler added in Start so the singleton keeps no reference to a
        // destroyed list.
        Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshButtonText;
    }
    
    public void Clear()
    {
        if(filterView != null)
            filterView.Clear();
        
        listBuilder.Release();
        presenters.Clear();
        // Resetting the selection silently keeps Clear and Refresh from raising
        // OnUserSelectedItem.
        SelectItem(null, true);
        listBuilder.SetDirty();
    }
    
    public void Refresh(List<DATA> elements, int maxVisibleElements, int defaultSelectIndex = -1)
    {
        Clear();
        
        presenters.AddRange(elements.ConvertAll(d => new ToggleViewModel5<DATA>(d,itemPrefab,itemPrefab.height)));

        RefreshScroll(elements.Count, maxVisibleElements);

        foreach (var presenter in presenters)
        {
            var local = presenter;
            local.OnClick += () => Item_OnClick(local);
        }
        
        // The default index -1, or any index outside the list, leaves nothing selected.
        SelectByIndex(defaultSelectIndex, true);
        
        listBuilder.SetDirty();    
    }

    protected void SelectByIndex(int index, bool silent = false)
    {
        if (index>=0 && index < presenters.Count)
            SelectItem(presenters[index], silent);
        else
            SelectItem(null, silent);
    }

    protected abstract void RefreshButtonText();

    protected virtual void Item_OnClick(ToggleViewModel5<DATA> model)
    {
        SelectItem(model, false);
    }

    private void SelectItem(ToggleViewModel5<DATA> item, bool silent)
    {
        // When Set returns false, neither the button text nor the event is touched.
        if (selectionHolder.Set(item))
        {
            RefreshButtonText();
            if(!silent)
                OnUserSelectedItem?.Invoke();
        }
    }
    
    private void HandleFilterValueChanged()
    {
        presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
        listBuilder.SetDirty();
    }
    
    private void RefreshScroll(int itemsCount,int maxElements)
    {
        var heightWithAll = listBuilder.GetHeightForXElementsSameHeight(itemsCount,itemPrefab.height);
        var heightWithoutAll = listBuilder.GetHeightForXElementsSameHeight(maxElements,itemPrefab.height);
        // The minimum height of the scroll area is the smaller of the heights computed for all
        // items and for maxElements rows of the prefab's height.
        var height = Mathf.Min(heightWithAll, heightWithoutAll);
        scrollRectLayout.minHeight = height;
    }
    
    public void SetDefaultButtonText(string textOrLocalizationKey,bool localizable = true)
    {
        defaultBtnText = textOrLocalizationKey;
        defaultBtnTextLocalizable = localizable;
        RefreshButtonText();
    }

    protected string GetButtonText()
    {
        // The selected item's name wins over the default text.
        if (SelectedItem != null)
        {
            return SelectedItem.nameStr;       
        }
        else
        {
            return GetDefaultButtonText();
        }
    }

    private string GetDefaultButtonText()
    {
        // An unset default gives an empty label with no localization lookup.
        if (string.IsNullOrEmpty(defaultBtnText))
            return string.Empty;
        
        // When localizable, the stored string is a key passed to UserText.GetLocalizedString;
        // otherwise it is shown as is.
        if (defaultBtnTextLocalizable)
            return UserText.GetLocalizedString(defaultBtnText);
        
        return defaultBtnText;
    }
}
