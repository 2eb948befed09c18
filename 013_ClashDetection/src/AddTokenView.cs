/*
 * Builds an "add" control: a dropdown of six add actions plus a separate add-group button, with
 * each choice passed outward as its own event. AddTokenDropdown owns the six buttons and registers
 * them in a hover action list, which also handles hotkeys. It raises one event per button.
 * AddTokenView subscribes to those events in Start, collapses the dropdown, and then re-raises the
 * matching public event. Input consumption and gesture blocking pass through the view to the
 * dropdown, and both act only while the dropdown is expanded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui6;
using input2;


/// <summary>
/// Holds no add logic of its own; subscribers listen to this view's events rather than to the
/// dropdown directly.
/// </summary>
public class AddTokenView : BaseView5, IInteractableConsumer
{
    [SerializeField]
    public float height;

    [SerializeField]
    private AddTokenDropdown addConditionDropdown;
    [SerializeField]
    private Button addGroupButton;

    /// <summary>
    /// Mirrors the dropdown's expanded state, which Consume also uses to decide whether hotkeys
    /// reach the dropdown.
    /// </summary>
    public bool IsActive
    {
        get { return addConditionDropdown.IsActive; }
    }

    public RectTransform RectTransform
    {
        get { return thisContainer; }
    }

    public event Action OnAddPropertyConditionClicked;
    public event Action OnAddCurrentSelectionClicked;
    public event Action OnAddBelowCurrentSelectionClicked;
    public event Action OnAddSearchSetClicked;
    public event Action OnAddSearchSetConditionsClicked;
    public event Action OnAddSelectionBoxClicked;
    public event Action OnAddGroupClicked;
    public event Action OnInteracted;

    /// <summary>
    /// Subscribes in Start, after the dropdown's Awake has built its action list, so the dropdown
    /// is fully set up before any handler can run.
    /// </summary>
    private void Start()
    {
        addConditionDropdown.OnAddPropertyConditionClicked += HandleAddPropertyConditionClicked;
        addConditionDropdown.OnAddCurrentSelectionClicked += HandleAddCurrentSelectionClicked;
        addConditionDropdown.OnAddBelowCurrentSelectionClicked += HandleAddBelowCurrentSelectionClicked;
        addConditionDropdown.OnAddSearchSetClicked += HandleAddSearchSetClicked;
        addConditionDropdown.OnAddSearchSetConditionsClicked += HandleAddSearchSetConditionsClicked;
        addConditionDropdown.OnAddSelectionBoxClicked += HandleAddSelectionBoxClicked;
        addConditionDropdown.OnInteracted += AddConditionDropdown_OnInteracted;
        addGroupButton.onClick.AddListener(HandleAddGroupClicked);
    }

    /// <summary>
    /// Appends to the caller's list without clearing it, so several views can collect blockers into
    /// one list; adds nothing while the dropdown is collapsed.
    /// </summary>
    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        addConditionDropdown.GetActiveGesturesBlockers(list);
    }

    public void CollapseDropdown()
    {
        addConditionDropdown.Expanded = false;
    }

    /// <summary>
    /// Collapses after the base release step so the view is not left with an open dropdown or a
    /// stale hover selection once released.
    /// </summary>
    public override void BeforeRelease()
    {
        base.BeforeRelease();
        CollapseDropdown();
    }

    #region Handlers

    /// <summary>
    /// Each handler collapses first and then raises the public event, so a subscriber sees the
    /// dropdown already closed. Collapsing also clears the hover selection through the dropdown's
    /// Expanded setter.
    /// </summary>
    private void HandleAddPropertyConditionClicked()
    {
        CollapseDropdown();
        OnAddPropertyConditionClicked?.Invoke();
    }

    private void HandleAddCurrentSelectionClicked()
    {
        CollapseDropdown();
        OnAddCurrentSelectionClicked?.Invoke();
    }

    private void HandleAddBelowCurrentSelectionClicked()
    {
        CollapseDropdown();
        OnAddBelowCurrentSelectionClicked?.Invoke();
    }

    private void HandleAddSearchSetClicked()
    {
        CollapseDropdown();
        OnAddSearchSetClicked?.Invoke();
    }

    private void HandleAddSearchSetConditionsClicked()
    {
        CollapseDropdown();
        OnAddSearchSetConditionsClicked?.Invoke();
    }

    private void HandleAddSelectionBoxClicked()
    {
        CollapseDropdown();
        OnAddSelectionBoxClicked?.Invoke();
    }

    /// <summary>
    /// The group button sits outside the dropdown, yet clicking it still closes any open dropdown
    /// before raising OnAddGroupClicked.
    /// </summary>
    private void HandleAddGroupClicked()
    {
        CollapseDropdown();
        OnAddGroupClicked?.Invoke();
    }

    /// <summary>
    /// Forwards the dropdown's interaction signal, which the dropdown raises each time it is
    /// expanded.
    /// </summary>
    private void AddConditionDropdown_OnInteracted()
    {
        OnInteracted?.Invoke();
    }
    #endregion

    #region Hotkeys
    /// <summary>
    /// Hotkeys reach the dropdown only while it is expanded; when collapsed, input is ignored here.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        if(addConditionDropdown.IsActive)
        {
            addConditionDropdown.Consume(inputData);
        }
        
    }

    /// <summary>
    /// Logging is not gated on IsActive, so the dropdown's hotkey entries are always written.
    /// </summary>
    public void Fill(Input2Log log)
    {
        addConditionDropdown.Fill(log);
    }
    #endregion
}

/// <summary>
/// Lists six add actions. Each button is paired in a SmartHoverActionList with a private callback
/// that raises the matching event, and the same list drives hotkey consumption and logging.
/// </summary>
public class AddTokenDropdown : DropdownWithCanvas, IInteractableConsumer
{
    #region Declarations

    [SerializeField]
    private RectTransform rt;
    [SerializeField]
    private RectTransform dropdownRT;
    [SerializeField]
    private SmartHoverTextButton propertyConditionBtn;
    [SerializeField]
    private SmartHoverTextButton currentSelectionBtn;
    [SerializeField]
    private SmartHoverTextButton belowCurrentSelectionBtn;
    [SerializeField]
    private SmartHoverTextButton searchSetBtn;
    [SerializeField]
    private SmartHoverTextButton searchSetConditionsBtn;
    [SerializeField]
    private SmartHoverTextButton selectionBoxBtn;

    /// <summary>
    /// Created in Awake by InitButtons; Consume, Fill and collapsing all use it, so none of them
    /// may run before Awake.
    /// </summary>
    private SmartHoverActionList actionList;

    public bool IsActive
    {
        get { return Expanded; }
    }

    public event Action OnAddPropertyConditionClicked;
    public event Action OnAddCurrentSelectionClicked;
    public event Action OnAddBelowCurrentSelectionClicked;
    public event Action OnAddSearchSetClicked;
    public event Action OnAddSearchSetConditionsClicked;
    public event Action OnAddSelectionBoxClicked;
    public event Action OnInteracted;

    #endregion

    #region Public Methods

    protected override void Awake()
    {
        base.Awake();
        InitButtons();
    }

    /// <summary>
    /// Only the dropdown panel blocks gestures, and only while expanded.
    /// </summary>
    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        if (Expanded)
        {
            list.Add(dropdownRT);
        }
    }

    #endregion

    #region Implementation

    /// <summary>
    /// Pairs each button with the callback that raises its event, so a click and a hotkey reach the
    /// same handler.
    /// </summary>
    private void InitButtons()
    {
        actionList = new SmartHoverActionList();
        actionList.Add(propertyConditionBtn, PropertyConditionBtn_OnClick);
        actionList.Add(currentSelectionBtn, CurrentSelectionBtn_OnClick);
        actionList.Add(belowCurrentSelectionBtn, BelowCurrentSelectionBtn_OnClick);
        actionList.Add(searchSetBtn, SearchSetBtn_OnClick);
        actionList.Add(searchSetConditionsBtn, SearchSetConditionsBtn_OnClick);
        actionList.Add(selectionBoxBtn, SelectionBoxBtn_OnClick);
    }

    private void PropertyConditionBtn_OnClick()
    {
        OnAddPropertyConditionClicked?.Invoke();
    }

    private void CurrentSelectionBtn_OnClick()
    {
        OnAddCurrentSelectionClicked?.Invoke();
    }

    private void BelowCurrentSelectionBtn_OnClick()
    {
        OnAddBelowCurrentSelectionClicked?.Invoke();
    }

    private void SearchSetBtn_OnClick()
    {
        OnAddSearchSetClicked?.Invoke();
    }

    private void SearchSetConditionsBtn_OnClick()
    {
        OnAddSearchSetConditionsClicked?.Invoke();
    }

    private void SelectionBoxBtn_OnClick()
    {
        OnAddSelectionBoxClicked?.Invoke();
    }
    #endregion

    #region Hotkeys
    public void Consume(input2.IReusableData inputData)
    {
        actionList.Consume(inputData);

    }

    public void Fill(input2.Input2Log log)
    {
        // Writes a header line before the list's own entries so the log groups them under this
        // dropdown.
        log.Add("Add Condition Dropdown");
        actionList.Fill(log);
    }

    /// <summary>
    /// Opening places the panel against rt, preferring the space below it, and raises OnInteracted.
    /// Closing clears the list's hover selection so the next opening starts with none. The base
    /// value is set before either branch runs.
    /// </summary>
    public override bool Expanded
    {
        get
        {
            return base.Expanded;
        }
        set
        {
            base.Expanded = value;
            if (value)
            {
                DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt, null);
                OnInteracted?.Invoke();
            }
            else
            {
                actionList.ResetSelection();
            }
        }
    }
    #endregion
}
