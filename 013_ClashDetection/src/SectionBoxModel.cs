/*
 * Maintains a section box: a unit cube of six outward-facing face planes parented to one root
 * transform, whose position, rotation and scale define the clipping volume. Each face's normal and
 * plane offset go to SceneBuilder.SetClippingCube whenever CutByBox runs. Public setters place the
 * box from min/max corners, marker planes, a clashes box, a sheet viewport or the screen center,
 * then cut and notify undo/redo. Mouse editing runs as iterators: SetMode picks one and Update
 * advances it one step per frame while the box is interactable and its controls are visible. A
 * separate move mode decides which faces can be picked: all faces, only the ±y pair, or only faces
 * turned away from the camera.
 */
using aux;
using Evvirel.Clashes;
using static section.Manager;
using System;
using System.Collections;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;
using vim;
using Daltalia.Localization;
using V50;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;

public class SectionBoxModel : MonoBehaviour
{
	public static SectionBoxModel Instance => Singleton<SectionBoxModel>.Instance;
	/// <summary>
	/// Toggle control for backface dragging: RefreshBackfaceState sets its State to 1 in BACKFACES
	/// move mode and 0 otherwise, and a click on it switches between NORMAL and BACKFACES.
	/// </summary>
	[SerializeField]
	private MultistateArea5 ctrlToDragBackface;

	/// <summary>
	/// Text is built by LocalizeText and rebuilt on every language change.
	/// </summary>
	[SerializeField]
	private Text ctrlToDragBackfaceLabel;

	/// <summary>
	/// Alpha of each face's fill colour, selected or not.
	/// </summary>
	private const float planeAlpha = 0.1f;

	private const float NotSelectedBorderAlpha = 0.3f;

	private const float SelectedBorderAlpha = 1f;

	/// <summary>
	/// Smallest edge length the face drag and the uniform scale will leave on the box.
	/// </summary>
	private const float minSize = 1f;

	[SerializeField]
	private BoxCollider boxPrefab;

	/// <summary>
	/// Root of the box, created in CreateBox; boxTransform.localScale is the box size because the
	/// faces sit at ±0.5 in its local space.
	/// </summary>
	private GameObject box;

	private BoxCollider boxCollider;

	private Transform boxTransform;

	[SerializeField]
	private GameObject snapPrefab;

	/// <summary>
	/// Parent of the eight corner gizmos; active only while a rotation is snapped.
	/// </summary>
	private GameObject snapContainer;

	/// <summary>
	/// layerSectionCut is a layer index used for the face objects and as the only bit of the
	/// picking raycast mask; layerScene is a bit mask of every layer except that one and "markers".
	/// </summary>
	private int layerSectionCut;

	private int layerScene;

	/// <summary>
	/// Which faces accept picks; set only through ActivateMove.
	/// </summary>
	private MOVE_MODE moveMode;

	private SceneBuilder builder => SceneBuilder.Instance;

	public Mode currentMode { get; private set; }

	public bool IsInteractable => IsInteractableProp.Value;

	public event Action OnFinishUpdate;

	/// <summary>
	/// Iterator for the current Mode. Update steps it by hand rather than running it as a
	/// coroutine, so replacing it in SetMode discards any drag state held in its locals.
	/// </summary>
	private IEnumerator gesturesSupport;

	private Transform mainCameraTransform;

	/// <summary>
	/// One-shot flag: the next CutByBox that reaches the builder records a ShowHideSectionCube stat
	/// and clears it.
	/// </summary>
	private bool waitingForStatiscticsCut;

	/// <summary>
	/// Scale used by ScaleAllUpdate when the last valid scale had a zero edge.
	/// </summary>
	private readonly Vector3 minSizeVec = new Vector3(1f, 1f, 1f);

	/// <summary>
	/// Six faces in CreateBox order: +x, -x, +y, -y, +z, -z, so index 0 is opposite 1, 2 opposite 3
	/// and 4 opposite 5.
	/// </summary>
	private List<SectionPlane> boxPlanes = new List<SectionPlane>();

	[SerializeField]
	private Color snapsColor = Color.blue;

	private List<GameObject> snapGizmos = new List<GameObject>();

	/// <summary>
	/// Screen diagonal from Start, used to turn mouse travel into rotation degrees.
	/// </summary>
	private float screenDiag;

	/// <summary>
	/// True when a box cut is present, or when the box is interactable and not just cleared;
	/// CreateBox binds the box's active state to it and Update requires it.
	/// </summary>
	private IGetEventedProperty<bool> IsControlsVisible;

	private EventedProperty<bool> IsInteractableProp = new EventedProperty<bool>();

	private EventedProperty<bool> JustCleared = new EventedProperty<bool>();

	/// <summary>
	/// Point that the faces at indexes 2 and 3 are pushed out to contain when a TWO_PLANES drag
	/// ends.
	/// </summary>
	private Vector3 boundsEdgePointForIndividualMode;

	/// <summary>
	/// Indexes into boxPlanes; CreateBox puts the +y face at 2 and the -y face at 3.
	/// </summary>
	private const int LOWER_BOUND_PLANE_INDEX = 2;

	private const int UPPER_BOUND_PLANE_INDEX = 3;

	private bool _dragging;

	/// <summary>
	/// Every write also sets NavigationEnable to the opposite of IsDragging, so camera navigation
	/// is off while an interactable drag is in progress.
	/// </summary>
	private bool dragging
	{
		get
		{
			return _dragging;
		}
		set
		{
			_dragging = value;
			Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
		}
	}

	/// <summary>
	/// A drag flag left set while the box is not interactable does not count.
	/// </summary>
	public bool IsDragging()
	{
		return IsInteractableProp.Value && dragging;
	}

	public Vector3 GetBoxCenter()
	{
		return boxTransform.position;
	}

	/// <summary>
	/// Largest absolute distance from the center to any face plane, so half of the largest edge: a
	/// box of scale (4, 2, 6) gives 3.
	/// </summary>
	public float GetBoxRadius()
	{
		Vector3 position = GetBoxCenter();
		float maxRadius = 0f;
		for (int i = 0; i < boxPlanes.Count; i++)
		{
			Plane plane = GetPlane(i);
			float distToPlane = Mathf.Abs(plane.GetDistanceToPoint(position));
			if (distToPlane > maxRadius)
			{
				maxRadius = distToPlane;
			}
		}
		return maxRadius;
	}

	private void Start()
	{
		// Stored once here; RotationUpdate divides mouse travel by it.
		screenDiag = Mathf.Sqrt(UnityHelpers.Width3d * UnityHelpers.Width3d + UnityHelpers.Height3d * UnityHelpers.Height3d);
		LocalizeText();
		LocalizationImpl.Instance.OnLanguageWasChanged += LocalizeText;
		ctrlToDragBackface.Area.onPointerClickWasOccurred += BackfaceClick;
	}

	private void LocalizeText()
	{
		// Inserts size and colour rich-text markup around the highlighted part of the localized
		// format string.
		string ctrlToDrag = string.Format(UserText.CtrlToMoveBackfaceFormat, "<size=15><color=#3083F1FF>", "</color></size>");
		ctrlToDragBackfaceLabel.text = ctrlToDrag;
	}

	public void ToggleSendStatOnAction(bool sendStat)
	{
		waitingForStatiscticsCut = sendStat;
	}

