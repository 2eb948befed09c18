/*
 * Applies the camera-height setting to the character and kinematic controllers and to this
 * object's own transform, but only while Oculus VR is active. Start subscribes to height changes
 * and applies the current value once. The height-to-offset math is the same as the non-VR camera
 * handler.
 */
using UnityEngine;

public class OVRCameraHeightService : MonoBehaviour
{
	[SerializeField]
	CharacterController charController;

	[SerializeField]
	KinematicController kinematicController;

	Transform OVRCameraAxisController;

	void Awake()
	{
		Debug.LogError("TODO");
		OVRCameraAxisController = GetComponent<Transform>();
	}

	void Start()
	{
		SettingsService.Instance.CurrentSettings.CameraHeightChanged += CameraHeightChangedHandler;
		CameraHeightChangedHandler(SettingsService.Instance.CurrentSettings.CameraHeight);
	}

	void CameraHeightChangedHandler(float value)
	{
		if (!VRManager.OculusVRActive)
		{
			return;
		}

		float newCameraHeight = value;
		charController.height = newCameraHeight;
		kinematicController.height = newCameraHeight;

		float newCameraLocalY = (newCameraHeight - kinematicController.radius) / 2;
		if (kinematicController.height < 2 * kinematicController.radius)
		{
			Debug.LogError("this height is not supported:" + value);
		}

		// Only Y moves; X and Z are kept from this transform's current position.
		OVRCameraAxisController.localPosition = new Vector3(OVRCameraAxisController.localPosition.x,
																newCameraLocalY,
																OVRCameraAxisController.localPosition.z);
	}
}
