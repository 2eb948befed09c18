/*
 * Turns a camera to look around: pitch is clamped between the vertical limits, yaw is left free,
 * and the field of view is clamped to its range. The camera renders only while this component is
 * enabled, and its output can be sent to a render texture.
 */
using UnityEngine;

namespace view360
{
	public class CameraController : MonoBehaviour
	{
		[SerializeField]
		private Camera camera;
		
		[SerializeField]
		private float minimumVertAngle = -80.0f;
		[SerializeField]
		private float maximumVertAngle =  80.0f;
		
		[SerializeField]
		private float minimumFieldOfView = 20.0f;
		[SerializeField]
		private float maximumFieldOfView = 90.0f;

		private Vector2 rotation = Vector2.zero;

		private void Start()
		{	
			rotation = transform.localEulerAngles;
			// Maps pitch into -180..180 before any clamping, so a start of 350° becomes -10°
			// rather than clamping to 80°.
			rotation.x = Mathf.DeltaAngle(0.0f, rotation.x);
		}

		public void ModifyRotation(Vector2 rotationDelta)
		{
			rotation += rotationDelta;

			// Only x (pitch) is limited; y (yaw) keeps adding up without wrapping.
			rotation.x = Mathf.Clamp(rotation.x, minimumVertAngle, maximumVertAngle);

			transform.localEulerAngles = rotation;
		}

		public void ModifyFieldOfView(float fovDelta)
		{
			float fov = camera.fieldOfView + fovDelta;
			// For example, with the defaults, 85 + 10 becomes 90.
			camera.fieldOfView = Mathf.Clamp(fov, minimumFieldOfView, maximumFieldOfView);
		}

		public void SetCameraTargetTexture(RenderTexture rt)
		{
			camera.targetTexture = rt;
		}

		public void ResetRotationAndFov()
		{
			rotation = new Vector2(0, 0);
			transform.localEulerAngles = rotation;
			// The reset goes to the widest view, not the narrowest.
			camera.fieldOfView = maximumFieldOfView;
		}

		public Ray ScreenPointToRay(Vector3 point)
		{
			return camera.ScreenPointToRay(point);
		}

		private void OnEnable()
		{
			camera.enabled = true;
		}

		private void OnDisable()
		{
			camera.enabled = false;
		}
	}	
}
