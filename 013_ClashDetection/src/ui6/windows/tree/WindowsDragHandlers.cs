// New in the build: written from their callers (Panels3D registers them with the layout's gesture priority, initialises them with the windows tree and asks IsDragging) and from the tree's border, snap and logger members.
using System.Collections.Generic;
using ui6.windows.snap;
using UnityEngine;

namespace ui6.windows.tree
{
	/// <summary>
	/// Layout gestures over a WindowsTree: the nodes under a screen point and what every layout
	/// handler answers alike (it takes only drags).
	/// </summary>
	public abstract class LayoutDragHandlerBase : MonoBehaviour, IGestureHandler
	{
		protected WindowsTree tree;

		public abstract bool IsDragging();

		/// <summary>
		/// The deepest visible node (border or leaf) whose rect holds the screen point, or null.
		/// </summary>
		protected WindowsNode FindLeafAt(WindowsNode node, Vector2 mouse)
		{
			if (node == null || !node.Visible || !RectTransformUtility.RectangleContainsScreenPoint(node.RectTransform, mouse))
				return null;
			foreach (var child in node.Children)
			{
				var found = FindLeafAt(child, mouse);
				if (found != null)
					return found;
			}
			return node.Children.Count == 0 ? node : null;
		}

		public virtual bool BlockMouseDown(Vector2 mouse) { return false; }
		public virtual bool Click(Vector2 mouse) { return false; }
		public virtual bool DoubleClick(Vector2 mouse) { return false; }
		public virtual bool Press(Vector2 mouse) { return false; }
		public virtual bool Hover(Vector2 mouse) { return false; }
		public abstract bool DragStart(Vector2 mouseFrom, Vector2 delta);
		public abstract void Drag(Vector2 mouseFrom, Vector2 delta);
		public abstract void FinishDrag();
		public virtual bool Wheel(Vector2 center, float value) { return false; }
		public virtual bool ZoomGesture(Vector2 center, float value) { return false; }
	}

	/// <summary>
	/// Resizes the two windows beside a border as the border is dragged: the node before it grows
	/// by what the node after it gives up, each within what it can give (its resource).
	/// </summary>
	public class BordersDragHandler : LayoutDragHandlerBase
	{
		private WindowsNode borderNode;
		private WindowsNode before;
		private WindowsNode after;
		private NodeLayout layout;
		private float beforeSize;
		private float afterSize;
		private float shift;

		public void InitTree(WindowsTree tree)
		{
			this.tree = tree;
		}

		public override bool IsDragging()
		{
			return borderNode != null;
		}

		public override bool BlockMouseDown(Vector2 mouse)
		{
			var node = tree != null ? FindLeafAt(tree.RootNode, mouse) : null;
			return node != null && node.IsBorder;
		}

		public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			var node = tree != null ? FindLeafAt(tree.RootNode, mouseFrom) : null;
			if (node == null || !node.IsBorder)
				return false;
			before = tree.TryGetPrevVisibleSibling(node, true);
			after = tree.TryGetNextVisibleSibling(node, true);
			if (before == null || after == null)
				return false;
			borderNode = node;
			layout = node.Parent.Layout;
			beforeSize = before.GetEstimateSize(true).GetValueAlongLayout(layout);
			afterSize = after.GetEstimateSize(true).GetValueAlongLayout(layout);
			shift = 0f;
			Drag(mouseFrom, delta);
			return true;
		}

