// New in the build: written from its callers (TouchCameraInput, SpaceWareInput).
using UnityEngine;
using aux;
using application.logic;

/// <summary>
/// The camera that the user drives. Its input sources are components derived from
/// InteractiveCamera.Input.
/// </summary>
public static class InteractiveCamera
{
	/// <summary>
	/// An input source of the camera. It feeds the AdvancedCamera of the scene. Its event
	/// subscriptions follow the component's enabled state, and screen changes reach
	/// OnScreenWasChanged.
	/// </summary>
	public abstract class Input : MonoBehaviour
	{
		protected AdvancedCamera advancedCamera;

		/// <summary>
		/// Input is applied only while the component is enabled and a camera is there to take it.
		/// </summary>
		protected bool IsActive => isActiveAndEnabled && advancedCamera != null;

		protected virtual void Awake()
		{
			advancedCamera = GetComponent<AdvancedCamera>() ?? Singleton<AdvancedCamera>.Instance;
		}

		protected virtual void Start()
		{
			var features = Singleton<FeaturesController>.Instance;
			if (features != null)
				features.CurrentStateChanged += OnScreenWasChanged;
		}

		protected virtual void OnEnable()
		{
			InputSubscribe();
		}

		protected virtual void OnDisable()
		{
			InputUnsubscribe();
		}

		protected virtual void OnDestroy()
		{
			if (Singleton<FeaturesController>.IsInstantiated())
				Singleton<FeaturesController>.Instance.CurrentStateChanged -= OnScreenWasChanged;
		}

		protected virtual void InputSubscribe() { }

		protected virtual void InputUnsubscribe() { }

		protected virtual void OnScreenWasChanged(ScreensEnum from, ScreensEnum to) { }
	}
}
