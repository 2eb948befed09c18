/*
 * Tracks one finger at a time inside a configurable screen rectangle and republishes its phases as
 * BeganTouch, StationaryTouch, MovedTouch and EndedTouch. OnTouch receives every TouchEvent while
 * the component is enabled. NeedToProcess claims the first finger that begins inside the
 * rectangle, then accepts only that finger until it ends. The rectangle is recomputed on each
 * check from the border setting, the screen size minus absolute margins, the left-hand setting and
 * any excluded controls or containers.
 */
using UnityEngine;
using System;
using System.Linq;
using iGUI;



public class TouchController : MonoBehaviour
{
	/// <summary>
	/// Represents parts of the screen that will be processed by touch controller or not.
	/// </summary>
	[Serializable]
	public enum ETouchControlledPart
	{
		eLeft,
		eRight,
		eAll
	}
	/// <summary>
	/// Each component is a fraction of the area when it is at most 1, or pixels when it is above 1;
	/// an x or y of 1 anchors that edge to the far side.
	/// </summary>
	[SerializeField]
	private Rect border = new Rect(0f, 0f, 0f, 0f);

	public ETouchControlledPart eTouchPart = ETouchControlledPart.eLeft;

	[NonSerialized]
	private RectOffsetStruct absoluteMargins;

	public BoundedControl[] excludeControls;
	public iGUIContainer[] excludeContainers;

	/// <summary>
	/// Inspector side captured in Awake; Update mirrors it for left-handed users.
	/// </summary>
	private ETouchControlledPart originalTouchPart;

	private const int unusedFingerId = -1;
	private int currentFingerId = unusedFingerId;
	private bool wasMoved;
	/// <summary>
	/// Whether the claimed touch started inside the rectangle; later phases are dropped when this
	/// is false.
	/// </summary>
	private bool startInTouchedRect;

	public event Action<TouchInput.Touch> BeganTouch;
	public event Action<TouchInput.Touch> StationaryTouch;
	public event Action<TouchInput.Touch> MovedTouch;

	public event Action<TouchInput.Touch> EndedTouch;

	private Rect touchControlledRect;

	protected virtual void Awake()
	{
		originalTouchPart = eTouchPart;
	}

	protected virtual void Start()
	{

	}

	/// <summary>
	/// Sets the absolute area margins. Since we want to keep our controls free of touches wherever they are
	/// </summary>
	/// <param name="absoluteMargins">Absolute margins.</param>
	public void SetAbsoluteAreaMargins(RectOffsetStruct absoluteMargins)
	{

		this.absoluteMargins = absoluteMargins;
	}

	void OnEnable()
	{
		Events.Subscribe<TouchEvent>(OnTouch);
	}

	void OnDisable()
	{
		Events.Unsubscribe<TouchEvent>(OnTouch);
	}

