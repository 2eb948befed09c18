/*
 * Shows a texture on a cube mesh and looks at it through CameraController. StartDrawing sets the
 * source texture and the output render texture and enables the camera; StopDrawing clears both and
 * disables it. Rotation, zoom and ray queries are passed straight to the camera controller.
 */
using UnityEngine;

namespace view360
{
	public class View360Controller : MonoBehaviour
	{
		public static View360Controller Instance => aux.Singleton<View360Controller>.Instance;
		[SerializeField]
		private CameraController cameraController;

		[SerializeField]
		private MeshRenderer cubeMesh;

		public void StartDrawing(Texture sourceTexture, RenderTexture targetTexture)
		{
			// Sets the texture on the shared material, so every renderer using that material shows
			// it.
			cubeMesh.sharedMaterial.mainTexture = sourceTexture;
			cameraController.SetCameraTargetTexture(targetTexture);
			cameraController.enabled = true;
		}

		public void StopDrawing()
		{
			cubeMesh.sharedMaterial.mainTexture = null;
			cameraController.SetCameraTargetTexture(null);
			cameraController.enabled = false;
		}

		public void ModifyRotation(Vector2 rotationDelta)
		{
			cameraController.ModifyRotation(rotationDelta);
		}

		public void ModifyFieldOfView(float fovDelta)
		{
			cameraController.ModifyFieldOfView(fovDelta);
		}

		public void ResetCamera()
		{
			cameraController.ResetRotationAndFov();
		}

		public Ray ScreenPointToRay(Vector3 point)
		{
			return cameraController.ScreenPointToRay(point);
		}
	}
}
