/*
 * List item for one linked model that adds a missing-model warning and a grid count line to the
 * base dropdown item.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

public sealed class LinkedModelView : DropdownItemBase
{
    [SerializeField] private GameObject warningGroup;

    [SerializeField] private Text informationElement;
    
    public void Refresh(string value, int? numberOfGrids, bool isSelected, bool isToggled, bool isPassive, bool isMissed)
    {
        Refresh(value, isSelected, isToggled, isPassive);

        warningGroup.SetActive(isMissed);

        // A missing model always reads "missing"; otherwise null reads "unloaded", 0 reads "no
        // grids", and 4 reads "4 grids".
        informationElement.text = !isMissed ? (!numberOfGrids.HasValue ? UserText.unloaded : (numberOfGrids == 0 ? UserText.GetLocalizedString("no grids") : string.Format(UserText.GetLocalizedString("{0} grids"), numberOfGrids))) : UserText.missing;
    }
}
