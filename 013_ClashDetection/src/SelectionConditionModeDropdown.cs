/*
 * Drop-down for choosing how a selection condition matches: selected paths only, or paths below
 * the selection. Clicking a mode only raises OnModeClicked; the owner applies it and calls Refresh
 * to update the label. While open, it takes keyboard input through the action list and reports its
 * panel as a gesture blocker. Opening also positions the panel and reorders the underline.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5.Search;

public class SelectionConditionModeDropdown : DropdownWithCanvas, IInteractableConsumer
{
    [Header("Selection Condition Mode Dropdown")]
    [SerializeField] private RectTransform rt;
    [SerializeField] private RectTransform dropdownRT;
    [SerializeField] private RectTransform underlineRT;
    [SerializeField] private ZText valueLabel;
    [SerializeField] private SmartHoverTextButton belowSelectedBtn;
    [SerializeField] private SmartHoverTextButton selectedOnlyBtn;

    private SmartHoverActionList actionList;

    public bool IsActive => Expanded;

    public event Action<SmartSelectionCondition.ModeEnum> OnModeClicked;
    public event Action OnInteracted;

    protected override void Awake()
    {
        base.Awake();
        actionList = new SmartHoverActionList();
        actionList.Add(belowSelectedBtn, BelowSelectedToggle_OnClick);
        actionList.Add(selectedOnlyBtn, SelectedOnlyToggle_OnClick);
    }

    public void Refresh(SmartSelectionCondition.ModeEnum mode)
    {
        valueLabel.text = GetCaption(mode);
    }

    private void BelowSelectedToggle_OnClick()
    {
        OnModeClicked?.Invoke(SmartSelectionCondition.ModeEnum.Below);
    }

    private void SelectedOnlyToggle_OnClick()
    {
        OnModeClicked?.Invoke(SmartSelectionCondition.ModeEnum.Selected);
    }

    private string GetCaption(SmartSelectionCondition.ModeEnum mode)
    {
        // Any other enum value shows a localized fallback caption instead of throwing.
        return mode switch
        {
            SmartSelectionCondition.ModeEnum.Selected => UserText.SelectedPathsOnly,
            SmartSelectionCondition.ModeEnum.Below => UserText.BelowSelectedPaths,
            _ => UserText.GetLocalizedString("Unsupported mode"),
        };
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        if (Expanded)
        {
            list.Add(dropdownRT);
        }
    }

    #region IConsumer members

    public void Consume(IReusableData inputData)
    {
        actionList.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        log.Add("Selection Condition Mode");
        actionList.Fill(log);
    }
    #endregion

    public override bool Expanded
    {
        get => base.Expanded;
        set
        {
            base.Expanded = value;
            bool shouldHidePreferredLine = false;
            if (value)
            {
                // Placement prefers the side below the button and returns the side actually used
                // when that does not fit.
                DropdownHelper.PositioningSide placement = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt, null);
                shouldHidePreferredLine = !DropdownHelper.IsBottom(placement);
                OnInteracted?.Invoke();
            }
            else
            {
                // Closing drops the keyboard highlight, so reopening starts with nothing selected.
                actionList.ResetSelection();
            }

            // As first sibling the underline renders behind its siblings, as last it renders in
            // front. It is sent back only when the panel opened on a side other than the bottom,
            // and it returns to the front on close.
            if (shouldHidePreferredLine)
            {
                underlineRT.SetAsFirstSibling();
            }
            else
            {
                underlineRT.SetAsLastSibling();
            }
        }
    }
}
