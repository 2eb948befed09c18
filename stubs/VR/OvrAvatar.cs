// Stand-in for the Oculus Avatar SDK for Unity: the avatar component, its touch controllers and avatar assets.
using UnityEngine;

public class OvrAvatar : MonoBehaviour
{
	public OvrAvatarTouchController ControllerLeft;
	public OvrAvatarTouchController ControllerRight;
}

public class OvrAvatarTouchController : MonoBehaviour
{
}

/// <summary>An avatar asset loaded by id.</summary>
public class OvrAvatarAsset
{
}

/// <summary>Material state of a native render part. The code reads none of its fields, so the native layout is not reproduced.</summary>
public struct ovrAvatarMaterialState
{
}
