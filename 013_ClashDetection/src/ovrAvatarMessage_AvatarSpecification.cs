using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Data structure of a message containing an avatar specification
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarMessage_AvatarSpecification
{
    /// <summary>
    /// Raw native handle; the message carries it rather than a copy.
    /// </summary>
    public IntPtr avatarSpec;
    public UInt64 oculusUserID;
}
