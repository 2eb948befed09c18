/*
 * Lets a gesture pass to other handlers when the topmost UI raycast hit under the pointer is one
 * of the target graphics, and consumes it otherwise. Every gesture uses this same test, except
 * Drag and FinishDrag, which do nothing. The test runs once per frame, and its result is reused
 * for every later call in that frame, whatever position those calls pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[ExecuteInEditMode]
public class GestureTargetHandler5 : MonoBehaviour, IGestureHandler
{
	[SerializeField]
	protected List<Graphic> targetContainers;

	[NonSerialized]
	public List<Graphic> runtimeTargetContainers = new List<Graphic>();

	[SerializeField]
	private List<string> savedNames;

	private bool consume;

	private int lastFrameCalculated = -1;

	protected virtual void Awake()
	{
		if (targetContainers == null)
		{
			targetContainers = new List<Graphic>();
		}
		if (savedNames == null)
		{
			savedNames = new List<string>();
		}
		// The runtime list starts as a copy of the serialized targets, and other code can add more
		// graphics to it.
		runtimeTargetContainers.AddRange(targetContainers);
	}

	private void Update()
	{
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel(center, value);
	}

	public bool Wheel(Vector2 center, float value)
	{
		return ConsumeGesture(center);
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		return ConsumeGesture(mouse);
	}

	public bool Click(Vector2 mouse)
	{
		return ConsumeGesture(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return ConsumeGesture(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		return ConsumeGesture(mouse);
	}

	public bool Hover(Vector2 mouse)
	{
		if (ConsumeGesture(mouse))
		{
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			return true;
		}
		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return ConsumeGesture(mouseFrom);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
	}

	private bool ConsumeGesture(Vector2 mouse)
	{
		// With this per-frame cache, a Wheel and a Hover in the same Update share the result of
		// the first call's raycast.
		if (Time.frameCount > lastFrameCalculated)
		{
			lastFrameCalculated = Time.frameCount;
			// Gesture positions arrive in UI coordinates and are converted back to screen
			// coordinates for the EventSystem raycast.
			mouse = aux.UnityHelpers.AdoptUIToScreen(mouse);
			PointerEventData pointerEventData = new PointerEventData(EventSystem.current)
			{
				position = mouse
			};
			List<RaycastResult> list = new List<RaycastResult>();
			if (EventSystem.current != null)
			{
				EventSystem.current.RaycastAll(pointerEventData, list);
			}
			bool hitsTarget = false;
			if (list.Count > 0)
			{
				RaycastResult firstHit = list[0];
				// Only the first raycast result counts, so a target graphic that lies behind
				// another UI element is treated as a miss.
				hitsTarget = runtimeTargetContainers.Exists((Graphic tcon) => tcon.gameObject == firstHit.gameObject);
			}
			// When the raycast hits no UI at all, the gesture is consumed.
			consume = !hitsTarget;
		}
		return consume;
	}
}
