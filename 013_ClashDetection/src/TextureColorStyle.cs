/*
 * Pairs a texture with a tint color for each of the normal, hover and passive states; SetColors
 * replaces all three colors and leaves the textures untouched.
 */
using System;
using UnityEngine;

[Serializable]
public class TextureColorStyle
{
    public Texture2D normalTexture;
    public Texture2D hoverTexture;
    public Texture2D passiveTexture;

    public Color normalColor = Color.white;
    public Color hoverColor = Color.white;
    public Color passiveColor = Color.white;

    public void SetColors(Color def, Color hover, Color passive)
    {
        normalColor = def; hoverColor = hover; passiveColor = passive;
    }
}
