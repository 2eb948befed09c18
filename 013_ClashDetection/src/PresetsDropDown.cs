/*
 * A drop-down item that wraps either a saved filter preset or a plain named entry. Its displayed
 * name comes from the preset when one exists, and from the custom name otherwise.
 */
using System;
using issue;
using ui;

public class PresetForDropDown : IGotName
{
    string IGotName.nameStr
    {
        get
        {
            if (core != null)
                return core.nameStr;
            return customName;
        }
    }

    /// <summary>
    /// Null for the custom entry. Callers use that to tell the two kinds of item apart.
    /// </summary>
    public PresetCore core { get; private set; }
    private string customName;

    public PresetForDropDown(PresetCore core)
    {
        this.core = core;
        this.customName = String.Empty;
    }

    public PresetForDropDown(string customName)
    {
        core = null;
        this.customName = customName;
    }
}

public class PresetsDropDown : OneSelectToggleList<PresetForDropDown>
{
}
