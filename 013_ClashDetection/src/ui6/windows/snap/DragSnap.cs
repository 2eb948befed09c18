/*
 * Turns a snap side into the tree layout and sibling order it implies, and computes the rectangle
 * that previews where a dragged window would land on a node. Along the snap axis, the preview size
 * is clamped to the node's free resource; across it, the preview takes the node's full extent. The
 * preview is then placed against the chosen edge.
 */
using ui6.windows.tree;
using UnityEngine;
using static System.Math;

namespace ui6.windows.snap {
	public static class SnapPositionExtensions {
		public static NodeLayout GetCorrespondingNodeLayout(this SnapPosition snap) {
			if (snap == SnapPosition.Left || snap == SnapPosition.Right) {
				return NodeLayout.Horizontal;
			}
			if (snap == SnapPosition.Top || snap == SnapPosition.Bottom) {
				return NodeLayout.Vertical;
			}
			// Values other than the four sides give None.
			return NodeLayout.None;
		}
		
		public static SnapSiblingHandling GetCorrespondingSnapSiblingHandling(this SnapPosition snap) {
			if (snap == SnapPosition.Left || snap == SnapPosition.Top) {
				return SnapSiblingHandling.SnapFirst;
			}
			if (snap == SnapPosition.Bottom || snap == SnapPosition.Right) {
				return SnapSiblingHandling.SnapLast;
			}
			return SnapSiblingHandling.Unspecified;
		}
	}

	public static class SnapRectUtil {
		/// <summary>
		/// The y coordinate is negated when the Rect is built, so the preview's vertical direction
		/// is the opposite of the node's estimate positions.
		/// </summary>
		public static Rect GetPreview(WindowsNode node, SnapPosition snap, Vector2 preferredSize) {
			var size = GetSize(node, snap, preferredSize);
			var position = GetEstimatePosition(node, snap, size);
			position = new Vector2(position.x, -position.y);
			return new Rect(position, size);
		}

		public static Vector2 GetSize(WindowsNode node, SnapPosition snap, Vector2 preferredSize) {
			var estimateSize = node.GetEstimateSize(true);
			var width = preferredSize.x;
			var height = preferredSize.y;
			// Example for a side snap: a preferred size of (400, 300), a width resource of 250 and
			// a node height of 600 give (250, 600).
			if (snap == SnapPosition.Left || snap == SnapPosition.Right) {
				var nodeWidthResource = node.GetWidthResource(true);
				if (width > nodeWidthResource) {
					width = nodeWidthResource;
				}
				height = estimateSize.y;
			}
			else if (snap == SnapPosition.Top || snap == SnapPosition.Bottom) {
				var nodeHeightResource = node.GetHeightResource(true);
				if (height > nodeHeightResource) {
					height = nodeHeightResource;
				}
				width = estimateSize.x;
			}
			return new Vector2(width, height);
		}

		private static Vector2 GetEstimatePosition(WindowsNode node, SnapPosition snap, Vector2 preferredSize) {
			var estimatePosition = node.GetEstimatePosition();
			var estimateSize = node.GetEstimateSize(true);
			// The preferredSize argument here is the size already clamped by GetSize. Right and
			// bottom snaps place the preview flush with the node's far edge; left and top keep the
			// node's origin.
			switch (snap) {
				case SnapPosition.Right:
					return new Vector2(estimatePosition.x + estimateSize.x - preferredSize.x, estimatePosition.y);
				case SnapPosition.Bottom:
					return new Vector2(estimatePosition.x, estimatePosition.y + estimateSize.y - preferredSize.y);
				default:
					return estimatePosition;
			}
		}
	}


}
