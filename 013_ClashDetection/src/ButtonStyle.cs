/*
 * Holds the four background textures and matching text colors a button uses for its normal, hover,
 * active and passive states.
 */
using System;
using UnityEngine;

[Serializable]
public class ButtonStyle
{
    public Texture2D normalBackground;
    public Texture2D hoverBackground;
    public Texture2D activeBackground;
    public Texture2D passiveBackground;
    public Color normalTextColor = Color.gray;
    public Color hoverTextColor = Color.white;
    public Color activeTextColor = Color.white;
    public Color passiveTextColor = Color.black;
}
