/*
 * Moves a placeholder that follows a dragged row. It starts at the row's vertical position in the
 * parent's local space, and each drag delta is then added to that position.
 */
using UnityEngine;

namespace FindItems
{
	public class FindItemsDragPhantom : MonoBehaviour
	{
		[SerializeField] private RectTransform rt;

		private Vector2 dragPosition;

		public void Awake()
		{
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, HelperV5.UIElementHeight);
		}

		public void HandleStartDrag(IConditionLikeItemPresenter draggingItem)
		{
			gameObject.SetActive(true);

			var targetRT = draggingItem.GetActiveViewArea();
			dragPosition = Vector2.zero;

			if (targetRT != null)
			{
				var targetPos = targetRT.position;
				var pos = rt.parent.InverseTransformPoint(targetPos);

				// Only the row's y is taken, and x starts at 0; later deltas can still shift it
				// horizontally.
				dragPosition = new Vector2(0f, pos.y);
			}
		}

		public void HandleDrag(Vector2 delta)
		{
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
