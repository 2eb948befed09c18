/*
 * Dropdown row with only a caption; it always passes isPassive as false, so the row stays
 * interactive.
 */
using UnityEngine;
using UnityEngine.UI;

public class DropdownItemSimple : DropdownItemBase
{
    public void Refresh(string value, bool isSelected, bool isToggled)
    {
        Refresh(value, isSelected, isToggled, false);
    }

}
