/*
 * Decides whether a pointer gesture lands on Unity UI that should block it, using three kinds of
 * blocker: RectTransforms, Canvases and Graphics. Awake replaces null serialized lists with empty
 * ones, then registers each serialized blocker through the Add methods, which skip nulls; code may
 * call those methods later to add more. Every gesture query except Drag and FinishDrag runs the
 * single hit test, IsConsumed, which checks the three runtime lists in turn and stops at the first
 * hit. The static helpers pair a blocker list with a list of saved hierarchy names for error
 * logging.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class GUIGesturesHandler5 : MonoBehaviour, IGestureHandler
{
	/// <summary>
	/// The runtime lists hold only non-null blockers and are not saved with the component.
	/// </summary>
	[NonSerialized]
	private List<RectTransform> runtimeblockContainers = new List<RectTransform>();
	[NonSerialized]
	private List<Graphic> runtimeblockGraphics = new List<Graphic>();
	[NonSerialized]
	private List<CanvasToTransform> runtimeblockCanvases = new List<CanvasToTransform>();

	[SerializeField]
	protected List<RectTransform> blockContainers;

	[SerializeField]
	private List<string> savedNames;

	[SerializeField]
	protected List<Graphic> graphicBlockers;

	[SerializeField]
	private List<string> savedGraphicNames;


	[SerializeField]
	protected List<Canvas> blockCanvases;

	[SerializeField]
	private List<string> savedCanvasNames;

	[NonSerialized]
	public bool IsEnabled = true;

	protected virtual void Awake()
	{
		if (blockContainers == null)
		{
			blockContainers = new List<RectTransform>();
		}
		if (blockCanvases == null)
		{
			blockCanvases = new List<Canvas>();
		}
		if (graphicBlockers == null)
		{
			graphicBlockers = new List<Graphic>();
		}
		if (savedNames == null)
		{
			savedNames = new List<string>();
		}
		if (savedCanvasNames == null)
		{
			savedCanvasNames = new List<string>();
		}
		if (savedGraphicNames == null)
		{
			savedGraphicNames = new List<string>();
		}

		foreach (var rect in blockContainers)
		{
			AddBlocker(rect);
		}

		foreach (var canvas in blockCanvases)
		{
			AddCanvasBlocker(canvas);
		}

		foreach (var graphic in graphicBlockers)
		{
			AddGraphicBlocker(graphic);
		}
	}

	public void AddBlocker(RectTransform rect)
	{
		if (rect != null)
		{
			runtimeblockContainers.Add(rect);
		}
	}

	/// <summary>
	/// A null canvas, or one whose transform is not a RectTransform, is skipped. Otherwise the
	/// RectTransform is stored beside the canvas, so the hit test needs no cast.
	/// </summary>
	public void AddCanvasBlocker(Canvas canvas)
	{
		var rect = canvas?.gameObject.transform as RectTransform;
		if (rect != null)
		{
			runtimeblockCanvases.Add(new CanvasToTransform() { canvas = canvas, rectTransform = rect });
		}
	}

	public void AddGraphicBlocker(Graphic graphic)
	{
		if (graphic != null)
		{
			runtimeblockGraphics.Add(graphic);
		}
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
		return IsConsumed(center);
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Click(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Hover(Vector2 mouse)
	{
		if (IsConsumed(mouse))
		{
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			return true;
		}
		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return IsConsumed(mouseFrom);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
	}

	/// <summary>
	/// Converts the point with AdoptUIToScreen before testing. A rect blocker counts when its
	/// GameObject is active in the hierarchy. A canvas blocker counts when the Canvas component is
	/// enabled. A graphic blocker counts only when it is also a raycast target. Destroyed entries
	/// fail Unity's null checks and are passed over.
	/// </summary>
	private bool IsConsumed(Vector2 mouse)
	{
		if (!IsEnabled)
		{
			return false;
		}

		mouse = UnityHelpers.AdoptUIToScreen(mouse);

		for (int i = 0; i < runtimeblockContainers.Count; i++)
		{
			RectTransform rect = runtimeblockContainers[i];
			if (rect != null && rect.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(rect, mouse))
			{
				return true;
			}
		}

		for (int i = 0; i < runtimeblockCanvases.Count; i++)
		{
			var rect = runtimeblockCanvases[i];
			if (rect.canvas != null && rect.rectTransform != null && rect.canvas.enabled && RectTransformUtility.RectangleContainsScreenPoint(rect.rectTransform, mouse))
			{
				return true;
			}
		}

		for (int i = 0; i < runtimeblockGraphics.Count; i++)
		{
			Graphic graphic = runtimeblockGraphics[i];
			if (graphic != null && graphic.raycastTarget && graphic.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, mouse))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Logs one error for each null blocker, naming it by the saved name at the same index. When
	/// the two lists differ in length, it logs a single count error instead, because the indexes no
	/// longer line up.
	/// </summary>
	private static void CheckSavedBlockers<T>(List<T> blockers, List<string> savedNames)
	{
		if (blockers.Count == savedNames.Count)
		{
			for (int i = 0; i < blockers.Count; i++)
			{
				if (blockers[i] == null)
				{
					Debug.LogError("gesture blocker is missing: " + savedNames[i]);
				}
			}
		}
		else
		{
			Debug.LogError("wrong gesture blockers count");
		}
	}

	/// <summary>
	/// Rebuilds the names only when the counts differ, so replacing one blocker with another while
	/// the count stays equal keeps the old names. A null blocker gets an empty entry so that
	/// indexes stay aligned with the blocker list.
	/// </summary>
	private static void FillSavedNames<T>(List<string> savedNames, List<T> blockers, Func<T, Transform> toTransform)
	{
		if (savedNames.Count != blockers.Count)
		{
			savedNames.Clear();

			for (int i = 0; i < blockers.Count; i++)
			{
				if (blockers[i] != null)
				{
					savedNames.Add(UnityHelpers.FullName(toTransform(blockers[i])));
				}
				else
				{
					savedNames.Add("");
				}
			}
		}
	}

	/// <summary>
	/// Pairs a canvas with its RectTransform, captured once when the canvas is registered.
	/// </summary>
	private struct CanvasToTransform
	{
		public Canvas canvas;
		public RectTransform rectTransform;
	}
}
