/*
 * View of a group in the condition list: a header with drag handle, expand toggle, close button
 * and settings dropdown, and a content area holding the child items and a search-within picker.
 * Button and dropdown clicks are turned into events for a presenter; the expanded state is not
 * kept here but only shown through SetExpanded. Input, gesture blockers and logging go only to the
 * settings dropdown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using ui6;
using UnityEngine.UI;
using FindItems;

public class GroupView : BaseView5, IInteractableConsumer {

    [SerializeField] RectTransform headerArea;
    [SerializeField] RectTransform contentArea;

    [Header("Header")]
    [SerializeField] public float headerHeight;
    [SerializeField] RectTransform dragElement;
    [SerializeField] FindItemsGroupDropdown settingsDropdown;
    [SerializeField] GameObject expandIcon;
    [SerializeField] GameObject collapseIcon;
    [SerializeField] Button expandBtn;
    [SerializeField] Button closeBtn;

    [Header("Content")]
    [SerializeField] int layoutVerticalOffset;

    [SerializeField] RectOffset contentOffset;
    [SerializeField] RectTransform itemsContainer;
    [SerializeField] SearchWithinPicker searchWithinPicker;

    // link
    public RectTransform DragArea => dragElement; // for drag&drop code in parent

    public SearchWithinPicker SearchWithinView => searchWithinPicker;


    public int LayoutVerticalOffset => layoutVerticalOffset;
    public RectOffset ContentOffset => contentOffset;
    public RectTransform RectTransform => thisContainer;
    public RectTransform ItemsContainer => itemsContainer;
    public RectTransform ContentArea => contentArea;

    public bool IsActive => settingsDropdown.IsActive;



    // -------------------- events ---------------------

    public event Action OnInteracted;
    public event Action OnCloseRequested;
    public event Action OnToggleExpandRequested;
    public event Action<FindItemsGroupDropdown.MenuAction> OnMenuActionClicked;


    /// <summary>
    /// Handlers are wired in Awake, so events fire only after the object has been awake.
    /// </summary>
    void Awake() {
        expandBtn.onClick.AddListener(ExpandBtn_OnClick);
        closeBtn.onClick.AddListener(CloseBtn_OnClick);
        settingsDropdown.OnClick += SettingsDropdown_OnClick;
        settingsDropdown.OnInteracted += CallOnInteracted;
    }

    void SettingsDropdown_OnClick(FindItemsGroupDropdown.MenuAction action) {
        // Collapsing first closes both the menu and the search-within picker before the action is
        // raised.
        CollapseDropdowns();
        OnMenuActionClicked?.Invoke(action);
    }

    void CallOnInteracted() {
        OnInteracted?.Invoke();
    }

    public void SetAvailableWidth(float availableWidth) {
        thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, availableWidth);
    }

    /// <summary>
    /// The icon shows what a click would do: expand icon while collapsed, collapse icon while
    /// expanded.
    /// </summary>
    public void SetExpanded(bool expanded) {
        expandIcon.gameObject.SetActive(!expanded);
        collapseIcon.gameObject.SetActive(expanded);
        contentArea.gameObject.SetActive(expanded);
    }

    void ExpandBtn_OnClick() {
        OnToggleExpandRequested?.Invoke();
    }

    void CloseBtn_OnClick() {
        OnCloseRequested?.Invoke();
    }

    public void CollapseDropdowns() {
        settingsDropdown.Expanded = false;
        searchWithinPicker.CollapseDropdown();
    }


    public void GetActiveGesturesBlockers(List<RectTransform> list) {
        settingsDropdown.GetActiveGesturesBlockers(list);
    }

    /// <summary>
    /// IsActive, and so input forwarding, reflects only the settings dropdown, not the
    /// search-within picker.
    /// </summary>
    public void Consume(IReusableData inputData) {
        if (settingsDropdown.IsActive) {
            settingsDropdown.Consume(inputData);
        }
    }


    public void Fill(Input2Log log) {
        settingsDropdown.Fill(log);
    }
}
