/*
 * A serializable group of three colors for the normal, hover and passive states. Each defaults to
 * white and can be set field by field, through the three-color constructor, or with SetColors.
 */
using System;
using UnityEngine;

[Serializable]
public class ColorSet
{
    public Color normalColor = Color.white;
    public Color hoverColor = Color.white;
    public Color passiveColor = Color.white;

    public ColorSet() { }

    public ColorSet(Color def, Color hover, Color passive)
    {
        normalColor = def; hoverColor = hover; passiveColor = passive;
    }

    public void SetColors(Color def, Color hover, Color passive)
    {
        normalColor = def; hoverColor = hover; passiveColor = passive;
    }
}
