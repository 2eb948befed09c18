/*
 * Lets the user place a point in the 3D view to rotate around. Show enters its own feature state,
 * shows the canvas, registers as the 3D click handler and spawns a marker from the prefab. A left
 * press on the marker starts a drag. While dragging, each frame raycasts onto scene triangles,
 * snaps to them, and moves and colours the marker. A second click in the view also moves it. The
 * caption shows the marker's world position in Navis axes. Done and Cancel revert the feature
 * state and call their callbacks. Leaving the state hides the canvas, stops dragging and destroys
 * the marker.
 */
using System;
using application.logic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using Input = UnityEngine.Input;

public class Position3dPointMode : MonoBehaviour, IClicks3DConnection
{
	[SerializeField] private Canvas canvas;
	[SerializeField] private Text text;
	[SerializeField] private Button doneButton;
	[SerializeField] private Button cancelButton;
	[SerializeField] private UIRulerXYZ caption;
	[SerializeField] private RotationPoint pointPrefab;

	private bool isVisible;
	private Action<Vector3> pointChosen;
	private Action onCancel;
	private ScreensEnum thisState = ScreensEnum.POSITION_3D_POINT;

	private RotationPoint currentPoint;
	private bool _dragging;

	private void SetVisible(bool value)
	{
		isVisible = value;
		
		canvas.enabled = value;

		// The top toolbar is forced hidden for as long as this mode is shown.
		SuperTopToolbar.Instance.forceHideByPositionPointIn3D = value;
		
		if (value)
		{
			Clicks3D.Instance.ConnectHandler(this);
		}
		else
		{
			Clicks3D.Instance.DisconnectHandler(this);
		}
	}
	
	private SceneBuilder builder => SceneBuilder.Instance;

	private bool dragging
	{
		get => _dragging;
		set
		{
			_dragging = value;
			// Camera navigation is off while dragging, so moving the mouse drags the marker
			// instead of the view.
			Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !value;
		}
	}

	private void Awake()
	{
		doneButton.onClick.AddListener(HandleDone);
		cancelButton.onClick.AddListener(HandleCancel);
		// This subscription lasts for the object's lifetime; SetThisState only removes it briefly.
		Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
	}
	
	public void Show(Vector3? rotationPoint, Action<Vector3> pointChosen, Action onCancel)
	{
		// The four format arguments wrap two parts of the prompt in size and colour tags.
		text.text = string.Format(UserText.PlacePointToRotateAround,
			"<size=15><color=yellow>",
			"</color></size>",
			"<size=15><color=yellow>",
			"</color></size>");
		
		this.pointChosen = pointChosen;
		this.onCancel = onCancel;
		
		// The state changes before the canvas is shown; SetThisState unsubscribes around the
		// change so ProcessStateChanging does not see a switch into this state while isVisible is
		// still false, which it would reject.
		SetThisState();
		
		SetVisible(true);

		InstantiatePointObject(rotationPoint);
	}

	public bool IsDragging()
	{
		return isVisible && dragging;
	}

	private void Update()
	{
		if ( ! isVisible)
		{
			return;
		}

		// A drag starts only on a fresh left press over the marker's collider and not over any UI
		// element.
		if ( ! dragging && Input.GetMouseButtonDown(0) && ! UIHelper.IsAnyElementHovered)
		{
			SelectControlUnderMouse();
		}
		
		if (dragging && Input.GetMouseButton(0))
		{
			Drag();
		}
		
		if (dragging && Input.GetMouseButtonUp(0))
		{
			FinishDrag();
		}
	}

	private void SelectControlUnderMouse()
	{
		GameObject obj = RaycastOnControlObject(UnityHelpers.camera3dMousePosition);
		if (obj != null)
		{
			dragging = true;
		}
	}

	private void Drag()
	{
		PositionPointByScreenPos(UnityHelpers.camera3dMousePosition);
	}

	private GameObject RaycastOnControlObject(Vector3 screenPos)
	{
		if (UnityHelpers.Camera3d == null)
		{
			return null;
		}
		
		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
		// The mask 1 << layerRulerS limits the hit test to that layer, where
		// InstantiatePointObject puts the marker's collider.
		if (Physics.Raycast(ray, out var hit, UnityHelpers.Camera3d.farClipPlane, 1 << Clicks3DHelper.layerRulerS))
		{
			return hit.collider.gameObject;
		}

		return null;
	}
	
	private void PositionPointByScreenPos(Vector3 screenPos)
	{
		if (UnityHelpers.Camera3d == null || builder == null)
		{
			return;
		}
		
		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
		// If no scene triangle is hit, the marker keeps its position, but DisableScreenshot is
		// still called.
		if (Clicks3DHelper.RaycastOnTriangle(ray, Clicks3DHelper.maskOnlyScene, SettingsService.ignoreTransparentOnClick, out var hit, out var worldVertex1,
			    out var worldVertex2, out var worldVertex3))
		{
			bool snapped;
			// A snapped position turns the marker green; otherwise it is yellow.
			Clicks3DHelper.SnapToTriangle(hit.point, hit.distance, worldVertex1, worldVertex2, worldVertex3, out var point, out snapped);

			currentPoint.transform.position = point;
			ColorPoint(snapped);
			RefreshText();
		}

		DisableScreenshot.Call();
	}

