/*
 * Holds the four edge drop targets shown while a window is dragged and reports which one the
 * pointer is over. Left and right are switched on and off together, and so are top and bottom.
 */
using UnityEngine;

namespace ui6.windows.snap {
	public class SnapTarget : MonoBehaviour {
		[SerializeField] private RectTransform rt;
		public RectTransform RectTransform => rt;
		/// <summary>
		/// Uses activeSelf, so a target counts as visible even when a parent object is inactive.
		/// </summary>
		public bool IsVisible => rt.gameObject.activeSelf;
		public void SetVisible(bool value) {
			rt.gameObject.SetActive(value);
		}
	}

	public class SnapTargetGroup : MonoBehaviour {
		[SerializeField] private RectTransform rt;
		[SerializeField] private SnapTarget left;
		[SerializeField] private SnapTarget right;
		[SerializeField] private SnapTarget top;
		[SerializeField] private SnapTarget bottom;
		
		public RectTransform RectTransform => rt;
		public void SetVisible(bool horizontalVisible, bool verticalVisible) {
			left.SetVisible(horizontalVisible);
			right.SetVisible(horizontalVisible);
			top.SetVisible(verticalVisible);
			bottom.SetVisible(verticalVisible);
		}

		/// <summary>
		/// Hidden targets are skipped. Targets are checked left, right, top, bottom, and the first
		/// hit wins; with no hit the default null is returned.
		/// </summary>
		public SnapPosition? CheckIfDraggedOverTarget(Vector2 mousePos) {
			if (left.IsVisible && RectTransformUtility.RectangleContainsScreenPoint(left.RectTransform, mousePos)) {
				return SnapPosition.Left;
			}
			if (right.IsVisible && RectTransformUtility.RectangleContainsScreenPoint(right.RectTransform, mousePos)) {
				return SnapPosition.Right;
			}
			if (top.IsVisible && RectTransformUtility.RectangleContainsScreenPoint(top.RectTransform, mousePos)) {
				return SnapPosition.Top;
			}
			if (bottom.IsVisible && RectTransformUtility.RectangleContainsScreenPoint(bottom.RectTransform, mousePos)) {
				return SnapPosition.Bottom;
			}
			return default;
		}
	}
}
