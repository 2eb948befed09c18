/*
 * Shows a floating copy of the rule item being dragged. On start it is placed at the item's drop
 * target height in the parent's local space, with x set to 0 and the width matched to the target.
 * Each drag delta is added to its position, and it is hidden and reset when the drag stops.
 */
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.DragNDrop
{
	public class AdvancedAutomationDragPhantom : MonoBehaviour
	{
		[SerializeField] private RectTransform rt;
		private Vector2 dragPosition;

		public void Awake()
		{
			// The height is fixed once to the shared UI element height, and only the width changes
			// per drag.
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, HelperV5.UIElementHeight);
		}

		public void HandleStartDrag(AdvancedAutomationRuleComponentController draggingItem)
		{
			gameObject.SetActive(true);

			var itemDropTargetRT = draggingItem.GetActiveDropTargetRT();
			// With no drop target, the drag starts at the parent's origin at the current width.
			dragPosition = Vector2.zero;
			if (itemDropTargetRT != null)
			{
				var itemWorldPosition = itemDropTargetRT.position;
				var localPosition = rt.parent.InverseTransformPoint(itemWorldPosition);
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, itemDropTargetRT.rect.width);
				dragPosition = new Vector2(0.0f, localPosition.y);
			}
		}

		public void HandleDrag(Vector2 delta)
		{
			// Deltas are in the parent's local units and add up. For example, a start at y -120
			// with deltas of -10 and -5 ends at -135.
			dragPosition += delta;
			rt.localPosition = dragPosition;
		}

		public void HandleStopDrag()
		{
			gameObject.SetActive(false);
			dragPosition = default;
		}
	}
}
