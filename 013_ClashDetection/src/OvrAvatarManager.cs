/*
 * Callback types for a native specification pointer and a loaded avatar asset.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public delegate void specificationCallback(IntPtr specification);
public delegate void assetLoadedCallback(OvrAvatarAsset asset);
