/*
 * Single-select dropdown of 3D grid display options. Each option wraps a nullable GridsIn3DMode
 * and shows a localized label.
 */
using System.Collections.Generic;
using aux;

public class GridsOptionsDropDown : OneSelectToggleList<NamesGridOption>
{
}

public class NamesGridOption : IGotName
{
    public const string Above = "Above";
    public const string Below = "Below";
    public const string AboveBelow = "Above and below";
    public const string Fixed = "Fixed to level";
    public const string Hide = "Hidden";

    /// <summary>
    /// Maps each grid mode to the key that is localized for its label. A mode without an entry
    /// falls back to Hide.
    /// </summary>
    private static Dictionary<settings.GridsIn3DMode, string> mode2locKey = new Dictionary<settings.GridsIn3DMode, string>()
    {
        {settings.GridsIn3DMode.Above, Above},
        {settings.GridsIn3DMode.Below, Below},
        {settings.GridsIn3DMode.AboveBelow, AboveBelow},
        {settings.GridsIn3DMode.Fixed, Fixed},
    };

    public readonly settings.GridsIn3DMode? mode;

    public NamesGridOption(settings.GridsIn3DMode? mode)
    {
        this.mode = mode;
    }
    
    /// <summary>
    /// Example: GridsIn3DMode.Fixed gives the localized "Fixed to level". A null mode, or a mode
    /// missing from the map, gives the localized "Hidden".
    /// </summary>
    string IGotName.nameStr
    {
        get
        {
            string locKey;
            if (mode.HasValue &&
                mode2locKey.TryGetValue(mode.Value, out locKey))
            {
                return UserText.GetLocalizedString(locKey);
            }

            return UserText.GetLocalizedString(Hide);
        }
    }
}
