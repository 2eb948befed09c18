using UnityEngine;

// Types of textures supported by avatar SDK
public enum ovrAvatarTextureFormat
{
    /// <summary>
    /// Count sentinel comes last.
    /// </summary>
    RGB24,
    DXT1,
    DXT5,
    ASTC_RGB_6x6,
    Count,
};
