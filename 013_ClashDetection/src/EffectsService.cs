/*
 * Keeps the camera and player rig in step with the user settings. Awake caches the camera, SSAO
 * and edge-detect components. Start subscribes five handlers to settings events, then calls each
 * one with the current value, so the scene matches the settings before any change arrives. The
 * handlers toggle SSAO, switch the sun's shadows between soft and none, and set field of view and
 * far clip plane. They also resize the character and kinematic controllers and move the camera
 * head. Start also attaches a ToneMappingController bound to the required ToneMapping component.
 */
using UnityEngine;
using aux;

/// <summary>
/// Applies postprocess effects according to settings
/// </summary>
[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(SSAOEffect))]
[RequireComponent(typeof(ToneMapping))]
[RequireComponent(typeof(EdgeDetectEffectNormals))]
public class EffectsService : MonoBehaviour
{
	private Camera cameraComponent;

	private SSAOEffect SSAOEffectComponent;
	public EdgeDetectEffectNormals EdgeDetectEffectNormalsComponent;

	[SerializeField]
	CharacterController charController;

	[SerializeField]
	KinematicController kinematicController;

	[SerializeField]
	Transform cameraHead;

	void Awake()
	{
		cameraComponent = GetComponent<Camera>();
		SSAOEffectComponent = GetComponent<SSAOEffect>();
		EdgeDetectEffectNormalsComponent = GetComponent<EdgeDetectEffectNormals>();	
	}

	void Start()
	{
		// The handlers use the components cached in Awake, which Unity runs before Start, so they
		// find them already set.
		Singleton<SettingsService>.Instance.CurrentSettings.SSAOChanged += SSAOChangedHandler;
		Singleton<SettingsService>.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += RealTimeShadowsFlagWasChangedHandler;
		Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += FOVChangedHandler;
		Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += VisibilityDistanceChangedHandler;
		Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += CameraHeightChangedHandler;

		ToneMapping toneMapping = GetComponent<ToneMapping>();
		if(toneMapping != null)
		{
			gameObject.AddComponent<ToneMappingController>().Init(toneMapping);
		}
		else
		{
			Debug.LogError("toneMapping == null");
		}

		SSAOChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.SSAO);
		RealTimeShadowsFlagWasChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.AreTotalRealtimeShadowsEnabled);
		FOVChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
		VisibilityDistanceChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);
		CameraHeightChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
	}

	void SSAOChangedHandler(bool value)
	{
		if(SSAOEffectComponent != null)
		{
			SSAOEffectComponent.enabled = value;
		}
	}

	void RealTimeShadowsFlagWasChangedHandler(bool enabled)
	{
		Light sun = UnityHelpers.Sun;
		if (sun == null)
			return;

		sun.shadows = enabled ? LightShadows.Soft : LightShadows.None;
	}


	void FOVChangedHandler(float value)
	{
		if (VRManager.VRForced) // don't change fov if VR is active
		{
			return;
		}
		cameraComponent.fieldOfView = value;
	}

	void VisibilityDistanceChangedHandler(float value)
	{
		cameraComponent.farClipPlane = value;
	}

	void CameraHeightChangedHandler(float value)
	{
		float newCameraHeight = value;
		charController.height = newCameraHeight;
		kinematicController.height = newCameraHeight;

		// The head sits halfway up the height less one radius: height 1.8 with radius 0.3 gives a
		// local Y of 0.75.
		float newCameraLocalY = (newCameraHeight - kinematicController.radius) / 2;
		// A height below twice the radius only logs an error; the value is still applied, so
		// height 0.5 with radius 0.3 still places the head at Y 0.1.
		if(kinematicController.height < 2 * kinematicController.radius)
		{
			Debug.LogError("this height is not supported:" + value);
		}

		cameraHead.localPosition = new Vector3(transform.localPosition.x, newCameraLocalY, transform.localPosition.z);
	}
}
