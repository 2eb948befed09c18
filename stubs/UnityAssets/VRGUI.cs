// Stand-in for the VRGUI Unity asset (OnGUI drawn onto a plane in front of the VR camera), with the members the
// viewer calls: the GUI's visibility (shown, hidden, toggled, hidden while a ruler measures), the plane that carries
// it, placed in front of the camera, and the cursor's point on that plane. Nothing is rendered: while the GUI is
// visible, OnGUI hands on to OnVRGUI, where the subclass draws.
using System;
using System.Collections;
using UnityEngine;

public abstract class VRGUI : MonoBehaviour
{
	static VRGUI _instance;

	public static VRGUI Instance
	{
		get
		{
			if (_instance == null)
				_instance = FindObjectOfType<VRGUI>(true);
			return _instance;
		}
	}

	public static bool IsGUIVisible() => Instance != null && Instance.guiVisible;

	/// <summary>The GUI takes the mouse as its cursor.</summary>
	public bool acceptMouse = true;

	/// <summary>The plane that shows the GUI; its height is twice its scale's y, in world units.</summary>
	public Transform guiRenderPlaneTransform;

	/// <summary>How far in front of the camera the plane is placed.</summary>
	public float guiDistance = 1f;

	/// <summary>Raised with the new visibility each time the GUI is shown or hidden.</summary>
	public event Action<bool> OnVRGUIVisibilityChanged;

	bool guiVisible;
	bool hiddenByRuler;

	public virtual void Start()
	{
		_instance = this;
	}

	public abstract void OnVRGUI();

	void OnGUI()
	{
		if (guiVisible)
			OnVRGUI();
	}

	void SetVisible(bool visible)
	{
		if (guiVisible == visible) return;
		guiVisible = visible;
		OnVRGUIVisibilityChanged?.Invoke(visible);
	}

	public void ToggleGui()
	{
		hiddenByRuler = false;
		if (!guiVisible)
			PlaceInFrontOfCamera();
		SetVisible(!guiVisible);
	}

	/// <summary>Shows the GUI when it is hidden; moveToView also brings its plane in front of the camera.</summary>
	public void ShowGuiIfItsHidden(bool moveToView = true)
	{
		if (guiVisible) return;
		hiddenByRuler = false;
		if (moveToView)
			PlaceInFrontOfCamera();
		SetVisible(true);
	}

	/// <summary>Hides the GUI while a ruler measures in the scene.</summary>
	public void HideGUIFromRuler()
	{
		if (!guiVisible) return;
		hiddenByRuler = true;
		SetVisible(false);
	}

	/// <summary>Shows the GUI again, if it was the ruler that hid it.</summary>
	public void ShowGUIFromRuler()
	{
		if (!hiddenByRuler) return;
		hiddenByRuler = false;
		SetVisible(true);
	}

	/// <summary>Places the plane in front of the camera after the given seconds.</summary>
	public void RefreshGUIPositionIn(float seconds)
	{
		StartCoroutine(PlaceAfter(seconds));
	}

	IEnumerator PlaceAfter(float seconds)
	{
		yield return new WaitForSeconds(seconds);
		PlaceInFrontOfCamera();
	}

	void PlaceInFrontOfCamera()
	{
		var camera = Camera.main;
		if (camera == null || guiRenderPlaneTransform == null) return;
		var eye = camera.transform;
		guiRenderPlaneTransform.position = eye.position + eye.forward * guiDistance;
		guiRenderPlaneTransform.rotation = eye.rotation;
	}

	/// <summary>The mouse cursor's point on the GUI plane, in world space (the plane's centre without a plane).</summary>
	public Vector3 GetCursorPosition()
	{
		if (guiRenderPlaneTransform == null) return transform.position;
		float pixel = 2.0f * guiRenderPlaneTransform.lossyScale.y / Screen.height;
		Vector3 mouse = Input.mousePosition;
		return guiRenderPlaneTransform.position
			+ guiRenderPlaneTransform.right * ((mouse.x - Screen.width * 0.5f) * pixel)
			+ guiRenderPlaneTransform.up * ((mouse.y - Screen.height * 0.5f) * pixel);
	}
}
