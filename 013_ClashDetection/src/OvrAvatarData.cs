using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Type of button within an avatar input state
[Flags]
public enum ovrAvatarButton
{
    /// <summary>
    /// Flags bits combine into a hand's buttonMask.
    /// </summary>
    One = 1 << 0,
    Two = 1 << 1,
    Three = 1 << 2,
    Joystick = 1 << 3,
};

// Type of touch (uncompressed) within an avatar input state
[Flags]
public enum ovrAvatarTouch
{
    One = 1 << 0,
    Two = 1 << 1,
    Joystick = 1 << 2,
    ThumbRest = 1 << 3,
    Index = 1 << 4,
    /// <summary>
    /// Bit 5 is skipped, so values stay bit-for-bit aligned with the native mask.
    /// </summary>
    Pointing = 1 << 6,
    ThumbUp = 1 << 7,
};

// Type of asset definition within the avatar SDK
public enum ovrAvatarAssetType
{
    Mesh,
    Texture,
    Pose,
    Material,
    /// <summary>
    /// Count sentinel; the real types come before it.
    /// </summary>
    Count,
};

// Type of message definition within the avatar SDK
public enum ovrAvatarMessageType
{
    AvatarSpecification,
    AssetLoaded,
    Count,
};

// Type of render part
public enum ovrAvatarRenderPartType
{
    SkinnedMeshRender,
    SkinnedMeshRenderPBS,
    ProjectorRender,
    Count
};

// Data structure of transform, containing a position, orientation and scale
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarTransform
{
    public Vector3 position;
    public Quaternion orientation;
    public Vector3 scale;
};

// Data structure of the input state of a hand
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarHandInputState
{
    public ovrAvatarTransform transform;
    public ovrAvatarButton buttonMask;
    public ovrAvatarTouch touchMask;
    public float joystickX;
    public float joystickY;
    public float indexTrigger;
    public float handTrigger;
    /// <summary>
    /// Marshalled as a single byte rather than the default 4-byte BOOL, so the struct size matches
    /// the native side.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool isActive;
};