	protected virtual void Update()
	{
		if (aux.Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
		{
			if (originalTouchPart == ETouchControlledPart.eLeft)
			{
				eTouchPart = ETouchControlledPart.eRight;
			}
			else if (originalTouchPart == ETouchControlledPart.eRight)
			{
				eTouchPart = ETouchControlledPart.eLeft;
			}
			else
			{
				eTouchPart = ETouchControlledPart.eAll;
			}
		}
		else
		{
			eTouchPart = originalTouchPart;
		}
	}

	protected virtual bool IsActiveOverUIElement
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// True while a finger is claimed.
	/// </summary>
	public bool Touched { get { return currentFingerId != unusedFingerId; } }

	private void ResetTouch()
	{
		currentFingerId = unusedFingerId;
		wasMoved = false;
	}

	protected virtual void OnTouch(TouchEvent e)
	{
		var touch = e.touch;
		if (!NeedToProcess(touch))
			return;

		if (touch.phase == TouchPhase.Began)
		{
			wasMoved = false;
			currentFingerId = touch.fingerId;
			if (BeganTouch != null)
				BeganTouch(touch);
		}

		// Stationary is reported only until the finger first moves.
		if (touch.phase == TouchPhase.Stationary && StationaryTouch != null && !wasMoved)
			StationaryTouch(touch);

		if (touch.phase == TouchPhase.Moved)
		{
			wasMoved = true;
			if (MovedTouch != null)
				MovedTouch(touch);
		}

		if (touch.phase == TouchPhase.Canceled || touch.phase == TouchPhase.Ended)
		{
			if (EndedTouch != null)
				EndedTouch(touch);
			ResetTouch();
		}
	}

	protected virtual bool NeedToProcess(TouchInput.Touch touch)
	{
		if (touch == null)
			return false;

		if ((touch.phase == TouchPhase.Began && !Touched) ||
			(touch.phase == TouchPhase.Moved && !Touched))
		{
			startInTouchedRect = IsInTouchedRect(touch.position);
		}
		// A Began from another finger while one is already claimed is ignored, so only one finger
		// is tracked.
		if (touch.phase == TouchPhase.Began && Touched)
			return false;
		if (touch.phase == TouchPhase.Began && !IsInTouchedRect(touch.position))
			return false;

		// Moved, Stationary, Ended and Canceled pass only for the claimed finger.
		if (touch.phase != TouchPhase.Began)
		{
			if (!Touched || touch.fingerId != currentFingerId || !startInTouchedRect)
				return false;
		}

		if (touch.phase == TouchPhase.Began && !IsActiveOverUIElement && UIHelper.IsAnyElementFocusedOrHovered)
			return false;
		return true;
	}

	/// <summary>
	/// Example: a native screen 1000 wide with left and right margins of 100 gives an 800-wide
	/// area. A border width of 0.5 yields 400, and x is then shifted by the left margin of 100. y
	/// is offset by the bottom margin, since screen y grows upwards.
	/// </summary>
	private Rect TouchControlledRect
	{
		get
		{
			var screenWidth = aux.UnityHelpers.NativeScreenWidth;
			var screenHeight = aux.UnityHelpers.NativeScreenHeight;
			var areaWidth = screenWidth - absoluteMargins.left - absoluteMargins.right;
			var areaHeight = screenHeight - absoluteMargins.top - absoluteMargins.bottom;

			touchControlledRect = GetRect(areaWidth, areaHeight);
			touchControlledRect.x += absoluteMargins.left;
			touchControlledRect.y += absoluteMargins.bottom;

			return touchControlledRect;
		}
	}

	private Rect GetRect(int areaWidth, int areaHeight)
	{
		var t = new Rect();
		t.width = GetAbsoluteValue(border.width, areaWidth);
		t.height = GetAbsoluteValue(border.height, areaHeight);
		// On the right side the rectangle hugs the area's right edge. On the left or all, border.x
		// near 1 does the same, and any other value is an offset.
		if (eTouchPart == ETouchControlledPart.eLeft || eTouchPart == ETouchControlledPart.eAll)
		{
			if (Mathf.Approximately(border.x, 1f))
				t.x = areaWidth - t.width;
			else
				t.x = GetAbsoluteValue(border.x, areaWidth);
		}
		else
		{
			t.x = areaWidth - t.width;
		}
		if (Mathf.Approximately(border.y, 1f))
			t.y = areaHeight - t.height;
		else
			t.y = GetAbsoluteValue(border.y, areaHeight);
		return t;
	}

	/// <summary>
	/// Example: 0.25 of 800 gives 200, while 300 stays 300; exactly 1 counts as a fraction, giving
	/// the full size.
	/// </summary>
	private float GetAbsoluteValue(float presentOfAbsolute, float relativeTo)
	{
		return presentOfAbsolute > 1f ? presentOfAbsolute : presentOfAbsolute*relativeTo;
	}

	private bool CheckExcludeControls(Vector3 pos)
	{
		foreach (var ctrl in excludeControls)
			if (ctrl.Bound.Contains(pos))
				return true;

		// Containers count only when they are enabled and not passive.
		return excludeContainers.Any(ctrl => ctrl.enabled && !ctrl.passive && ctrl.getAbsoluteRect().Contains(pos));
	}

	/// <summary>
	/// The point must be inside the controlled rectangle and not over any excluded control or
	/// container.
	/// </summary>
	protected bool IsInTouchedRect(Vector3 pos)
	{
		return TouchControlledRect.Contains(pos) && !CheckExcludeControls(pos);
	}

	/// <summary>
	/// True when delta has approximately zero length; delta itself is not changed.
	/// </summary>
	public static bool CheckDelta(ref Vector2 delta)
	{
		return Mathf.Approximately(delta.sqrMagnitude, 0.0f);
	}
}