	private void RefreshText()
	{
		if (currentPoint != null)
		{
			GetDisplayDelta(out var x, out var y, out var z);
			caption.SetXYZ(x, y, z);
		}
	}
	
	private void GetDisplayDelta(out string x, out string y, out string z)
	{
		var delta = CalculateValue();
		delta = vim.Vector3d.ConvertToNavis(delta);

		x = UnitsConverter.FormatLengthToString(delta.x);
		y = UnitsConverter.FormatLengthToString(delta.y);
		z = UnitsConverter.FormatLengthToString(delta.z);
	}
	
	private vim.Vector3d CalculateValue()
	{
		var viewerPosition = currentPoint.transform.position.ToVimVector3d();
		// Falls back to the viewer position when the scene builder, project or binding is null.
		return SceneBuilder.Instance?.project?.bind3D?.ConvertViewerToWorld(viewerPosition) ?? viewerPosition;
	}

	private void FinishDrag()
	{
		dragging = false;
		DisableScreenshot.Call();
	}

	private void InstantiatePointObject(Vector3? rotationPoint)
	{
		currentPoint = Instantiate(pointPrefab);
		currentPoint.mcollider.gameObject.layer = Clicks3DHelper.layerRulerS;
		currentPoint.meshRenderer.material.renderQueue = 3005;
		currentPoint.meshRendererInner.material.renderQueue = 3005;
		// A new marker always starts yellow, as unsnapped.
		ColorPoint(false);

		if (rotationPoint.HasValue)
		{
			currentPoint.transform.position = rotationPoint.Value;
		}
		else
		{
			Vector3 point;
			Vector3 lookingVector;
			var camTransform = UnityHelpers.CameraTransform;
			// Without a given point, the marker is placed along the camera's forward ray. A scene
			// hit 20 units away puts it 14 units out, a hit 6 units away puts it halfway at 3, and
			// no hit puts it 14 units along the camera's forward direction.
			Ray ray = UnityHelpers.GetCameraForwardRay().Value;
			var distance = 14f;
			if (UnityHelpers.Raycast(ray, out point, UnityHelpers.Camera3d.farClipPlane, Clicks3DHelper.maskOnlyScene, SettingsService.ignoreTransparentOnClick))
			{
				lookingVector = point - camTransform.position;
				if (lookingVector.magnitude > distance)
				{
					lookingVector = distance * lookingVector.normalized;
				}
				else
				{
					lookingVector *= 0.5f;
				}
			}
			else
			{
				lookingVector = distance * camTransform.forward;
			}
			
			currentPoint.transform.position = camTransform.position + lookingVector;
		}

		RefreshText();
	}

	private void ColorPoint(bool snapped)
	{
		currentPoint.meshRenderer.material.color = snapped ? currentPoint.greenOuter : currentPoint.yellowOuter;
		currentPoint.meshRendererInner.material.color = snapped ? currentPoint.greenInner : currentPoint.yellowInner;
	}

	private void HandleCancel()
	{
		RevertState();
		onCancel?.Invoke();
	}
	
	private void HandleDone()
	{
		// The position is read before RevertState, because reverting the state can reach
		// ProcessStateChanging, which destroys the marker.
		Vector3 pos = currentPoint.transform.position;
		RevertState();
		pointChosen?.Invoke(pos);
	}

	private void SetThisState()
	{
		FeaturesController fc = Singleton<FeaturesController>.Instance;
		fc.CurrentStateChanged -= ProcessStateChanging;
		fc.CurrentState = thisState;
		fc.CurrentStateChanged += ProcessStateChanging;
	}

	private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		// Message and modal boxes do not end this mode, so the marker survives a dialog shown over
		// it.
		if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
		{
			return;
		}
		var shouldBeVisible = to == thisState;
		if (isVisible != shouldBeVisible)
		{
			if (shouldBeVisible)
			{
				// Entering this state other than through Show is rejected by reverting it at once.
				Debug.LogError($"state call unsupported");
				Singleton<FeaturesController>.Instance.RevertState();
			}
			else
			{
				SetVisible(false);
				dragging = false;
				// The marker is destroyed, so a later Show always creates a new one.
				Destroy(currentPoint.gameObject);
			}
		}
	}

	private void RevertState()
	{
		Singleton<FeaturesController>.Instance.RevertState();
	}

	#region IClicks3DConnection
	
	/// <summary>
	/// No 3D tooltips while placing the point, but teleport is still allowed.
	/// </summary>
	bool IClicks3DConnection.Allows3DTooltip() => false;

	bool IClicks3DConnection.AllowsTeleport() => true;

	void IClicks3DConnection.HandleClick(Vector2 positionUI)
	{
	}

	void IClicks3DConnection.HandleSecondClick(Vector2 positionUI)
	{
		// A second click in the view moves the marker to the clicked spot, after converting the UI
		// position to camera coordinates.
		Vector2 camPos = UnityHelpers.AdoptUIToCamera(positionUI);
		PositionPointByScreenPos(camPos);
	}

	void IClicks3DConnection.HandleContextMenu(Vector2 positionUI)
	{
	}
	
	void IClicks3DConnection.HandleClickVR(Ray ray) { }

	void IClicks3DConnection.HandleSecondClickVR(Ray ray) { }
	#endregion

}
