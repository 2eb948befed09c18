/*
 * Shared view for one condition item in the find-items list: it owns a drag handle, a close button
 * and a settings dropdown of type T, and turns their clicks into OnCloseRequested,
 * OnMenuActionClicked and OnInteracted events for a presenter. Input, gesture blockers and log
 * filling are passed straight to the dropdown, so the view counts as active only while that
 * dropdown is open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using input2;
using aux;

public class BaseConditionView<T>: BaseView5, IInteractableConsumer where T : FindItemsSettingsDropdown {
    [SerializeField] RectTransform dragElement;
    [SerializeField] protected T settingsDropdown;
    [SerializeField] Button closeBtn;

    [SerializeField] float headerOffsetInRoot = 20;
    [SerializeField] LayoutElement headerOffsetElement;
    [SerializeField] float headerOffsetInGroup;


    public event Action OnInteracted;

    public event Action<FindItemsSettingsDropdown.MenuAction> OnMenuActionClicked;

    public event Action OnCloseRequested;

    public RectTransform RectTransform => thisContainer;

    public RectTransform DragArea => dragElement; // for drag&drop code in parent

    public virtual bool IsActive => settingsDropdown.IsActive;


    void Awake() {
        Init();
    }

    /// <summary>
    /// Called from Awake; overrides must call the base or the close button and dropdown events stay
    /// unwired.
    /// </summary>
    public virtual void Init() {
        closeBtn.onClick.AddListener(CloseBtn_OnClick);
        settingsDropdown.OnClick += SettingsDropdown_OnClick;
        settingsDropdown.OnInteracted += CallOnInteracted;
    }



    /// <summary>
    /// The dropdown is collapsed before the action is raised, so the menu is closed whatever the
    /// handler then does.
    /// </summary>
    void SettingsDropdown_OnClick(FindItemsSettingsDropdown.MenuAction action) {
        CollapseDropdowns();
        OnMenuActionClicked?.Invoke(action);
    }


    public override void SetPosition(float x, float y) {
        base.SetPosition(x, y);
        if (!VRManager.VRForced) {
            CollapseDropdowns();
        }
    }

    public virtual void CollapseDropdowns() {
        settingsDropdown.Expanded = false;
    }

    public void RefreshHeaderOffset(bool isInGroup) {
        float v = isInGroup ? headerOffsetInGroup : headerOffsetInRoot;
        // Setting both min and preferred width fixes the spacer's width, e.g. 20 at root with the
        // default value.
        headerOffsetElement.minWidth = headerOffsetElement.preferredWidth = v;
    }


    void CloseBtn_OnClick() {
        OnCloseRequested?.Invoke();
    }

    protected void CallOnInteracted() {
        OnInteracted?.Invoke();
    }


    public virtual void GetActiveGesturesBlockers(List<RectTransform> list) {
        settingsDropdown.GetActiveGesturesBlockers(list);
    }

    public virtual void Consume(IReusableData inputData) {
        if (settingsDropdown.IsActive) {
            settingsDropdown.Consume(inputData);
        }
    }

    public virtual void Fill(Input2Log log) {
        settingsDropdown.Fill(log);
    }
}