		public override void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			if (borderNode == null)
				return;
			// Screen y grows upwards, the layout's downwards.
			shift += layout == NodeLayout.Horizontal ? delta.x : -delta.y;
			var minShift = -Resource(before, beforeSize);
			var maxShift = Resource(after, afterSize);
			var applied = Mathf.Clamp(shift, minShift, maxShift);
			SetSize(before, beforeSize + applied, false);
			SetSize(after, afterSize - applied, true);
		}

		public override void FinishDrag()
		{
			if (borderNode == null)
				return;
			before.Window?.ShowAffectedByDrag(false);
			after.Window?.ShowAffectedByDrag(false);
			borderNode = null;
		}

		private float Resource(WindowsNode node, float startSize)
		{
			var current = node.GetEstimateSize(true).GetValueAlongLayout(layout);
			var resource = layout == NodeLayout.Horizontal ? node.GetWidthResource(true) : node.GetHeightResource(true);
			return Mathf.Max(0f, current - startSize + resource);
		}

		private void SetSize(WindowsNode node, float size, bool fromTopLeft)
		{
			if (layout == NodeLayout.Horizontal)
				tree.SetWidthForNode(node, size, fromTopLeft);
			else
				tree.SetHeightForNode(node, size, fromTopLeft);
			if (node.Window != null)
				node.Window.ShowAffectedByDrag(size < node.Window.MinimumSize.GetValueAlongLayout(layout));
		}
	}

	/// <summary>
	/// Moves a window by its drag area: dropped on another node, the window leaves its place and is
	/// inserted beside that node on the side nearest to the pointer (the snap position).
	/// </summary>
	public class WindowsDragHandler : LayoutDragHandlerBase
	{
		private IEnumerable<IPanel3D_UI> windows;
		private IPanel3D_UI dragged;
		private Vector2 mouse;

		public void Init(WindowsTree tree, IEnumerable<IPanel3D_UI> windows)
		{
			this.tree = tree;
			this.windows = windows;
		}

		public override bool IsDragging()
		{
			return dragged != null;
		}

		public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			if (windows == null)
				return false;
			foreach (var window in windows)
			{
				var area = window.DragableArea;
				if (window.Node != null && window.Node.Visible && area != null && area.gameObject.activeInHierarchy
					&& RectTransformUtility.RectangleContainsScreenPoint(area, mouseFrom))
				{
					dragged = window;
					mouse = mouseFrom + delta;
					return true;
				}
			}
			return false;
		}

		public override void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			mouse = mouseFrom + delta;
		}

		public override void FinishDrag()
		{
			var window = dragged;
			dragged = null;
			if (window == null)
				return;
			var target = FindLeafAt(tree.RootNode, mouse);
			if (target == null || target.IsBorder || target == window.Node)
				return;
			var snap = GetSnapPosition(target, mouse);
			SnapInsert(window, target, snap);
		}

		/// <summary>
		/// The side of the node nearest to the screen point.
		/// </summary>
		private static SnapPosition GetSnapPosition(WindowsNode node, Vector2 screenPoint)
		{
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(node.RectTransform, screenPoint, null, out var local))
				return SnapPosition.None;
			var rect = node.RectTransform.rect;
			var toLeft = local.x - rect.xMin;
			var toRight = rect.xMax - local.x;
			var toBottom = local.y - rect.yMin;
			var toTop = rect.yMax - local.y;
			var min = Mathf.Min(Mathf.Min(toLeft, toRight), Mathf.Min(toBottom, toTop));
			if (min == toLeft) return SnapPosition.Left;
			if (min == toRight) return SnapPosition.Right;
			if (min == toTop) return SnapPosition.Top;
			return SnapPosition.Bottom;
		}

		private void SnapInsert(IPanel3D_UI window, WindowsNode target, SnapPosition snap)
		{
			var layout = snap.GetCorrespondingNodeLayout();
			if (layout == NodeLayout.None)
				return;
			var oldNode = window.Node;
			tree.TrySetWindowToNode(oldNode, null);
			tree.RemoveNode(oldNode);

			// The window takes its share of the target's space on the snap side.
			var size = SnapRectUtil.GetSize(target, snap, window.PreferredSize);
			var targetSize = target.GetEstimateSize(true);
			var parent = target.Parent;
			var index = parent.Children.IndexOf(target);
			if (parent.Layout != layout)
			{
				// The target is wrapped in a new group of the snap's layout, in its place.
				var group = tree.AddLayoutNodeAt(parent, index, layout);
				target.SetParent(group);
				parent = group;
				index = 0;
			}
			var taken = size.GetValueAlongLayout(layout) + WindowsSpawner.BorderSize;
			var fromTopLeft = snap == SnapPosition.Left || snap == SnapPosition.Top;
			if (layout == NodeLayout.Horizontal)
				tree.SetWidthForNode(target, targetSize.x - taken, fromTopLeft);
			else
				tree.SetHeightForNode(target, targetSize.y - taken, fromTopLeft);
			var insertIndex = snap.GetCorrespondingSnapSiblingHandling() == SnapSiblingHandling.SnapFirst ? index : index + 1;
			tree.AddWindowWithBorderNodesAt(parent, insertIndex, window, size);
		}
	}
}
