/*
 * A single-selection toggle list specialised for PresetCore items.
 */
using aux;
using issue;

public class PresetsCoreDropDown : OneSelectToggleList<PresetCore>
{

}
