/*
 * Extends the shared find-items settings dropdown with a reset action and a set of flag toggles
 * for a property condition. Awake registers these buttons in the inherited action list, so they
 * take part in hover and keyboard selection. Clicks only raise events, and the owner pushes the
 * resulting flag set back through RefreshFlags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search.PropertyCondition;


public class PropertyConditionSettingsDropdown : FindItemsSettingsDropdown
{
    [Header("Property Condition Settings Dropdown")]
    [SerializeField] private SmartHoverTextButton resetBtn;
    [SerializeField] private List<FlagItem> flagItems;
    [SerializeField] private LayoutElement flagsHeaderLayout;


    public event Action OnResetClick;
    public event Action<FlagsEnum> OnToggleFlag;

    protected override void Awake()
    {
        base.Awake();
        float flagHeaderHeight = HelperV5.UIElementHeight;
        flagsHeaderLayout.minHeight = flagsHeaderLayout.preferredHeight = flagHeaderHeight;

        // base.Awake must run first so actionList exists and has entries; index 1 puts reset right
        // after the first of them.
        actionList.Insert(1, resetBtn, () =>
        {
            OnResetClick?.Invoke();
        });
        foreach (FlagItem item in flagItems)
        {
            actionList.Add(item.button, () =>
            {
                OnToggleFlag?.Invoke(item.flag);
            });
        }
    }

    public void RefreshFlags(FlagsEnum flags)
    {
        foreach (FlagItem item in flagItems)
        {
            // A toggle is on when any of its flag bits is present, so an item whose flag combines
            // several bits shows on if one of them is set.
            var state = (flags & item.flag) != 0;
            item.toggle.SetState(state);
        }
    }

    protected override float GetPreferredContentHeight()
    {
        return base.GetPreferredContentHeight() + flagsHeaderLayout.preferredHeight;
    }


    [Serializable]
    public struct FlagItem
    {
        public FlagsEnum flag;
        public ui6.ToggleButton6 toggle;
        public SmartHoverTextButton button;
    }
}
