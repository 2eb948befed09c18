/*
 * Radio group for the rights drop-down that, after its normal layout pass, moves its holder to sit
 * against the drop-down's expand button.
 */
using project.settings;
using ui5;
using UnityEngine;

public sealed class AssignRightsRadioGroup5 : DynamicRadioGroupBase5<IRightLevelDescriptor, AssignRightsItemView>
{
    public RectTransform ExpandRectTransform { get; set; }

    protected override void RefreshLayout(float holderWidth, float contentHeight)
    {
        base.RefreshLayout(holderWidth, contentHeight);

        // Skipped while no expand button is known, leaving the holder where the base layout put
        // it.
        if (ExpandRectTransform != null)
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(Holder, ExpandRectTransform);
    }
}
