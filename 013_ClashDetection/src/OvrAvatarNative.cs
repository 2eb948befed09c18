using AOT;
using System;
using UnityEngine;

// Type of mask used in custom material layering
public enum ovrAvatarMaterialMaskType
{
    /// <summary>
    /// Count comes last in each material enum.
    /// </summary>
    None,
    Positional,
    ViewReflection,
    Fresnel,
    Pulse,
    Count
};

// Sample mode for a given material/mask layer
public enum ovrAvatarMaterialLayerSampleMode
{
    Color,
    Texture,
    TextureSingleChannel,
    Parallax,
    Count
};

// Blend mode for a given material/mask layer
public enum ovrAvatarMaterialLayerBlendMode
{
    Add,
    Multiply,
    Count
};

// Capabilities of the SDKS
[Flags]
public enum ovrAvatarCapabilities
{
    Body = 1 << 0,
    Hands = 1 << 1,
    Base = 1 << 2,
    /// <summary>
    /// All bits set, so All also covers any capability bits added later.
    /// </summary>
    All = ~0,
}
