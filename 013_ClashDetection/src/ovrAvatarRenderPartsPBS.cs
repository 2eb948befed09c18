/*
 * Defines structs for avatar render parts and skinned poses, plus visibility flags. Each struct
 * uses sequential layout so its fields follow declaration order in memory, which means reordering
 * fields changes the layout seen by native code.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarRenderPart_ProjectorRender 
{
    public ovrAvatarTransform localTransform;
    public UInt32 componentIndex;
    public UInt32 renderPartIndex;
    public ovrAvatarMaterialState materialState;
};

// Data structure of a render part for local mesh rendering
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarRenderPart_SkinnedMeshRender
{
    public ovrAvatarTransform localTransform;
    public ovrAvatarVisibilityFlags visibilityMask;
    public UInt64 meshAssetID;
    public ovrAvatarMaterialState materialState;
    public ovrAvatarSkinnedMeshPose skinnedPose;
};

// Data structure of a render part for local mesh rendering
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarRenderPart_SkinnedMeshRenderPBS
{
    public ovrAvatarTransform localTransform;
    public ovrAvatarVisibilityFlags visibilityMask;
    public UInt64 meshAssetID;
    public UInt64 albedoTextureAssetID;
    public UInt64 surfaceTextureAssetID;
    public ovrAvatarSkinnedMeshPose skinnedPose;
};

// Data structure of a skinned mesh render pose
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarSkinnedMeshPose
{
    public UInt32 jointCount;
    /// <summary>
    /// ByValArray with SizeConst 64 places exactly 64 elements inline in the native struct,
    /// regardless of jointCount, so managed arrays must have that length when marshalled to native
    /// code.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public ovrAvatarTransform[] jointTransform;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public Int32[] jointParents;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public IntPtr[] jointNames;
};

/// <summary>
/// The bits combine: FirstPerson | ThirdPerson is 1 | 2 = 3, and adding SelfOccluding gives 7.
/// </summary>
[Flags]
public enum ovrAvatarVisibilityFlags
{
    FirstPerson = 1 << 0,
    ThirdPerson = 1 << 1,
    SelfOccluding = 1 << 2,
}
