/*
 * Condition row for a selection-based condition, combining the inherited condition view with a
 * mode dropdown and a test-selection button. Mode clicks are relayed as OnModeSelectionChange; the
 * owner then calls Refresh, which updates the label and collapses every dropdown. Input, logging,
 * collapse and gesture blocking cover both the base view and the mode dropdown.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;

public class SelectionConditionView : BaseConditionView<FindItemsSettingsDropdown>
{
    [SerializeField] private float height;
    [SerializeField] private Button testSelectionBtn;
    [SerializeField] private SelectionConditionModeDropdown modeDropdown;

    public event Action OnTestSelectionClick;
    public event Action<SmartSelectionCondition.ModeEnum> OnModeSelectionChange;

    public override bool IsActive => base.IsActive || modeDropdown.IsActive;
    public float Height => height;

    public override void Init()
    {
        base.Init();

        testSelectionBtn.onClick.AddListener(TestSelectionBtn_OnClick);
        modeDropdown.OnModeClicked += ModeDropdown_OnModeClicked;
        modeDropdown.OnInteracted += CallOnInteracted;
    }

    public void Refresh(SmartSelectionCondition.ModeEnum mode)
    {
        modeDropdown.Refresh(mode);
        // The mode dropdown does not close itself on a click, so the collapse here is what closes
        // it after a choice.
        CollapseDropdowns();
    }

    public override void CollapseDropdowns()
    {
        base.CollapseDropdowns();
        modeDropdown.Expanded = false;
    }

    public override void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        base.GetActiveGesturesBlockers(list);
        modeDropdown.GetActiveGesturesBlockers(list);
    }

    private void ModeDropdown_OnModeClicked(SmartSelectionCondition.ModeEnum mode)
    {
        OnModeSelectionChange?.Invoke(mode);
    }

    private void TestSelectionBtn_OnClick()
    {
        OnTestSelectionClick?.Invoke();
    }

    #region IConsumer members

    public override void Consume(IReusableData inputData)
    {
        // Each part gets input only while active, and both get the same input when both are open.
        if (base.IsActive)
        {
            base.Consume(inputData);
        }
        if (modeDropdown.IsActive)
        {
            modeDropdown.Consume(inputData);
        }
    }

    public override void Fill(Input2Log log)
    {
        base.Fill(log);
        modeDropdown.Fill(log);
    }
    #endregion
}
