/*
 * Tracks several fingers at once by queuing began, moved and ended touches from the TouchEvent
 * stream, then flushing the queues each frame to the attached Gesture components and to
 * subscribers. OnTouch filters each event by active screen, drag states, the touch rectangle and
 * UI focus before queuing it. Update drains the queues in began, moved, ended order, and
 * touchPoints and idToTouch hold the live set of fingers. Gestures are checked in executionID
 * order, and a recognized gesture can stop the event from reaching the base class's single-finger
 * logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using application.logic;
using ui.screens;
using UnityEngine;

public class MultiTouchController : TouchController
{
	public const float CM_TO_INCH = 1f / 2.54f;
	public const float INCH_TO_CM = 2.54f;

	/// <summary>
	/// Example: at 254 dpi this gives 254 / 2.54 = 100 dots per centimetre; it is zero when Unity
	/// reports no dpi.
	/// </summary>
	public static float DotsPerCentimeter
	{
		get
		{
			return Screen.dpi * CM_TO_INCH;
		}
	}
	/// <summary>
	/// When true, an event that a gesture recognizes is not passed on to the base single-finger
	/// handling.
	/// </summary>
	public bool ProcessThroughHierarchy = false;
	/// <summary>
	/// Last touchPoints count reported through OnTouchCountChanged, so the event fires only on a
	/// change.
	/// </summary>
	private int touchCount;
	private EventHandler<MultiTouchEventArgs> touchesBeganInvoker;
	private EventHandler<MultiTouchEventArgs> touchesMovedInvoker;
	private EventHandler<MultiTouchEventArgs> touchesEndedInvoker;
	private EventHandler<MultiTouchEventArgs> touchesCancelledInvoker;
	private Gesture activeGesture;
	/// <summary>
	/// Finger ids accepted since their Began and not yet ended; this lets an Ended event through
	/// even after the controller has become inactive.
	/// </summary>
	private HashSet<int> touchIds = new HashSet<int>();
	/// <summary>
	/// Scratch list of fingers still down, rebuilt at the start of every OnTouch.
	/// </summary>
	private List<TouchInput.Touch> currentTouches = new List<TouchInput.Touch>();

	/// <summary>
	/// Nothing is active while the markup editor is visible. On the scene screen the controller is
	/// active only when the scene was not opened with a screenshot, and on the listed 3D tool
	/// screens it is active unconditionally.
	/// </summary>
	public virtual bool ControllerIsActive()
	{
		if (aux.LSingleton<MarkupEditor>.IsInstantiated() && aux.LSingleton<MarkupEditor>.Instance.Visible)
			return false;
		switch (aux.Singleton<FeaturesController>.Instance.CurrentState)
		{
			case ScreensEnum.SCENE_SCREEN:
				return !aux.LSingleton<SceneScreenLogic>.Instance.IsOpenedWithScreenshot();
			case ScreensEnum.RULER_SCREEN:
			case ScreensEnum.SECTION_CUT:
			case ScreensEnum.TRACK_RECORDER_SCREEN:
			case ScreensEnum.STAMPS_3D_SCREEN:
			case ScreensEnum.POSITION_3D_POINT:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Starts with an empty handler so it can be raised without a null check.
	/// </summary>
	public event Action<int> OnTouchCountChanged = (a) => { };

	/// <summary>
	/// False means a touch that begins while a UI element is focused or hovered is dropped here and
	/// in the base class.
	/// </summary>
	protected override bool IsActiveOverUIElement
	{
		get
		{
			return false;
		}
	}

	protected override void OnTouch(TouchEvent e)
	{
		// First rebuild the set of fingers still down. Then queue an end for every tracked touch
		// whose finger has vanished, so touches lost without an Ended event do not stay in
		// touchPoints, the pending queues or a gesture.
		currentTouches.Clear();
		for (int i = 0; i < TouchInput.touchCount; ++i)
		{
			var tch = TouchInput.GetTouch(i);
			if (!(tch.phase == TouchPhase.Ended || tch.phase == TouchPhase.Canceled))
			{
				currentTouches.Add(tch);
			}
		}
		foreach (var tch in touchPoints)
		{
			if (!currentTouches.Exists((t) => t.fingerId == tch.fingerId))
			{
				OnEndedTouch(tch);
			}
		}
		foreach (var tch in touchesBegan)
		{
			if (!currentTouches.Exists((t) => t.fingerId == tch.fingerId))
			{
				OnEndedTouch(tch);
			}
		}
		foreach (var tch in touchesMoved)
		{
			if (!currentTouches.Exists((t) => t.fingerId == tch.Value.fingerId))
			{
				OnEndedTouch(tch.Value);
			}
		}
		foreach (var tch in reallyMoved)
		{
			if (!currentTouches.Exists((t) => t.fingerId == tch.fingerId))
			{
				OnEndedTouch(tch);
			}
		}
		foreach (var g in gestures)
		{
			foreach (var tch in g.activeTouches)
			{
				if (!currentTouches.Exists((t) => t.fingerId == tch.fingerId))
				{
					OnEndedTouch(tch);
				}
			}
		}
		// A drag in the ruler, 3D point, section plane or section box, or a stamps mode that
		// blocks navigation, suspends the controller the same way an inactive screen does.
		bool controller_is_active = ControllerIsActive();
		if (RulerWindow.IsDragging()
		    || (aux.Singleton<Position3dPointMode>.IsInstantiated() && aux.Singleton<Position3dPointMode>.Instance.IsDragging())
		    || aux.Singleton<SectionPlaneModel>.Instance.IsDragging()
		    || aux.Singleton<SectionBoxModel>.Instance.IsDragging()
		    || aux.LSingleton<StampsMode3D>.Instance.BlocksNavigation())
		{
			controller_is_active = false;
		}
		var touch = e.touch;
		// While inactive, only an Ended event for a finger still in touchIds gets through, so a
		// touch that began while active can still be closed; Canceled is dropped here.
		if (!controller_is_active)
		{
			if (touch.phase != TouchPhase.Ended)
				return;
			else if (!touchIds.Contains(touch.fingerId))
				return;
		}

		// Began and Moved must lie inside the touch rectangle and outside excluded controls;
		// Ended, Canceled and Stationary skip this check.
		if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Moved)
		{
			if (!IsInTouchedRect(touch.position))
				return;
		}

		if (touch.phase == TouchPhase.Began && !IsActiveOverUIElement && UIHelper.IsAnyElementFocusedOrHovered)
			return;

		bool process_event = false;
		switch (touch.phase)
		{
			case TouchPhase.Began:
				{
					// A second Began for a finger already in touchIds means its end was missed.
					// The stored touch is queued as ended and flushed at once, before the new
					// touch is queued.
					if (touchIds.Contains(touch.fingerId))
					{
						if (idToTouch.ContainsKey(touch.fingerId))
						{
							touchesEnded.Add(idToTouch[touch.fingerId]);
							updateEnded();
						}
					}
					else
					{
						touchIds.Add(touch.fingerId);
					}
					process_event = OnBeganTouch(touch);
				}
				break;
			case TouchPhase.Ended:
			case TouchPhase.Canceled:
				{
					// Ends for fingers not in touchIds are ignored, which also prevents ending the
					// same finger twice.
					if (touchIds.Contains(touch.fingerId))
					{
						touchIds.Remove(touch.fingerId);
						OnEndedTouch(touch);
					}
				}
				break;
			case TouchPhase.Moved:
				{
					process_event = OnMovedTouch(touch);
				}
				break;
		}

		// touchPoints changes only when the queues are flushed, so this reports the count as of
		// the latest flush, not as of this event.
		if (touchCount != touchPoints.Count)
		{
			touchCount = touchPoints.Count;
			OnTouchCountChanged(touchCount);
		}
		// Stationary touches reach this point with process_event false, so they go on to the base
		// class.
		if (ProcessThroughHierarchy && process_event)
			return;

		base.OnTouch(e);
	}

	/// <summary>
	/// Debug helper that logs the sizes of the tracking collections.
	/// </summary>
	void LogStatus(string header)
	{
		var builder = new StringBuilder();
		builder.AppendLine(header);
		builder.AppendLine(string.Format("TouchPoints count: {0} ", touchPoints.Count));
		builder.AppendLine(string.Format("idToTouch count: {0} ", this.idToTouch.Count));
		builder.AppendLine(string.Format("touchesBegan count: {0} ", this.touchesBegan.Count));
		builder.AppendLine(string.Format("touchesMoved count: {0} ", this.touchesMoved.Count));
		builder.AppendLine(string.Format("touchesEnded count: {0} ", this.touchesEnded.Count));
		Debug.Log(builder.ToString());
	}

	#region originalProperies
	/// <summary>
	/// Gesture components on this object, sorted by executionID in Start.
	/// </summary>
	private List<Gesture> gestures = new List<Gesture>();
	/// <summary>
	/// Live touches, added in updateBegan and removed in updateEnded.
	/// </summary>
	protected List<TouchInput.Touch> touchPoints = new List<TouchInput.Touch>();
	/// <summary>
	/// Latest tracked touch for each finger id, kept in step with touchPoints.
	/// </summary>
	private Dictionary<int, TouchInput.Touch> idToTouch = new Dictionary<int, TouchInput.Touch>();

	public event EventHandler<MultiTouchEventArgs> TouchesBegan
	{
		add
		{
			touchesBeganInvoker += value;
		}
		remove
		{
			touchesBeganInvoker -= value;
		}
	}

	public event EventHandler<MultiTouchEventArgs> TouchesMoved
	{
		add
		{
			touchesMovedInvoker += value;
		}
		remove
		{
			touchesMovedInvoker -= value;
		}
	}

	public event EventHandler<MultiTouchEventArgs> TouchesEnded
	{
		add
		{
			touchesEndedInvoker += value;
		}
		remove
		{
			touchesEndedInvoker -= value;
		}
	}

	public event EventHandler<MultiTouchEventArgs> TouchesCancelled
	{
		add
		{
			touchesCancelledInvoker += value;
		}
		remove
		{
			touchesCancelledInvoker -= value;
		}
	}
	#endregion

	protected override void Start()
	{
		base.Start();
		// The order sets priority: RecognizeTouches stops at the first gesture that recognizes, so
		// a lower executionID wins.
		gestures = GetComponents<Gesture>().OrderBy(o => o.executionID).ToList();
	}


	protected override void Update()
	{
		base.Update();
		UpdateTouchPoints();
	}

	#region originalMethods
	/// <summary>
	/// Runs once per frame after the base update. Because began is flushed before ended, a finger
	/// that begins and ends within one frame is added to touchPoints and removed again in the same
	/// pass.
	/// </summary>
	private void UpdateTouchPoints()
	{
		bool recognized;
		lock (touchesBegan)
		{
			recognized = updateBegan();
		}

		lock (touchesMoved)
		{
			recognized = updateMoved() || recognized;
		}

		lock (touchesEnded)
		{
			recognized = updateEnded() || recognized;
		}
	}

	/// <summary>
	/// Moves queued Began touches into touchPoints and idToTouch, replacing any earlier touch for
	/// the same finger id. It then notifies recognizing gestures and the TouchesBegan subscribers
	/// with copies of the list, since the queue is cleared right after.
	/// </summary>
	private bool updateBegan()
	{
		if (touchesBegan.Count > 0)
		{
			foreach (var tch in touchesBegan)
			{
				touchPoints.Add(tch);
				TouchInput.Touch old;
				if (idToTouch.TryGetValue(tch.fingerId, out old))
				{
					idToTouch[tch.fingerId] = tch;
				}
				else
				{
					idToTouch.Add(tch.fingerId, tch);
				}
			}
			GesturesTouchesBegan(new List<TouchInput.Touch>(touchesBegan));

			if (touchesBeganInvoker != null) touchesBeganInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchesBegan)));
			touchesBegan.Clear();
			return true;
		}
		return false;
	}
	/// <summary>
	/// Copies each queued move's position onto the matching stored touch. Gestures get the whole
	/// touchPoints list only when a position actually changed or a touch is still pending in
	/// touchesBegan, while TouchesMoved subscribers get it whenever any move was queued. Only the
	/// latest move per finger survives, so intermediate positions within a frame are lost.
	/// </summary>
	private bool updateMoved()
	{
		if (touchesMoved.Count > 0)
		{
			reallyMoved.Clear();
			foreach (var tch in touchPoints)
			{
				if (touchesMoved.ContainsKey(tch.fingerId))
				{
					var pos = touchesMoved[tch.fingerId].Position;
					if (pos != tch.Position)
					{
						tch.Position = pos;
						reallyMoved.Add(tch);
					}
				}

				if (touchesBegan.Contains(tch))
				{
					reallyMoved.Add(tch);
				}
			}

			if (reallyMoved.Count > 0)
				GesturesTouchesMoved(new List<TouchInput.Touch>(touchPoints));

			if (touchesMovedInvoker != null) touchesMovedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchPoints)));
			touchesMoved.Clear();
			return touchPoints.Count > 0;
		}
		return false;
	}
	/// <summary>
	/// Removes each ended touch from idToTouch and touchPoints, then notifies every gesture,
	/// recognized or not, and the TouchesEnded subscribers.
	/// </summary>
	private bool updateEnded()
	{
		if (touchesEnded.Count > 0)
		{
			foreach (var tch in touchesEnded)
			{
				idToTouch.Remove(tch.fingerId);
				touchPoints.Remove(tch);
			}
			GesturesTouchesEnded(new List<TouchInput.Touch>(touchesEnded));

			if (touchesEndedInvoker != null) touchesEndedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchesEnded)));
			touchesEnded.Clear();
			return true;
		}
		return false;
	}

	private List<TouchInput.Touch> touchesBegan = new List<TouchInput.Touch>();
	/// <summary>
	/// Queues a Began touch and reports whether any gesture recognizes the pending Began set,
	/// including this touch.
	/// </summary>
	private bool OnBeganTouch(TouchInput.Touch touch)
	{
		lock (touchesBegan)
		{
			touchesBegan.Add(touch);

			if (RecognizeTouches(touchesBegan)) {
				return true;
			}
			return false;
		}
	}

	private void OnStationaryTouch(TouchInput.Touch touch)
	{
	}

	/// <summary>
	/// Holds only the latest Moved touch per finger until the next flush.
	/// </summary>
	private Dictionary<int, TouchInput.Touch> touchesMoved = new Dictionary<int, TouchInput.Touch>();
	/// <summary>
	/// Recognition is tested against the tracked touchPoints, not against the queued move.
	/// </summary>
	private bool OnMovedTouch(TouchInput.Touch touch)
	{
		lock (touchesMoved)
		{
			TouchInput.Touch old;
			if (touchesMoved.TryGetValue(touch.fingerId, out old))
			{
				touchesMoved[touch.fingerId] = touch;
			}
			else
			{
				touchesMoved.Add(touch.fingerId, touch);
			}

			if (RecognizeTouches(touchPoints)) {
				return true;
			}
			return false;
		}

	}

	private List<TouchInput.Touch> touchesEnded = new List<TouchInput.Touch>();
	private List<TouchInput.Touch> reallyMoved = new List<TouchInput.Touch>();
	/// <summary>
	/// Looks up the stored touch for the finger in idToTouch, or else in the pending Began queue.
	/// Both the stored instance and the incoming event touch are queued, so updateEnded removes the
	/// stored instance from touchPoints while gestures also see the final event.
	/// </summary>
	private bool OnEndedTouch(TouchInput.Touch endedTouch)
	{
		lock (touchesEnded)
		{
			TouchInput.Touch touch;
			if (!idToTouch.TryGetValue(endedTouch.fingerId, out touch))
			{
				foreach (var tch in touchesBegan)
				{
					if (tch.fingerId == endedTouch.fingerId)
					{
						touch = tch;
						break;
					}
				}
				// TryGetValue leaves touch null on a miss, so null here means neither lookup found
				// the finger, and nothing is queued.
				if (touch == null)
					return false;
			}
			touchesEnded.Add(touch);
			touchesEnded.Add(endedTouch);

			if (RecognizeTouches(touchesEnded)) {
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Returns true as soon as one gesture, in executionID order, recognizes the list.
	/// </summary>
	private bool RecognizeTouches(List<TouchInput.Touch> touches)
	{
		foreach (var g in gestures)
		{
			if (g.IsRecognized(touches)) {
				return true;
			}
		}
		return false;
	}

	private bool GesturesTouchesBegan(List<TouchInput.Touch> touches)
	{
	foreach (var g in gestures)
	    if (g.IsRecognized(touches)) {
			g.TouchesBegan(touches);
		}
	return false;
	}

	private bool GesturesTouchesMoved(List<TouchInput.Touch> touches)
	{
	foreach (var g in gestures)
	    if (g.IsRecognized(touches)) {
			g.TouchesMoved(touches);
		}
	return false;
	}

	/// <summary>
	/// Unlike Began and Moved, ends go to every gesture regardless of recognition.
	/// </summary>
	private bool GesturesTouchesEnded(List<TouchInput.Touch> touches)
	{
		foreach (var g in gestures)
		    g.TouchesEnded(touches);

		return true;
	}

	#endregion
}
