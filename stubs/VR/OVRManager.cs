// Stand-in for the Oculus OVR plug-in (Oculus Integration for Unity): the manager, the display and the UI input module.
using UnityEngine;
using UnityEngine.EventSystems;

public class OVRManager : MonoBehaviour
{
	public static readonly OVRDisplay display = new OVRDisplay();
}

public class OVRDisplay
{
	public void RecenterPose()
	{
		UnityEngine.XR.InputTracking.Recenter();
	}
}

/// <summary>Event-system input module driven by the Oculus controllers.</summary>
public class OVRInputModule : MonoBehaviour
{
	public bool useOnlyOVRInput;
}

/// <summary>Pointer event that carries a ray in world space instead of a screen position.</summary>
public class OVRPointerEventData : PointerEventData
{
	public Ray worldSpaceRay;

	public OVRPointerEventData(EventSystem eventSystem) : base(eventSystem)
	{
	}
}
