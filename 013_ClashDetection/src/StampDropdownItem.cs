/*
 * Dropdown row with a coloured stamp, an abbreviation drawn in one colour, before its caption;
 * Refresh fills the stamp first, then the shared row state.
 */
using UnityEngine;
using ui;
using ui.groups_list;
using vim;
using Color = UnityEngine.Color;

public class StampDropdownItem : DropdownItemBase
{

    [SerializeField]
    private StampView stampView;

    public void Refresh(string abbr, Color color, string caption, bool isSelected, bool isToggled, bool isPassive = false)
    {
        stampView.Refresh(abbr, color);
        Refresh(caption, isSelected, isToggled, isPassive);
    }

}
