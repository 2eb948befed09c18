/*
 * Dropdown row with a priority badge before its caption; Refresh fills the badge first, then the
 * shared row state.
 */
using UnityEngine;
using ui;
using ui.groups_list;
using vim;

public class PriorityDropdownItem : DropdownItemBase
{

    [SerializeField]
    private IssuePriorityView priorityView;

    public void Refresh(vim.Marker.PriorityEnum priority, string caption, bool isSelected, bool isToggled, bool isPassive = false)
    {
        priorityView.Refresh(priority);
        Refresh(caption, isSelected, isToggled, isPassive);
    }

}
