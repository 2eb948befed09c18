/*
 * Captures the screen into textures for callers. Before a capture it hides overlays such as
 * markers, toolbars, the crosshair and the VR UI, and it shows them again in a completion callback
 * that runs before the caller's own callback. MarkerScreenshot does the capture, either as a
 * coroutine baking the whole screen or through its Take method.
 */
using UnityEngine;
using System;
using aux;
using iGUI;

public class ScreenBaker : MonoBehaviour
{
	public static ScreenBaker Instance => Singleton<ScreenBaker>.Instance;
	/// <summary>
	/// Creates the GUI screen shot.
	/// </summary>
	/// <param name="onFinish">Callback</param>
	public void CreateGUIScreenShot(bool makeCameraFullscreen, Action<Texture2D> onFinish) {
		// The texture is sized to the screen at call time; the coroutine fills it, and it is then
		// handed to onFinish.
		var screenshot = TextureHelper.CreateEmpty("CreateGUIScreenShot", UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24);
		Action onBakeFinish = () => {
			ToggleViewOnScreenshot(true);
			if (onFinish != null) onFinish(screenshot);
		};
		Rect wholeUI = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
		ToggleViewOnScreenshot(false);
		base.StartCoroutine(MarkerScreenshot.BakeRect(screenshot, wholeUI, makeCameraFullscreen, onBakeFinish));
	}

	public void CreateScreenShot(bool makeCameraFullscreen, Action<Texture2D> onFinish) {
		// Passes a zero Rect as guiRect2Bake. CreateScreenOfCurrentCameraArea does the same, but
		// with the fullscreen flag fixed to false.
		CreateScreenShot(default(Rect), makeCameraFullscreen, onFinish);
	}	
	
	public void CreateScreenOfCurrentCameraArea(Action<Texture2D> onFinish) {
		var makeCameraFullscreen = false;
		CreateScreenShot(default(Rect), makeCameraFullscreen, onFinish);
	}	

	public void CreateScreenShot(Rect guiRect2Bake, bool makeCameraFullscreen, Action<Texture2D> onFinish) {
		ToggleViewOnScreenshot(false);
		Action<Texture2D> onBakeFinish = (screenshot) => {
			ToggleViewOnScreenshot(true);
			if (onFinish != null) onFinish(screenshot);
		};

		// In forced VR the GUI rect is ignored. iGUI is disabled first, and then the whole screen
		// is baked by a coroutine hosted on MarkerScreenshot.Instance.
		if (VRManager.VRForced){
			var rect = new Rect(0, 0, Screen.width, Screen.height);
			var screenshot = TextureHelper.CreateEmpty("CreateScreenShot VR", UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24);
			iGUIRoot.instance.setEnabled(false);
			Action BakeFinished = () => {
				onBakeFinish(screenshot);
				// Runs after onBakeFinish, so the overlays are restored and the caller's callback
				// has run before the VR GUI call.
				VRGUI.Instance.ShowGuiIfItsHidden(false);
			};
			MarkerScreenshot.Instance.StartCoroutine(MarkerScreenshot.BakeRect(screenshot, rect, makeCameraFullscreen, BakeFinished));
		} else {
			MarkerScreenshot.Take(makeCameraFullscreen, onBakeFinish, guiRect2Bake);
		}
	}


    /// <summary>
    /// false hides overlays before a capture and true restores them; the markers flag is inverted.
    /// Only the hide step touches the bottom toolbar.
    /// </summary>
    private void ToggleViewOnScreenshot(bool finishedScreenshot) {
        var viewerIglooControllerBridge = ViewerIglooControllerBridge.Instance;
        if (viewerIglooControllerBridge.iglooModeIsActive) {
            viewerIglooControllerBridge.ToggleCrosshair(finishedScreenshot);
        }
        if (VRManager.VRForced){
          VRManager.Instance.uiHolder.SetActive(finishedScreenshot);
          VRManager.Instance.ToggleControllersOnScreenshot(finishedScreenshot);
        }
        Markers2.Instance.ToogleMarkersForScreenShot(!finishedScreenshot);
        if (!finishedScreenshot) MainBottomToolbar.Instance.Visible = false;
        SuperTopToolbar.Instance.forceHideOnScreenShot = !finishedScreenshot;
    }



}
