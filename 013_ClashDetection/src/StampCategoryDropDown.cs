/*
 * A one-selection toggle list of stamp categories that adds nothing to its base.
 */
using aux;
using UnityEngine;

public class StampCategoryDropDown: OneSelectToggleList<StampsCategory>
{
}
