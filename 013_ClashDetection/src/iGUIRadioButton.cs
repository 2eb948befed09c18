using UnityEngine;

/// <summary>
/// Adds only a public state field to the toggle button; no logic here reads it.
/// </summary>
public class iGUIRadioButton : iGUIToggleButton
{
    /// <summary> Текущее состояние </summary>
    public int state;
}
