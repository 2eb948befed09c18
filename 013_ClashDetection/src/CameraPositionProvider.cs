// New in the build: written from its caller (RoomsController, whose Levels view marks the level the camera is on).
using System;
using UnityEngine;

/// <summary>
/// Reports the 3D camera's elevation (its y in the scene) whenever it changes, once a frame after
/// the camera has moved. The level whose floor lies a storey below the eye up to a little above it
/// is the current level (SceneHelper.IsObjectMatchHeight).
/// </summary>
public class CameraPositionProvider : MonoBehaviour
{
	public static CameraPositionProvider Instance => aux.Singleton<CameraPositionProvider>.Instance;

	public event Action<float> OnCameraElevationChanged;

	float lastElevation = float.NaN;

	void LateUpdate()
	{
		var camera = aux.UnityHelpers.Camera3d;
		if (camera == null)
			return;
		float elevation = camera.transform.position.y;
		if (elevation == lastElevation)
			return;
		lastElevation = elevation;
		OnCameraElevationChanged?.Invoke(elevation);
	}
}
