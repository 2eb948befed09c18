/*
 * Base for the settings menus of conditions and groups: it holds the action list, sizes and places
 * the panel each time it opens, and reports itself active and as a gesture blocker only while
 * expanded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using input2;


public class FindItemsSettingsDropdownBase : DropdownWithCanvas, IInteractableConsumer {

    [Header("FindItems Settings Dropdown Base")]

    [SerializeField] RectTransform rt;
    [SerializeField] RectTransform dropdownRT;

    [SerializeField] float baseContentHeight;

    protected SmartHoverActionList actionList = new SmartHoverActionList();


    // ####################### INTERACTION INTERFACE #################

    public event Action OnInteracted;
    public bool IsActive => Expanded;

    // interface
    public override bool Expanded {
        get => base.Expanded;
        set {
            base.Expanded = value;
            if (value) {
                RefreshDropdownSizeAndPosition();
                OnInteracted?.Invoke();
            } else {
                // Closing clears the action list's selection.
                actionList.ResetSelection();
            }
        }
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list) {
        if (Expanded) {
            list.Add(dropdownRT);
        }
    }

    protected void RefreshDropdownSizeAndPosition() {
        float preferredContentHeight = GetPreferredContentHeight();

        DropdownOpener.EvalFreeVerticalSpaceAtButton(rt, null, out float above, out float below);
        float freeSpace = Mathf.Max(above, below);

        // The height is the preferred height clamped to the larger free space, e.g. preferred 300
        // with 120 above and 200 below gives 200.
        dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(freeSpace, preferredContentHeight));

        DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt, null);
    }

    protected virtual float GetPreferredContentHeight() {
        float baseHeight = baseContentHeight;
        int itemsCnt = actionList.GetVisibleItemCount();
        // E.g. base 10 with three visible items gives 10 + 3 × HelperV5.UIElementHeight.
        return baseHeight + itemsCnt * HelperV5.UIElementHeight;
    }

    public void Consume(IReusableData inputData) {
        actionList.Consume(inputData);
    }

    public void Fill(Input2Log log) {
        // Header line for this menu in the input log, written before the action list's entries.
        log.Add("Condition/Group Settings");
        actionList.Fill(log);
    }
}
