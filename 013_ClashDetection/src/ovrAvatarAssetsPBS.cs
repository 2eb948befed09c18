using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Data structure of a local mesh asset
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarMeshAssetData
{
    /// <summary>
    /// Element counts, not byte sizes, for the buffers that follow each one.
    /// </summary>
    public UInt32 vertexCount;
    public IntPtr vertexBuffer;
    public UInt32 indexCount;
    public IntPtr indexBuffer;
    public ovrAvatarSkinnedMeshPose skinnedBindPose;
}

// Data structure of a local texture asset
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarTextureAssetData
{
    public ovrAvatarTextureFormat format;
    public UInt32 sizeX;
    public UInt32 sizeY;
    public UInt32 mipCount;
    /// <summary>
    /// Size in bytes of the buffer textureData points to; 64-bit so large mip chains fit.
    /// </summary>
    public UInt64 textureDataSize;
    public IntPtr textureData;
};

// Data structure of a vertex
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarMeshVertex
{
    public float x;
    public float y;
    /// <summary>
    /// Each vertex is 12 floats: position, normal, a four-part tangent, then one UV pair.
    /// </summary>
    public float z;
    public float nx;
    public float ny;
    public float nz;
    public float tx;
    public float ty;
    public float tz;
    public float tw;
    public float u;
    public float v;

    /// <summary>
    /// Marshalled inline as exactly 4 bytes; a managed array of any other length breaks the native
    /// layout.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] blendIndices;

    /// <summary>
    /// Marshalled inline as exactly 4 floats, matched index for index with blendIndices.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] blendWeights;
}

// Data structure of a message containing a loaded asset
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarMessage_AssetLoaded
{
    /// <summary>
    /// The ID the loaded asset is stored under, matched against meshAssetID and the texture asset
    /// IDs.
    /// </summary>
    public UInt64 assetID;
    public IntPtr asset;
}
