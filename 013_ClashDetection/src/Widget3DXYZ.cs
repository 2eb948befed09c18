// New in the build: written from its caller (ScreenshotMaker, which draws the scene's axes widget over an off-screen shot).
using UnityEngine;

/// <summary>
/// The XYZ axes widget of the 3D view, drawn by its own camera over the scene. A screenshot taken
/// off-screen has the widget drawn into its texture too, while the widget is shown.
/// </summary>
public class Widget3DXYZ : MonoBehaviour
{
	[SerializeField]
	private Camera widgetCamera = null;

	/// <summary>
	/// Renders the widget's camera into texture, which stays its target until
	/// ClearCameraTargetTexture; false when the widget is hidden or has no camera.
	/// </summary>
	public bool TryRenderToTexture(RenderTexture texture)
	{
		if (widgetCamera == null || !isActiveAndEnabled)
			return false;
		widgetCamera.targetTexture = texture;
		widgetCamera.Render();
		return true;
	}

	/// <summary>
	/// The widget's camera draws to the screen again.
	/// </summary>
	public void ClearCameraTargetTexture()
	{
		if (widgetCamera != null)
			widgetCamera.targetTexture = null;
	}
}
