using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Data structure of a Body component
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarBodyComponent
{
    /// <summary>
    /// All three eye transforms come before the render pointer, in native order.
    /// </summary>
    public ovrAvatarTransform leftEyeTransform;
    public ovrAvatarTransform rightEyeTransform;
    public ovrAvatarTransform centerEyeTransform;
    public IntPtr renderComponent;
};

// Data structure of a generic component
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarComponent
{
    public ovrAvatarTransform transform;
    /// <summary>
    /// Number of entries at renderParts; the pointer must be read only up to this count.
    /// </summary>
    public UInt32 renderPartCount;
    public IntPtr renderParts;
    /// <summary>
    /// Marshalled as a pointer to an ANSI C string, not as inline characters.
    /// </summary>
    [MarshalAs(UnmanagedType.LPStr)]
    public string name;
};

// Data structure of a controller component
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarControllerComponent
{
    /// <summary>
    /// The layout is the same as the hand component; keep the two in step.
    /// </summary>
    public ovrAvatarHandInputState inputState;
    public IntPtr renderComponent;
};

// Data structure of a hand component
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarHandComponent
{
    public ovrAvatarHandInputState inputState;
    public IntPtr renderComponent;
}
