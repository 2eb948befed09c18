using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Data structure of the base body component
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarBaseComponent {
    /// <summary>
    /// Sequential layout: field order must match the native struct exactly.
    /// </summary>
    public Vector3 basePosition;
    public IntPtr renderComponent;
}