	/// <summary>
	/// Order matters: layerSectionCut must be read before CreateBox, because CreatePlaneWithBorder
	/// puts each face on that layer, and the box must exist before SetMode and the gizmo setup.
	/// </summary>
	private void Awake()
	{
		dragging = false;
		Camera camera = UnityHelpers.Camera3d;
		mainCameraTransform = camera.transform;
		int markerLayer = LayerMask.NameToLayer("markers");
		layerSectionCut = LayerMask.NameToLayer("sectionCut");
		// Starts from all bits set and clears the section-cut and marker bits, so the
		// screen-center raycast ignores the box faces and markers.
		layerScene = ~0 & ~(1 << layerSectionCut) & ~(1 << markerLayer);
		CreateBox();
		snapContainer = new GameObject("SectionBox snapObjects");
		// One gizmo per box corner; RotationUpdate places them in the same -/+ order on x, y and
		// z.
		for (int i = 0; i < 8; i++)
		{
			GameObject snap = UnityEngine.Object.Instantiate(snapPrefab);
			((Renderer)snap.GetComponent<MeshRenderer>()).material.color = snapsColor;
			snapGizmos.Add(snap);
			snap.transform.parent = snapContainer.transform;
		}
		snapContainer.SetActive(false);
		// MOVE_ONE_FACE is the mode the model starts in.
		SetMode(Mode.MOVE_ONE_FACE);
	}

	/// <summary>
	/// Flips between NORMAL and BACKFACES; a click in TWO_PLANES mode does nothing.
	/// </summary>
	private void BackfaceClick(UnityEngine.EventSystems.PointerEventData obj)
	{
		if (moveMode == MOVE_MODE.NORMAL)
		{
			ActivateBackfaceMoveMode();
		}
		else if (moveMode == MOVE_MODE.BACKFACES)
		{
			ActivateNormalMoveMode();
		}
	}

	/// <summary>
	/// With bounds, fits and cuts the box to them. Without bounds it creates a fresh box only when
	/// no box cut is present; an existing cut is left unchanged.
	/// </summary>
	public void CutObjectsByBoxOrCreateNewIfNoCut(MinMax? minmax, bool useLastClickToRotate)
	{
		if (minmax.HasValue)
		{
			CutObjectsByBox(minmax.Value.min, minmax.Value.max, useLastClickToRotate);
		}
		else if (!SceneBuilder.IsBoxCutPresentProp.Value)
		{
			CreateNewBoxAtScreenCenter(useLastClickToRotate);
		}
	}

	/// <summary>
	/// Clear turns section clipping off first. This path calls no CutByBox, so the scene stays
	/// unclipped until a drag or another cutting path sends the new box.
	/// </summary>
	public void CreateNewBoxAtScreenCenter(bool useLastClickToRotate)
	{
		Clear();
		PositionBoxAtScreenCenter();
		if (useLastClickToRotate)
		{
			RotateOnLastClickNormal(false);
		}
	}

	public void SetSectionBox(vim.Marker marker)
	{
		if (marker == null)
		{
			return;
		}
		List<vim.Marker.Plane> sectionPlanes = marker.Sectioncuts;
		SetSectionBox(sectionPlanes);
	}

	/// <summary>
	/// Needs exactly six planes in opposite pairs; it negates the normals of planes 0, 2 and 4 and
	/// all six distances before solving the box. Any other count only logs an error.
	/// </summary>
	public void SetSectionBox(List<vim.Marker.Plane> sectionPlanes)
	{
		if (sectionPlanes != null && sectionPlanes.Count == 6)
		{
			SetSectionBox(-sectionPlanes[0].normal.ToV3(), 0f - sectionPlanes[0].dist, 0f - sectionPlanes[1].dist, -sectionPlanes[2].normal.ToV3(), 0f - sectionPlanes[2].dist, 0f - sectionPlanes[3].dist, -sectionPlanes[4].normal.ToV3(), 0f - sectionPlanes[4].dist, 0f - sectionPlanes[5].dist);
		}
		else
		{
			Debug.LogError("Exception: box cut is wrong");
		}
	}

