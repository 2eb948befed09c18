/*
 * Builds a property condition row from the inherited condition view plus a property picker, and
 * relays picker and settings-dropdown events to the owner. Input goes to whichever of the two
 * parts is active, and logging, collapsing and gesture blockers cover both. Height is the picker's
 * layout height plus a fixed staticHeight, with the layout style chosen from the available width.
 * Init wires every subscription, so no event fires before it runs.
 */
using System;
using UnityEngine;
using static ralveto.Project.Props5.Search.PropertyCondition;
using aux;
using System.Collections.Generic;
using input2;


public class PropertyConditionView : BaseConditionView<PropertyConditionSettingsDropdown>
{
    [SerializeField] float multiRowWidth = 380;
    [SerializeField] float singleRowWidth = 800;
    [SerializeField] private float staticHeight;
    [SerializeField] private PropertyConditionPicker picker;

    public event Action OnUserSelectionChanged;
    public event Action OnUserResetRequested;
    public event Action<FlagsEnum> OnUserFlagToggled;


    #region IConsumer members

    public override bool IsActive => base.IsActive || picker.IsActive;

    /// <summary>
    /// Both parts can be active at once; each then gets the same input, base view first.
    /// </summary>
    public override void Consume(IReusableData inputData)
    {
        if (base.IsActive)
        {
            base.Consume(inputData);
        }
        if (picker.IsActive)
        {
            picker.Consume(inputData);
        }
    }

    public override void Fill(Input2Log log)
    {
        base.Fill(log);
        picker.Fill(log);
    }
    #endregion


    public float Height => picker.Layout.Height + staticHeight;

    public override void Init()
    {
        base.Init();

        settingsDropdown.OnToggleFlag += SettingsDropdown_OnToggleFlag;
        settingsDropdown.OnResetClick += SettingsDropdown_OnResetClick;

        picker.Init();
        picker.OnUserSelectionChanged += Picker_OnSelectionChanged;
        picker.OnInteracted += CallOnInteracted;
    }

    public void RefreshSelection(PropertyConditionData selectedCondition)
    {
        picker.Refresh(selectedCondition);
    }

    public void RefreshFlags(FlagsEnum flags)
    {
        settingsDropdown.RefreshFlags(flags);
    }

    public PropertyConditionData GetSelection() => picker.GetSelection();

    public float GetEstimateHeight(float width, string valuesCaption)
    {
        PropertyConditionLayout.Layout layout = GetLayoutByWidth(width);
        // Uses the same width thresholds as RefreshLayout, so the estimate matches the layout that
        // width would get.
        return picker.Layout.GetEstimateHeight(width, layout, valuesCaption) + staticHeight;
    }

    public float RefreshLayout(float availableWidth)
    {
        PropertyConditionLayout.Layout layout = GetLayoutByWidth(availableWidth);
        picker.Layout.RefreshLayout(availableWidth, layout);
        // The container is resized only after the picker lays out, because Height reads the
        // picker's new layout height.
        thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Height);
        return picker.Layout.Height + staticHeight;
    }

    public override void CollapseDropdowns()
    {
        base.CollapseDropdowns();
        picker.CollapsePickers();
    }

    public override void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        base.GetActiveGesturesBlockers(list);
        picker.GetActiveGesturesBlockers(list);
    }

    public override void BeforeRelease()
    {
        CollapseDropdowns();
    }


    private void SettingsDropdown_OnResetClick()
    {
        // Dropdowns and pickers are closed before the owner is told, so none stays open while the
        // reset is applied.
        CollapseDropdowns();
        OnUserResetRequested?.Invoke();
    }

    private void SettingsDropdown_OnToggleFlag(FlagsEnum flag)
    {
        OnUserFlagToggled?.Invoke(flag);
    }

    private void Picker_OnSelectionChanged()
    {
        OnUserSelectionChanged?.Invoke();
    }

    /// <summary>
    /// Widths below multiRowWidth give MultiRows, above singleRowWidth give SingleRow, and the rest
    /// give TwoRows. With the defaults 380 and 800, width 300 gives MultiRows, 500 gives TwoRows,
    /// 900 gives SingleRow, and exactly 380 or 800 give TwoRows.
    /// </summary>
    private PropertyConditionLayout.Layout GetLayoutByWidth(float width)
    {
        PropertyConditionLayout.Layout layout;
        if (width < multiRowWidth)
        {
            layout = PropertyConditionLayout.Layout.MultiRows;
        }
        else if (width > singleRowWidth)
        {
            layout = PropertyConditionLayout.Layout.SingleRow;
        }
        else
        {
            layout = PropertyConditionLayout.Layout.TwoRows;
        }
        return layout;
    }
}
