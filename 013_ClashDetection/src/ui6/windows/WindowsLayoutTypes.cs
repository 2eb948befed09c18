using System;
using UnityEngine;
using ui6.windows.tree;

namespace ui6.windows
{
	/// <summary>
	/// How a node lays out its children: in a row, in a column, or not at all (a leaf).
	/// </summary>
	public enum NodeLayout
	{
		None,
		Horizontal,
		Vertical,
	}

	public enum Border
	{
		Left,
		Right,
		Top,
		Bottom,
	}

	/// <summary>
	/// Where a dragged window is dropped relative to a node.
	/// </summary>
	public enum SnapPosition
	{
		None,
		Left,
		Right,
		Top,
		Bottom,
	}

	/// <summary>
	/// Whether a snapped window goes before or after its new sibling.
	/// </summary>
	public enum SnapSiblingHandling
	{
		Unspecified,
		SnapFirst,
		SnapLast,
	}

	/// <summary>
	/// The windows that the layout places beside the 3D view. Saved layouts store these numbers.
	/// </summary>
	public enum WindowId
	{
		View3D,
		Viewpoints,
		Rooms,
		ObjectsTree,
		Properties,
		SelectionInspector,
		SearchSets,
		FindItems,
		AppearanceProfiler,
		AppearanceTemplate,
		ClashDetection,
		CameraShare,
	}

	/// <summary>
	/// A window presenter's state: closed, docked, or shown and active or not.
	/// </summary>
	public enum WindowState
	{
		CLOSED,
		DOCKED,
		VISIBLE_ACTIVE,
		VISIBLE_DEACTIVATED,
	}

	/// <summary>
	/// Sizes along and across a layout.
	/// </summary>
	public static class NodeExtensions
	{
		/// <summary>
		/// Width in a row, height in a column, 0 for a leaf.
		/// </summary>
		public static float GetValueAlongLayout(this Vector2 size, NodeLayout layout)
		{
			switch (layout)
			{
				case NodeLayout.Horizontal:
					return size.x;
				case NodeLayout.Vertical:
					return size.y;
				default:
					return 0f;
			}
		}

		public static Vector2 SetValueAlongLayout(Vector2 size, NodeLayout layout, float value)
		{
			if (layout == NodeLayout.Horizontal)
			{
				size.x = value;
			}
			else if (layout == NodeLayout.Vertical)
			{
				size.y = value;
			}
			return size;
		}

		public static NodeLayout GetOpposite(NodeLayout layout)
		{
			switch (layout)
			{
				case NodeLayout.Horizontal:
					return NodeLayout.Vertical;
				case NodeLayout.Vertical:
					return NodeLayout.Horizontal;
				default:
					return NodeLayout.None;
			}
		}

		/// <summary>
		/// Left and right borders lie along a row, top and bottom along a column.
		/// </summary>
		public static bool CheckMatchesLayout(this Border border, NodeLayout layout)
		{
			if (border == Border.Left || border == Border.Right)
			{
				return layout == NodeLayout.Horizontal;
			}
			return layout == NodeLayout.Vertical;
		}

		/// <summary>
		/// One letter per window for the statistics: 'a' for the 3D view, 'b' for the next, ...
		/// </summary>
		public static char ToStatChar(this WindowId id)
		{
			return (char)('a' + (int)id);
		}

		/// <summary>
		/// The space a node keeps when asked to give up spaceToFree: never less than its minimum.
		/// </summary>
		public static float GetRemainingSpace(this float space, float minimalSpace, float spaceToFree)
		{
			return Mathf.Max(minimalSpace, space - Mathf.Max(0f, spaceToFree));
		}

		/// <summary>
		/// A window's size along a layout within the free space: cut down to it, or grown to fill
		/// it when allowInflate is set.
		/// </summary>
		public static float GetNodeSizeForWindow(float requested, float freeSpace, bool allowInflate)
		{
			return allowInflate ? Mathf.Max(0f, freeSpace) : Mathf.Max(0f, Mathf.Min(requested, freeSpace));
		}
	}

	/// <summary>
	/// A window that the layout tree places in a node.
	/// </summary>
	public interface IPanel3D_UI
	{
		WindowId Id { get; }
		string DevTitle { get; }
		WindowsNode Node { get; set; }
		RectTransform RectTransform { get; }
		RectTransform DragableArea { get; }
		Vector2 MinimumSize { get; }
		Vector2 PreferredSize { get; }
		event Action OnExpand;
		event Action OnClose;
		void HandleNodeSizeChanged(Vector2 nodeEstimateSize);
		void ShowAffectedByDrag(bool willBeCollapsedByDrag);
	}

	/// <summary>
	/// What the windows' presenters ask of the layout.
	/// </summary>
	public interface IWindowsTreeAPI
	{
		void ShowNodeFor(IPanel3D_UI window);
		void HideNodeFor(IPanel3D_UI window);
		void AddNodeFor(IPanel3D_UI window);
		void RemoveNode(WindowsNode node);
		void ExpandNode(WindowsNode node, Vector2 preferredSize);
	}

	/// <summary>
	/// The frame of a window in the layout: its rect, drag area and sizes, its expand and close
	/// buttons, and the collapsed content shown when the node is smaller than the window's minimum.
	/// </summary>
	public class Panel3D_UI_Simple : MonoBehaviour
	{
		public RectTransform rt;
		public RectTransform dragableArea;
		public Vector2 minimumSize;
		public Vector2 preferredSize;
		public GameObject collapsedContent;
		/// <summary>
		/// The canvas of the window's content: off while the node is too small and the collapsed
		/// content shows instead.
		/// </summary>
		public Canvas mainContentCanvas;
		[SerializeField] private GameObject affectedByDragMark;
		[SerializeField] private UnityEngine.UI.Button expandButton;
		[SerializeField] private UnityEngine.UI.Button closeButton;

		public event Action OnExpand;
		public event Action OnClose;

		private void Awake()
		{
			if (expandButton != null) expandButton.onClick.AddListener(() => OnExpand?.Invoke());
			if (closeButton != null) closeButton.onClick.AddListener(() => OnClose?.Invoke());
		}

		public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
		{
			bool collapsed = nodeEstimateSize.x < minimumSize.x || nodeEstimateSize.y < minimumSize.y;
			if (collapsedContent != null)
			{
				collapsedContent.SetActive(collapsed);
			}
			if (mainContentCanvas != null)
			{
				mainContentCanvas.enabled = !collapsed;
			}
		}

		public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
		{
			if (affectedByDragMark != null)
			{
				affectedByDragMark.SetActive(willBeCollapsedByDrag);
			}
		}

		/// <summary>
		/// Switches the window's canvas off and on, which makes it rebuild.
		/// </summary>
		public void RefreshCanvasHack()
		{
			var canvas = GetComponent<Canvas>();
			if (canvas != null && canvas.enabled)
			{
				canvas.enabled = false;
				canvas.enabled = true;
			}
		}
	}
}