	/// <summary>
	/// Builds a box over a sheet viewport, cuts by it, then flies the camera to the nearest of four
	/// viewpoints. Viewport (0,0), (1,0) and (0,1) mapped into the scene give the edge vectors
	/// borderX and borderY, and their cross product gives the sheet normal.
	/// </summary>
	public void CreateBoxOverSheetAndFlyCamera(Sheet sheetDoc, SViewPort port, float upperBound, float lowerBound)
	{
		Vector3 minScene = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, Vector2.zero);
		Vector3 endZero = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(1f, 0f));
		Vector3 zeroEnd = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0f, 1f));
		Vector3 borderX = endZero - minScene;
		Vector3 borderY = zeroEnd - minScene;
		Vector3 normal = Vector3.Cross(borderX, borderY).normalized;
		// Viewport center shifted by -0.5·(upper + lower) along the normal. LookRotation(borderY,
		// normal) makes local y follow the normal, so the box height upperBound - lowerBound lies
		// along it.
		Vector3 center = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0.5f)) - 0.5f * normal * (upperBound + lowerBound);
		boxTransform.position = center;
		boxTransform.rotation = Quaternion.LookRotation(borderY, normal);
		boxTransform.localScale = new Vector3(borderX.magnitude, upperBound - lowerBound, borderY.magnitude);
		CutByBox();
		float koffForPriority = 0.6f;
		float angleForAngledCamera = 30f;
		// Two camera offsets: borderY turned +30° and -30° about borderX, each scaled to 0.6 of
		// the sheet width.
		Vector3 camOffsetForAngledCamera = Quaternion.AngleAxis(angleForAngledCamera, borderX.normalized) * borderY.normalized;
		camOffsetForAngledCamera = camOffsetForAngledCamera * borderX.magnitude * koffForPriority;
		Vector3 camOffsetForAngledCamera2 = Quaternion.AngleAxis(0f - angleForAngledCamera, borderX.normalized) * borderY.normalized;
		camOffsetForAngledCamera2 = camOffsetForAngledCamera2 * borderX.magnitude * koffForPriority;
		Vector3 minCenterScene = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0f));
		Vector3 maxCenterScene = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 1f));
		List<Cam2InterestPos> pairs = new List<Cam2InterestPos>();
		// Two candidates sit outside the edge at viewport y = 0 and two outside the edge at y = 1,
		// each looking at that edge's midpoint; the y = 1 pair has weight 1.5.
		pairs.Add(new Cam2InterestPos(-camOffsetForAngledCamera + minCenterScene, minCenterScene, 1f));
		pairs.Add(new Cam2InterestPos(-camOffsetForAngledCamera2 + minCenterScene, minCenterScene, 1f));
		pairs.Add(new Cam2InterestPos(camOffsetForAngledCamera + maxCenterScene, maxCenterScene, 1.5f));
		pairs.Add(new Cam2InterestPos(camOffsetForAngledCamera2 + maxCenterScene, maxCenterScene, 1.5f));
		Vector3 currCameraPos = UnityHelpers.CameraTransform.position;
		int indexMinVec = 0;
		float minVec = float.MaxValue;
		// Picks the smallest distance divided by weight, which favours the 1.5 pair: distances of
		// 12 to a weight-1 candidate and 15 to a weight-1.5 one score 12 and 10, so the second
		// wins.
		for (int i = 0; i < pairs.Count; i++)
		{
			Cam2InterestPos pair = pairs[i];
			Vector3 temp = currCameraPos - pair.camPos;
			float sqrLength = temp.magnitude / pair.priorityKff;
			if (sqrLength < minVec)
			{
				minVec = sqrLength;
				indexMinVec = i;
			}
		}
		Cam2InterestPos camPosSelected = pairs[indexMinVec];
		Vector3 resultCamPos = camPosSelected.camPos;
		Vector3 camToInterest = camPosSelected.interestPoint - resultCamPos;
		Vector3 up = AdvancedCamera.CalculateUp(camToInterest);
		Singleton<AdvancedCamera>.Instance.FlyCamera(resultCamPos, camToInterest, up, false, null);
	}

	/// <summary>
	/// All faces visible, no face colliders, and the box collider on; RaycastOnBoxObject then finds
	/// the face by the hit normal.
	/// </summary>
	public void ActivateNormalMoveMode()
	{
		ActivateMove(MOVE_MODE.NORMAL, Vector3.zero, true, (int i) => (true, false));
	}

	/// <summary>
	/// Only the faces at indexes 2 and 3 are shown and pickable, and the pivot is kept as the point
	/// those faces must still contain after a drag.
	/// </summary>
	public void Activate2IndividualPlanesMode(Vector3 pivotPoint)
	{
		HashSet<int> enabledPlaneIndexes = new HashSet<int> { LOWER_BOUND_PLANE_INDEX, UPPER_BOUND_PLANE_INDEX };
		ActivateMove(MOVE_MODE.TWO_PLANES, pivotPoint, false, (int i) => (enabledPlaneIndexes.Contains(i), enabledPlaneIndexes.Contains(i)));
	}

	public void ActivateBackfaceMoveMode()
	{
		ActivateMove(MOVE_MODE.BACKFACES, Vector3.zero, false, BackfaceFunc);
	}

	/// <summary>
	/// A face is shown when the camera is not on its outward side, which leaves the faces turned
	/// away from the camera.
	/// </summary>
	private (bool, bool) BackfaceFunc(int i)
	{
		bool colliderEnabled = true;
		return (!GetPlane(i).GetSide(mainCameraTransform.position), colliderEnabled);
	}

	/// <summary>
	/// For each face, the function gives (visible, collider enabled). Afterwards the toggle control
	/// state is refreshed and DisableScreenshot is called.
	/// </summary>
	private void ActivateMove(MOVE_MODE mode, Vector3 boundsEdgePoint, bool enableBoxCollider, Func<int, (bool, bool)> planeVisibilityAndColliderFunction)
	{
		moveMode = mode;
		boundsEdgePointForIndividualMode = boundsEdgePoint;
		boxCollider.enabled = enableBoxCollider;
		for (int i = 0; i < boxPlanes.Count; i++)
		{
			(bool isVisisble, bool collider) tuple = planeVisibilityAndColliderFunction(i);
			bool isVisible = tuple.isVisisble;
			bool collider = tuple.collider;
			((Component)boxPlanes[i].tm).gameObject.SetActive(isVisible);
			boxPlanes[i].ToggleCollider(collider);
		}
		RefreshBackfaceState();
		DisableScreenshot.Call();
	}

	private void RefreshBackfaceState()
	{
		ctrlToDragBackface.State = ((moveMode == MOVE_MODE.BACKFACES) ? 1 : 0);
	}

	/// <summary>
	/// Runs each frame from MoveOneUpdate in BACKFACES mode, because the set of faces turned away
	/// from the camera changes as the camera moves.
	/// </summary>
	private void RefreshBackfaces()
	{
		if (moveMode != MOVE_MODE.BACKFACES)
		{
			return;
		}
		for (int i = 0; i < boxPlanes.Count; i++)
		{
			var (isVisible2, collider) = BackfaceFunc(i);
			((Component)boxPlanes[i].tm).gameObject.SetActive(isVisible2);
			boxPlanes[i].ToggleCollider(collider);
		}
	}

	/// <summary>
	/// Negated signed distance to the face at index 3, which is positive when the point lies inside
	/// that face's outward side.
	/// </summary>
	public float GetUpperBound(Vector3 point)
	{
		return -1f * GetSignedDistanceToPlane(UPPER_BOUND_PLANE_INDEX, point);
	}

	/// <summary>
	/// Signed distance to the face at index 2, which is negative when the point lies inside the box
	/// on that side.
	/// </summary>
	public float GetLowerBound(Vector3 point)
	{
		return GetSignedDistanceToPlane(LOWER_BOUND_PLANE_INDEX, point);
	}

	private float GetSignedDistanceToPlane(int planeIndex, Vector3 point)
	{
		return GetPlane(planeIndex).GetDistanceToPoint(point);
	}

	/// <summary>
	/// Plane through the face center with the face's outward normal, so GetDistanceToPoint is
	/// positive outside the box.
	/// </summary>
	private Plane GetPlane(int planeIndex)
	{
		SectionPlane planePointer = boxPlanes[planeIndex];
		return new Plane(planePointer.tm.forward, planePointer.tm.position);
	}

	/// <summary>
	/// Ext is treated as half-extents, so the box size is twice it; the facing is Right × Up with
	/// Up as the up direction.
	/// </summary>
	public void SetSectionBox(ClashesAPI.Box box, bool silently = false)
	{
		Vector3 forward = Vector3.Cross(box.Right, box.Up).normalized;
		Vector3 scale = 2f * box.Ext;
		CutByBox(forward, box.Up, box.Center, scale, silently);
	}

	/// <summary>
	/// d0 and d1 are offsets of the face planes n0·x + d0 = 0 and -n0·x + d1 = 0, the form CutByBox
	/// sends, and likewise for the other pairs. The center solves n0·c = -bx, n2·c = -by, n4·c =
	/// -bz. Example: n0 = (1,0,0), d0 = -5, d1 = 1 gives faces at x = 5 and x = 1, bx = -3, center
	/// x = 3 and edge |d0 + d1| = 4.
	/// </summary>
	public void SetSectionBox(Vector3 n0, float d0, float d1, Vector3 n2, float d2, float d3, Vector3 n4, float d4, float d5, bool silently = false)
	{
		float bx = (d0 - d1) / 2f;
		float by = (d2 - d3) / 2f;
		float bz = (d4 - d5) / 2f;
		Vector3 center = (-(bx * Vector3.Cross(n2, n4) + by * Vector3.Cross(n4, n0) + bz * Vector3.Cross(n0, n2))) / Vector3.Dot(n0, Vector3.Cross(n2, n4));
		// The n0 extent goes to z and the n2 extent to y, matching LookRotation(n0, n2) in
		// CutByBox, where local z follows n0 and local y follows n2.
		Vector3 scale = new Vector3(Mathf.Abs(d4 + d5), Mathf.Abs(d2 + d3), Mathf.Abs(d0 + d1));
		CutByBox(n0, n2, center, scale, silently);
	}

	private void CutByBox(Vector3 forward, Vector3 upward, Vector3 center, Vector3 scale, bool silently)
	{
		boxTransform.position = center;
		boxTransform.rotation = Quaternion.LookRotation(forward, upward);
		boxTransform.localScale = scale;
		CutByBox(silently);
		V50.UndoRedo3D.Instance.NotifySectionCutChanged();
	}

	/// <summary>
	/// Turning interaction off also ends any drag and turns navigation back on. Either way it
	/// clears JustCleared, which can make the controls visible again.
	/// </summary>
	public void ToggleInteractable(bool interactable)
	{
		IsInteractableProp.Value = interactable;
		JustCleared.Value = false;
		if (!interactable)
		{
			dragging = false;
		}
	}

	/// <summary>
	/// Transparent mode hides each face's fill and recolours its border.
	/// </summary>
	public void ToggleFacesTransparent(bool transparent)
	{
		boxPlanes.ForEach(delegate(SectionPlane p)
		{
			p.ToggleMode(transparent);
		});
	}

	/// <summary>
	/// Leaving MOVE_ONE_FACE while in BACKFACES mode returns to NORMAL first, so the backface
	/// toggle's visibility is then judged on the updated move mode. Each call starts a fresh
	/// iterator.
	/// </summary>
	public void SetMode(Mode mode)
	{
		currentMode = mode;
		if (currentMode != Mode.MOVE_ONE_FACE && moveMode == MOVE_MODE.BACKFACES)
		{
			ActivateNormalMoveMode();
		}
		((Component)ctrlToDragBackface).gameObject.SetActive(currentMode == Mode.MOVE_ONE_FACE && moveMode != MOVE_MODE.TWO_PLANES);
		switch (currentMode)
		{
		case Mode.MOVE_ONE_FACE:
			gesturesSupport = MoveOneUpdate();
			break;
		case Mode.MOVE:
			gesturesSupport = MoveUpdate();
			break;
		case Mode.SCALE:
			gesturesSupport = ScaleAllUpdate();
			break;
		case Mode.ROTATE:
			gesturesSupport = RotationUpdate();
			break;
		}
	}

	/// <summary>
	/// Turns clipping off without moving the box; JustCleared hides the controls until a cut or
	/// placement clears it again.
	/// </summary>
	public void Clear()
	{
		dragging = false;
		if (builder != null)
		{
			builder.DisableSectionClipping(false);
			DisableScreenshot.Call();
		}
		JustCleared.Value = true;
	}

	/// <summary>
	/// Steps the iterator once per frame and raises OnFinishUpdate after each step. Nothing runs
	/// while the box is not interactable or its controls are hidden.
	/// </summary>
	private void Update()
	{
		if (IsInteractable && IsControlsVisible.Value && gesturesSupport != null)
		{
			gesturesSupport.MoveNext();
			if (OnFinishUpdate != null)
			{
				OnFinishUpdate();
			}
		}
	}

	/// <summary>
	/// Drags the whole box: a press on a face selects it, and each held frame shifts the box along
	/// that face's normal by the projected mouse motion. Release moves the orbit pivot to the box
	/// center and notifies undo/redo.
	/// </summary>
	private IEnumerator MoveUpdate()
	{
		SectionPlane selectedPlane = null;
		Vector3 previousHit = Vector3.zero;
		while (true)
		{
			if (selectedPlane == null && Input.GetMouseButtonDown(0) && !UIHelper.IsAnyElementHovered)
			{
				selectedPlane = SelectPlaneByRayCast(out previousHit);
				if (selectedPlane != null)
				{
					dragging = true;
				}
			}
			if (selectedPlane != null && Input.GetMouseButton(0))
			{
				if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out var currentHit))
				{
					float delta = Vector3.Dot(selectedPlane.tm.forward, currentHit - previousHit);
					boxTransform.position += delta * selectedPlane.tm.forward;
					previousHit = currentHit;
				}
				CutByBox();
			}
			if (selectedPlane != null && Input.GetMouseButtonUp(0))
			{
				dragging = false;
				selectedPlane = null;
				SetPivotInBoxCenter();
				ClearSelection();
				V50.UndoRedo3D.Instance.NotifySectionCutChanged();
			}
			yield return null;
		}
	}

	/// <summary>
	/// Drags a single face while the others stay put. Holding left Ctrl in NORMAL mode switches to
	/// BACKFACES until it is released.
	/// </summary>
	private IEnumerator MoveOneUpdate()
	{
		SectionPlane selectedPlane = null;
		Vector3 previousHit = Vector3.zero;
		while (true)
		{
			if (Input.GetKeyDown(KeyCode.LeftControl) && moveMode == MOVE_MODE.NORMAL)
			{
				ActivateBackfaceMoveMode();
			}
			else if (moveMode == MOVE_MODE.BACKFACES && Input.GetKeyUp(KeyCode.LeftControl))
			{
				ActivateNormalMoveMode();
			}
			if (moveMode == MOVE_MODE.BACKFACES)
			{
				RefreshBackfaces();
			}
			if (selectedPlane == null && Input.GetMouseButtonDown(0) && !UIHelper.IsAnyElementHovered)
			{
				selectedPlane = SelectPlaneByRayCast(out previousHit);
				if (selectedPlane != null)
				{
					dragging = true;
				}
			}
			if (selectedPlane != null && Input.GetMouseButton(0))
			{
				if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out var currentHit))
				{
					Vector3 diff = currentHit - previousHit;
					float delta = Vector3.Dot(selectedPlane.tm.forward, diff);
					MovePlaneByDelta(selectedPlane, delta);
					previousHit = currentHit;
				}
				CutByBox();
			}
			if (selectedPlane != null && Input.GetMouseButtonUp(0))
			{
				using (V50.UndoRedo3D.AccumulateChangesS())
				{
					// In TWO_PLANES mode, a positive distance means the stored edge point lies
					// outside that face, so the face is pushed out by exactly that distance to put
					// the point back on it. The pushes and the undo notification share one
					// AccumulateChangesS scope.
					if (moveMode == MOVE_MODE.TWO_PLANES)
					{
						float upperBound = GetSignedDistanceToPlane(UPPER_BOUND_PLANE_INDEX, boundsEdgePointForIndividualMode);
						if (upperBound > 0f)
						{
							MovePlaneByDelta(boxPlanes[UPPER_BOUND_PLANE_INDEX], upperBound);
						}
						float lowerBound = GetSignedDistanceToPlane(LOWER_BOUND_PLANE_INDEX, boundsEdgePointForIndividualMode);
						if (lowerBound > 0f)
						{
							MovePlaneByDelta(boxPlanes[LOWER_BOUND_PLANE_INDEX], lowerBound);
						}
						CutByBox();
					}
					dragging = false;
					selectedPlane = null;
					SetPivotInBoxCenter();
					ClearSelection();
					V50.UndoRedo3D.Instance.NotifySectionCutChanged();
				}
			}
			yield return null;
		}
	}

	/// <summary>
	/// Moves one face by delta along its normal. The box center shifts by half of the size change,
	/// and the rest of the move shifts the whole box. Example: edge 3 and delta -5 gives validDelta
	/// -2, so the edge becomes 1 and the center moves -4. The dragged face still ends 5 back, and
	/// the opposite face is pushed ahead of it.
	/// </summary>
	private void MovePlaneByDelta(SectionPlane selectedPlane, float delta)
	{
		float validDelta = delta;
		// scaleValue holds the absolute axis of the face, so this is the box size along that
		// face's normal.
		float projectionOnScale = Vector3.Dot(selectedPlane.scaleValue, boxTransform.localScale);
		if (projectionOnScale + validDelta < minSize)
		{
			validDelta = minSize - projectionOnScale;
		}
		float validTransformationDelta = delta - 0.5f * validDelta;
		boxTransform.position += validTransformationDelta * selectedPlane.tm.forward;
		boxTransform.localScale += validDelta * selectedPlane.scaleValue;
	}

	/// <summary>
	/// Uniform scaling: a press on the box, or anywhere while the camera is inside it, starts a
	/// drag on a plane through the box center that faces the camera.
	/// </summary>
	private IEnumerator ScaleAllUpdate()
	{
		Plane startPlane = default(Plane);
		Vector3 previousHit = Vector3.zero;
		Vector3 currentHit = Vector3.zero;
		while (true)
		{
			if (!dragging && Input.GetMouseButtonDown(0) && !UIHelper.IsAnyElementHovered && IsMouseOnBox())
			{
				startPlane = new Plane(mainCameraTransform.forward, boxTransform.position);
				Ray mouseRay = UnityHelpers.GetRayFromMouse();
				if (startPlane.Raycast(mouseRay, out var enter))
				{
					dragging = true;
					previousHit = mouseRay.origin + mouseRay.direction * enter;
					boxPlanes.ForEach(delegate(SectionPlane p)
					{
						p.ToggleSelect(select: true);
					});
				}
			}
			if (dragging && Input.GetMouseButton(0))
			{
				Ray mouseRay = UnityHelpers.GetRayFromMouse();
				if (startPlane.Raycast(mouseRay, out var enter))
				{
					currentHit = mouseRay.origin + mouseRay.direction * enter;
					// Mouse motion projected on the direction from the center to the pointer, so
					// moving outward grows the box and moving inward shrinks it.
					float swDelta = Vector3.Dot(currentHit - previousHit, (currentHit - boxTransform.position).normalized);
					Vector3 scaleBackup = boxTransform.localScale;
					// Gain is at least 6.5. A (4,4,4) box has a scale length of about 6.93, whose
					// root of about 2.63 is below 10, so the gain is 0.65·10.
					float coeff = 0.65f * Mathf.Max(10f, Mathf.Sqrt(boxTransform.localScale.magnitude));
					boxTransform.localScale += coeff * swDelta * boxTransform.localScale.normalized;
					// If any edge would drop below 1, the previous scale is divided by its
					// smallest edge, which keeps the proportions with the smallest edge at 1:
					// (2,4,8) becomes (1,2,4).
					if (Mathf.Min(boxTransform.localScale.x, boxTransform.localScale.y, boxTransform.localScale.z) < minSize)
					{
						float min = Mathf.Min(scaleBackup.x, scaleBackup.y, scaleBackup.z);
						boxTransform.localScale = ((min != 0f) ? (scaleBackup / min) : minSizeVec);
					}
					CutByBox();
					previousHit = currentHit;
				}
			}
			if (dragging && Input.GetMouseButtonUp(0))
			{
				dragging = false;
				SetPivotInBoxCenter();
				ClearSelection();
				V50.UndoRedo3D.Instance.NotifySectionCutChanged();
			}
			yield return null;
		}
	}

	private void RotateOnFaceUnderMouse()
	{
		if (UnityHelpers.Raycast(UnityHelpers.GetRayFromMouse(), out var point, out var normal, out var isBackface, UnityHelpers.Camera3d.farClipPlane, Clicks3DHelper.maskOnlyScene, SettingsService.ignoreTransparentOnClick))
		{
			// A hit on a backface reports the normal of the far side, so it is flipped to face the
			// viewer.
			normal = ((!isBackface) ? normal : (-normal));
			RotateOnDirection(normal, false);
			CutByBox();
		}
	}

	/// <summary>
	/// Only the horizontal part of the last click normal is used. A vertical normal leaves zero,
	/// which falls back to Vector3.forward.
	/// </summary>
	private void RotateOnLastClickNormal(bool enlarge)
	{
		Hit3D lastClick = Clicks3DHelper.lastSceneClick;
		if (lastClick != null)
		{
			Vector3 normal = lastClick.normal;
			normal.y = 0f;
			normal = ((!(normal == Vector3.zero)) ? normal : Vector3.forward);
			normal.Normalize();
			RotateOnDirection(normal, enlarge);
		}
	}

	/// <summary>
	/// Turns the box so that the face closest in direction to normal points exactly along it.
	/// </summary>
	private void RotateOnDirection(Vector3 normal, bool enlarge)
	{
		normal = normal.normalized;
		float maxDot = float.MinValue;
		SectionPlane outPlane = boxPlanes[0];
		foreach (SectionPlane p4 in boxPlanes)
		{
			float dot = Vector3.Dot(p4.tm.forward, normal);
			if (dot > maxDot)
			{
				maxDot = dot;
				outPlane = p4;
			}
		}
		Quaternion rotation = Quaternion.FromToRotation(outPlane.tm.forward, normal);
		boxTransform.rotation = rotation * boxTransform.rotation;
		if (enlarge)
		{
			// With enlarge set, the yaw of the applied rotation is folded into 0–180. A turn of
			// more than 45° is logged, because the closest face should never be that far off.
			float delta = rotation.eulerAngles.y;
			if (delta > 180f)
			{
				delta = 360f - delta;
			}
			if (delta > 45f)
			{
				Debug.LogError("Exception RotateOnDirection: calculation error");
			}
			float rad = delta * ((float)Math.PI / 180f);
			float dx = boxTransform.localScale.z * 0.5f;
			float dz = boxTransform.localScale.x * 0.5f;
			float ap = Mathf.Abs(rad);
			float sin = Mathf.Sin(ap);
			float cos = Mathf.Cos(ap);
			// Grows x and z so the box covers the rotated footprint of the old box. Example: scale
			// x 4, z 2 at 30°: dx = 1, dz = 2, deltaScaleX ≈ 0.866, deltaScaleZ ≈ 0.232. The new x
			// is 4·cos + 2·sin ≈ 4.464 and the new z is 4·sin + 2·cos ≈ 3.732.
			float deltaScaleX = dx * (cos - 1f) + dz * sin;
			float deltaScaleZ = dz * (cos - 1f) + dx * sin;
			if (deltaScaleX >= 0f && deltaScaleZ >= 0f)
			{
				boxTransform.localScale += new Vector3(2f * deltaScaleZ, 0f, 2f * deltaScaleX);
			}
			else
			{
				Debug.LogError("Exception RotateOnDirection: calculation error");
			}
		}
	}

	/// <summary>
	/// Rotates the box by dragging a face. After 15 px of travel, the drag direction on the face
	/// picks a second face whose normal becomes the rotation axis. Further mouse travel then turns
	/// the box about that axis, snapping near 90° steps.
	/// </summary>
	private IEnumerator RotationUpdate()
	{
		SectionPlane selectedPlane = null;
		Vector3 startHit = Vector3.zero;
		Vector2 firstTouch = Vector2.zero;
		Vector2 currentTouch = Vector2.zero;
		Vector2 previousTouch = Vector2.zero;
		float sensivity = 600f;
		float rotateStartTresholdPixels = 15f;
		SectionPlane rotatePlane = null;
		Vector3 rotateVector = Vector3.zero;
		float snapAngle = 4f;
		List<Vector3> snapVectors = new List<Vector3>();
		int snapAnglesIn90 = 1;
		bool snapped = false;
		while (true)
		{
			if (selectedPlane == null && Input.GetMouseButtonDown(0) && !UIHelper.IsAnyElementHovered)
			{
				firstTouch = UnityHelpers.camera3dMousePosition;
				selectedPlane = RaycastOnBoxObject(firstTouch, out var hit);
				if (selectedPlane != null)
				{
					dragging = true;
					startHit = hit.point;
					SelectPlane(selectedPlane);
				}
			}
			if (selectedPlane != null && Input.GetMouseButton(0))
			{
				if (rotatePlane == null)
				{
					Plane plane = new Plane(selectedPlane.tm.forward, selectedPlane.tm.position);
					currentTouch = UnityHelpers.camera3dMousePosition;
					Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(currentTouch);
					if ((currentTouch - firstTouch).magnitude > rotateStartTresholdPixels && plane.Raycast(ray, out var enter))
					{
						Vector3 point = ray.origin + ray.direction * enter;
						Vector3 delta = point - startHit;
						// Planes are sorted ascending by their on-screen drag score, and index 4
						// is the second-highest score.
						List<SectionPlane> planesSorted = SortPlanesByDot(delta);
						rotatePlane = planesSorted[4];
						// The selected face's right axis is used when it is nearly perpendicular
						// to the axis (|dot| < 0.1), otherwise its up axis. Its sign is chosen so
						// that rotating along it is positive about the axis.
						rotateVector = ((!(Mathf.Abs(Vector3.Dot(selectedPlane.tm.right, rotatePlane.tm.forward)) < 0.1f)) ? selectedPlane.tm.up : selectedPlane.tm.right);
						Vector3 positionDelta = selectedPlane.tm.position - boxTransform.position;
						if (Mathf.Sign(Vector3.Dot(rotatePlane.tm.forward, Vector3.Cross(positionDelta, rotateVector))) < 0f)
						{
							rotateVector = -rotateVector;
						}
						// Converted into a screen-space direction, so later mouse deltas can be
						// signed against it.
						rotateVector = UnityHelpers.Camera3d.WorldToScreenPoint(point + rotateVector) - UnityHelpers.Camera3d.WorldToScreenPoint(point);
						rotateVector.z = 0f;
						previousTouch = currentTouch;
						snapVectors = CalculateSnapVectors(rotatePlane, snapAnglesIn90);
					}
				}
				else
				{
					currentTouch = UnityHelpers.camera3dMousePosition;
					Vector2 touchDelta = currentTouch - previousTouch;
					// Degrees equal 600 times the pixel travel divided by the screen diagonal,
					// signed by whether the motion follows rotateVector: 20 px on a 2000 diagonal
					// gives 6°.
					float angle = sensivity * touchDelta.magnitude / screenDiag * Mathf.Sign(Vector2.Dot(rotateVector, touchDelta));
					// While snapped, previousTouch stays fixed, so travel accumulates until one
					// step exceeds 4°. With a 2000 diagonal that takes about 13.3 px, and only
					// then does the box break free.
					if (!snapped || Mathf.Abs(angle) > snapAngle)
					{
						boxTransform.Rotate(rotatePlane.tm.forward, angle);
					}
					if (FindClosestSnapVector(rotatePlane.tm.right, snapVectors, snapAngle, out var snapVector, out var deltaAngle))
					{
						// The snap angle is unsigned, so its sign comes from which side of the
						// box's right axis the snap vector lies on, about the rotation axis.
						deltaAngle *= Mathf.Sign(Vector3.Dot(Vector3.Cross(rotatePlane.tm.right, snapVector), rotatePlane.tm.forward));
						boxTransform.Rotate(rotatePlane.tm.forward, deltaAngle);
						if (!snapped)
						{
							previousTouch = currentTouch;
						}
						snapContainer.SetActive(true);
						snapped = true;
					}
					else
					{
						previousTouch = currentTouch;
						snapped = false;
						snapContainer.SetActive(false);
					}
				}
				if (snapped)
				{
					Vector3 scale = boxTransform.localScale;
					int index = 0;
					for (int dx = -1; dx <= 1; dx += 2)
					{
						for (int dy = -1; dy <= 1; dy += 2)
						{
							for (int dz = -1; dz <= 1; dz += 2)
							{
								// Puts each gizmo on one box corner, center ± half the scale on
								// each axis turned by the box rotation, and sizes it from the
								// camera position.
								snapGizmos[index].transform.position = boxTransform.position + boxTransform.rotation * new Vector3((float)dx * scale.x, (float)dy * scale.y, (float)dz * scale.z) * 0.5f;
								SectionPlaneModel.RecalculateSize(mainCameraTransform.position, snapGizmos[index].transform, 0.5f);
								index++;
							}
						}
					}
				}
				CutByBox();
			}
			if (selectedPlane != null && Input.GetMouseButtonUp(0))
			{
				snapContainer.SetActive(false);
				snapped = false;
				dragging = false;
				selectedPlane = null;
				rotatePlane = null;
				SetPivotInBoxCenter();
				ClearSelection();
				V50.UndoRedo3D.Instance.NotifySectionCutChanged();
			}
			yield return null;
		}
	}

	private List<SectionPlane> SortPlanesByDot(Vector3 deltaDir)
	{
		List<SectionPlane> result = new List<SectionPlane>();
		result.AddRange(boxPlanes);
		result.Sort((SectionPlane a, SectionPlane b) => PlaneMesure(a, deltaDir).CompareTo(PlaneMesure(b, deltaDir)));
		return result;
	}

	/// <summary>
	/// Signed length of the drag's component along the face normal, with its part along the
	/// camera's view direction removed, which is roughly how far the drag moves toward that face on
	/// screen.
	/// </summary>
	private float PlaneMesure(SectionPlane p, Vector3 deltaDir)
	{
		float dot = Vector3.Dot(p.tm.forward, deltaDir);
		Vector3 normalProjection = p.tm.forward * dot;
		return (normalProjection - mainCameraTransform.forward * Vector3.Dot(mainCameraTransform.forward, normalProjection)).magnitude * Mathf.Sign(dot);
	}

	/// <summary>
	/// Builds 4·snapsIn90 world-fixed directions in the rotation plane, evenly spaced. With the
	/// default 1 they are four directions 90° apart.
	/// </summary>
	private List<Vector3> CalculateSnapVectors(SectionPlane rotatePlane, int snapsIn90 = 1)
	{
		Vector3[] axisUnitVectors = new Vector3[6]
		{
			new Vector3(1f, 0f, 0f),
			new Vector3(-1f, 0f, 0f),
			new Vector3(0f, 1f, 0f),
			new Vector3(0f, -1f, 0f),
			new Vector3(0f, 0f, 1f),
			new Vector3(0f, 0f, -1f)
		};
		// Picks the world axis most perpendicular to the face normal. A unit normal always has
		// some axis with |dot| below 1, and ties keep the earlier axis.
		float maxAbsDot = 1f;
		Vector3 axisUnitVector = axisUnitVectors[0];
		for (int j = 0; j < axisUnitVectors.Length; j++)
		{
			float absDot = Mathf.Abs(Vector3.Dot(rotatePlane.tm.forward, axisUnitVectors[j]));
			if (absDot < maxAbsDot)
			{
				maxAbsDot = absDot;
				axisUnitVector = axisUnitVectors[j];
			}
		}
		List<Vector3> vectors = new List<Vector3>();
		// (a × n) × n is the negated projection of a onto the plane perpendicular to n, so the
		// first snap direction lies in the rotation plane.
		Vector3 orthogonal0 = Vector3.Cross(Vector3.Cross(axisUnitVector, rotatePlane.tm.forward), rotatePlane.tm.forward);
		orthogonal0.Normalize();
		vectors.Add(orthogonal0);
		Quaternion snapAngleQuaternion = Quaternion.AngleAxis(90f / (float)snapsIn90, rotatePlane.tm.forward);
		int totalVectorsCount = snapsIn90 * 4;
		for (int i = 0; i < totalVectorsCount - 1; i++)
		{
			Vector3 orthogonal = snapAngleQuaternion * vectors[i];
			vectors.Add(orthogonal);
		}
		return vectors;
	}

	/// <summary>
	/// Returns the first snap direction within snapDegrees of v, with the gap in degrees; it gives
	/// no sign.
	/// </summary>
	private bool FindClosestSnapVector(Vector3 vNormalized, List<Vector3> snapVectors, float snapDegrees, out Vector3 snapVector, out float delta)
	{
		float snapRadians = snapDegrees * ((float)Math.PI / 180f);
		float cosSnap = Mathf.Cos(snapRadians);
		for (int i = 0; i < snapVectors.Count; i++)
		{
			float cos = Vector3.Dot(snapVectors[i], vNormalized);
			if (cos > cosSnap)
			{
				delta = Mathf.Abs(Mathf.Acos(Mathf.Clamp(cos, -1f, 1f))) * 57.29578f;
				snapVector = snapVectors[i];
				return true;
			}
		}
		delta = 0f;
		snapVector = Vector3.zero;
		return false;
	}

	/// <summary>
	/// Rounds to the nearest multiple of 90 and reports true only when the angle is near but not
	/// already on it: 83 gives 90 and true, 50 gives 90 and false because it is 40° away.
	/// </summary>
	private bool SnapAngle(float angle, out float snapped)
	{
		float snapAngle = 90f;
		snapped = Mathf.Round(angle / snapAngle) * snapAngle;
		if (Mathf.Approximately(angle, snapped))
		{
			return false;
		}
		if (Mathf.Abs(angle - snapped) < 10f)
		{
			return true;
		}
		return false;
	}

	private SectionPlane SelectPlaneByRayCast(out Vector3 hitpoint)
	{
		hitpoint = Vector3.zero;
		SectionPlane plane = RaycastOnBoxObject(UnityHelpers.camera3dMousePosition, out var hit);
		if (plane != null)
		{
			hitpoint = hit.point;
			SelectPlane(plane);
		}
		return plane;
	}

	/// <summary>
	/// Returns the face under a screen point, or null when nothing on the section-cut layer is hit
	/// or the camera is missing.
	/// </summary>
	private SectionPlane RaycastOnBoxObject(Vector3 screenPos, out RaycastHit hit)
	{
		if (UnityHelpers.Camera3d == null)
		{
			hit = default(RaycastHit);
			return null;
		}
		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
		// A raycast does not report a collider it starts inside. When the camera is within the
		// box's axis-aligned bounds, the ray is cast back from the far clip distance toward the
		// camera so it reaches the face ahead from outside.
		if (boxCollider.bounds.Contains(mainCameraTransform.position))
		{
			ray.origin = ray.GetPoint(UnityHelpers.Camera3d.farClipPlane);
			ray.direction = -ray.direction;
		}
		if (Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut))
		{
			Vector3 normal = hit.normal;
			for (int i = 0; i < boxPlanes.Count; i++)
			{
				SectionPlane p = boxPlanes[i];
				// In TWO_PLANES and BACKFACES only face colliders are on, so the face is matched
				// by collider. Otherwise the box collider is hit and the face is the one whose
				// outward normal is within about 26° of the hit normal.
				if (moveMode == MOVE_MODE.TWO_PLANES || moveMode == MOVE_MODE.BACKFACES)
				{
					if (p.IsThisCollider(hit.collider))
					{
						return p;
					}
				}
				else if (Vector3.Dot(p.tm.forward, normal) > 0.9f)
				{
					return p;
				}
			}
			Debug.LogError("where is the plane?");
			return null;
		}
		return null;
	}

	private bool IsMouseOnBox()
	{
		if (UnityHelpers.Camera3d == null)
		{
			return false;
		}
		Ray ray = UnityHelpers.GetRayFromMouse();
		// Inside the box bounds, any press counts as on the box, so scaling works from inside.
		if (boxCollider.bounds.Contains(mainCameraTransform.position))
		{
			return true;
		}
		if (Physics.Raycast(ray, out var _, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Finds the point on the line through previousHit along the face normal that is closest to the
	/// mouse ray. The plane built here contains the mouse ray and the direction perpendicular to
	/// both lines.
	/// </summary>
	private bool GetDeltaByMousePos(Transform selectedPlane, Vector3 previousHit, out Vector3 currentHit)
	{
		currentHit = Vector3.zero;
		bool skip = false;
		Ray mouseRay = UnityHelpers.GetRayFromMouse();
		Vector3 projectedPlane = Vector3.Cross(Vector3.Cross(selectedPlane.forward, mouseRay.direction), mouseRay.direction).normalized;
		float planeOffset = 0f - Vector3.Dot(projectedPlane, mouseRay.origin);
		Plane plane = new Plane(projectedPlane, planeOffset);
		// The line starts 1000 units behind previousHit because Plane.Raycast ignores hits behind
		// the ray origin, which lets drags go either way. A view along the normal gives a zero
		// plane normal, no hit, and a false result.
		Ray planeRay = new Ray(previousHit - 1000f * selectedPlane.forward, selectedPlane.forward);
		if (plane.Raycast(planeRay, out var enter))
		{
			currentHit = planeRay.origin + planeRay.direction * enter;
		}
		else
		{
			skip = true;
		}
		return !skip;
	}

	private void SetPivotInBoxCenter()
	{
		Scene3DHelper.SetOrbitPoint(boxTransform.position);
	}

	/// <summary>
	/// Sends the six faces as (normal, offset) pairs where offset = -dot(center, normal). Faces 1,
	/// 3 and 5 use their own opposite normals for their offsets, which SetSectionBox(Vector3…)
	/// reverses.
	/// </summary>
	private void CutByBox(bool silently = false)
	{
		if (builder != null)
		{
			if (waitingForStatiscticsCut)
			{
				waitingForStatiscticsCut = false;
				Statistics.AddStat(StatActionType.ShowHideSectionCube, null);
			}
			builder.SetClippingCube(boxPlanes[0].tm.forward, 0f - Vector3.Dot(boxPlanes[0].tm.position, boxPlanes[0].tm.forward), 0f - Vector3.Dot(boxPlanes[1].tm.position, boxPlanes[1].tm.forward), boxPlanes[2].tm.forward, 0f - Vector3.Dot(boxPlanes[2].tm.position, boxPlanes[2].tm.forward), 0f - Vector3.Dot(boxPlanes[3].tm.position, boxPlanes[3].tm.forward), boxPlanes[4].tm.forward, 0f - Vector3.Dot(boxPlanes[4].tm.position, boxPlanes[4].tm.forward), 0f - Vector3.Dot(boxPlanes[5].tm.position, boxPlanes[5].tm.forward), silently);
		}
		DisableScreenshot.Call();
		JustCleared.Value = false;
	}

	/// <summary>
	/// Places an axis-aligned cube where the view center ray hits the scene, or 50 units ahead on a
	/// miss. The edge is 3·√distance: 16 units gives 12, and 50 gives about 21.2.
	/// </summary>
	private void PositionBoxAtScreenCenter()
	{
		Vector3 vector3;
		if (UnityHelpers.Raycast(UnityHelpers.GetCameraForwardRay().Value, out var cast, UnityHelpers.Camera3d.farClipPlane, layerScene, true))
		{
			vector3 = cast - mainCameraTransform.position;
		}
		else
		{
			vector3 = 50f * mainCameraTransform.forward;
		}
		Vector3 delta = vector3;
		boxTransform.position = mainCameraTransform.position + delta;
		boxTransform.rotation = Quaternion.identity;
		float size = 3f * Mathf.Sqrt(delta.magnitude);
		boxTransform.localScale = new Vector3(size, size, size);
		JustCleared.Value = false;
	}

	/// <summary>
	/// Each face sits at ±0.5 along its axis and faces outward, giving a unit cube that the root
	/// scale stretches. The list order fixes the face indexes used across the class.
	/// </summary>
	private void CreateBox()
	{
		box = UnityEngine.Object.Instantiate(((Component)boxPrefab).gameObject);
		boxCollider = box.GetComponent<BoxCollider>();
		boxTransform = box.transform;
		((UnityEngine.Object)box).name = "SectionBox";
		List<Vector3> directions = new List<Vector3>();
		directions.Add(new Vector3(1f, 0f, 0f));
		directions.Add(new Vector3(-1f, 0f, 0f));
		directions.Add(new Vector3(0f, 1f, 0f));
		directions.Add(new Vector3(0f, -1f, 0f));
		directions.Add(new Vector3(0f, 0f, 1f));
		directions.Add(new Vector3(0f, 0f, -1f));
		foreach (Vector3 direction in directions)
		{
			SectionPlane plane = CreatePlaneWithBorder();
			Transform transform = plane.tm;
			transform.parent = boxTransform;
			transform.localPosition = direction * 0.5f;
			transform.forward = direction;
			// Absolute axis of the face, which MovePlaneByDelta uses to read and change the size
			// along that face.
			plane.scaleValue = new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z));
			boxPlanes.Add(plane);
		}
		// The box object is switched on and off with IsControlsVisible.
		IsControlsVisible = new AnyTrueProps(SceneBuilder.IsBoxCutPresentProp, new AllTrueProps(IsInteractableProp, new PropertyNot(JustCleared)));
		TypeHelper.SetHandlerAndRefresh(IsControlsVisible, delegate(bool visible)
		{
			box.SetActive(visible);
		});
	}

	private SectionPlane CreatePlaneWithBorder()
	{
		GameObject plane = new GameObject("plane");
		plane.layer = layerSectionCut;
		MeshFilter mf = plane.AddComponent<MeshFilter>();
		mf.mesh = SectionPlaneModel.CreatePlane();
		// Both windings of the quad, so the fill renders from inside and outside the box.
		mf.mesh.triangles = new int[12]
		{
			0, 1, 2, 0, 2, 3, 3, 2, 0, 2,
			1, 0
		};
		MeshRenderer mr = plane.AddComponent<MeshRenderer>();
		mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		mr.receiveShadows = false;
		mr.material.shader = Shader.Find("Daltalia/SectionPlane");
		Color planeColor = Color.green;
		planeColor.a = planeAlpha;
		mr.material.color = planeColor;
		// The outline is a copy of the face parented to it, redrawn as a line strip through the
		// four corners and back to the first.
		GameObject borders = UnityEngine.Object.Instantiate(plane);
		borders.transform.parent = plane.transform;
		borders.GetComponent<MeshFilter>().mesh.SetIndices(new int[5] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0);
		Color borderColor = Color.green;
		borderColor.a = NotSelectedBorderAlpha;
		MeshRenderer mrBorders = borders.GetComponent<MeshRenderer>();
		mrBorders.material.color = borderColor;
		return new SectionPlane(plane, mr, mrBorders);
	}

	/// <summary>
	/// Fits the box to the bounds, applies the cut, moves the orbit pivot to the box center and
	/// records the change for undo/redo.
	/// </summary>
	public void CutObjectsByBox(Vector3 min, Vector3 max, bool useLastClickToRotate)
	{
		PositionBoxByMinMax(min, max, useLastClickToRotate);
		CutByBox();
		SetPivotInBoxCenter();
		V50.UndoRedo3D.Instance.NotifySectionCutChanged();
	}

	/// <summary>
	/// With useLastClickToRotate, the box is turned toward the last click and grown in x and z so
	/// the bounds stay inside it.
	/// </summary>
	private void PositionBoxByMinMax(Vector3 min, Vector3 max, bool useLastClickToRotate)
	{
		boxTransform.position = (min + max) * 0.5f;
		boxTransform.rotation = Quaternion.identity;
		Vector3 diff = max - min;
		boxTransform.localScale = new Vector3(diff.x, diff.y, diff.z);
		if (useLastClickToRotate)
		{
			RotateOnLastClickNormal(true);
		}
	}

	private void ClearSelection()
	{
		SelectPlane(null);
	}

	/// <summary>
	/// Highlights only the given face; null clears every highlight.
	/// </summary>
	private void SelectPlane(SectionPlane plane)
	{
		boxPlanes.ForEach(delegate(SectionPlane p)
		{
			p.ToggleSelect(p == plane);
		});
	}

	/// <summary>
	/// A camera candidate: where the camera goes, what it looks at, and a weight that divides its
	/// distance when candidates are compared.
	/// </summary>
	private struct Cam2InterestPos
	{
		public Vector3 camPos;

		public Vector3 interestPoint;

		public float priorityKff;

		public Cam2InterestPos(Vector3 camPos, Vector3 interestPoint, float priorityKff)
		{
			this.camPos = camPos;
			this.interestPoint = interestPoint;
			this.priorityKff = priorityKff;
		}
	}

	/// <summary>
	/// One box face: its transform, size axis, fill and outline renderers, and its own thin
	/// collider.
	/// </summary>
	private class SectionPlane
	{
		public Transform tm;

		public Vector3 scaleValue;

		private MeshRenderer meshRenderer;

		private MeshRenderer meshRendererBorders;

		private Collider collider;

		public SectionPlane(GameObject plane, MeshRenderer meshRenderer, MeshRenderer meshRendererBorders)
		{
			tm = plane.transform;
			BoxCollider boxCollider = plane.AddComponent<BoxCollider>();
			// A thin 1×1 trigger slab, disabled until ActivateMove turns it on.
			boxCollider.size = new Vector3(1f, 1f, 0.05f);
			((Collider)boxCollider).enabled = false;
			((Collider)boxCollider).isTrigger = true;
			collider = boxCollider;
			this.meshRenderer = meshRenderer;
			this.meshRendererBorders = meshRendererBorders;
		}

		public void ToggleMode(bool transparent)
		{
			((Renderer)meshRenderer).enabled = !transparent;
			Color borderColor = ((!transparent) ? Color.green : ColorsDef.FromInt(100, 192, 42));
			borderColor.a = NotSelectedBorderAlpha;
			((Renderer)meshRendererBorders).material.color = borderColor;
		}

		public void ToggleCollider(bool active)
		{
			collider.enabled = active;
		}

		/// <summary>
		/// Selected faces turn blue with an opaque outline. The fill keeps planeAlpha in both
		/// states.
		/// </summary>
		public void ToggleSelect(bool select)
		{
			Color borderColor = ((!select) ? Color.green : Color.blue);
			borderColor.a = (select ? SelectedBorderAlpha : NotSelectedBorderAlpha);
			((Renderer)meshRendererBorders).material.color = borderColor;
			Color planeColor = ((!select) ? Color.green : Color.blue);
			planeColor.a = planeAlpha;
			((Renderer)meshRenderer).material.color = planeColor;
		}

		public bool IsThisCollider(Collider collider)
		{
			return this.collider == collider;
		}
	}

	public enum Mode
	{
		MOVE_ONE_FACE,
		MOVE,
		SCALE,
		ROTATE
	}

	/// <summary>
	/// Which faces can be picked: NORMAL uses the box collider and hit normals, TWO_PLANES allows
	/// only the faces at indexes 2 and 3, and BACKFACES allows only faces turned away from the
	/// camera.
	/// </summary>
	private enum MOVE_MODE
	{
		NORMAL,
		TWO_PLANES,
		BACKFACES
	}
}
