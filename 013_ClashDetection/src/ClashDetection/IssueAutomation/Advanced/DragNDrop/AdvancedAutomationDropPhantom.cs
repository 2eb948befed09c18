/*
 * Draws a marker line at the bottom or top edge of a drop area given in screen space. The edge is
 * converted into the parent's local space.
 */
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.DragNDrop
{
	public class AdvancedAutomationDropPhantom : MonoBehaviour
	{
		[SerializeField] private RectTransform rt;
		public void TryShow(Rect dropAreaScreenRect, bool isBelowArea)
		{
			var min = dropAreaScreenRect.min;
			Vector2 localPoint;

			// If the parent is not a RectTransform or the point cannot be converted, the method
			// returns and the marker keeps its previous visibility.
			if (!(rt.parent is RectTransform parent)) { return; }
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, min, aux.UnityHelpers.UICamera, out localPoint)) { return; }

			gameObject.SetActive(true);
			// Screen width is divided by the UI scale to get local units. For example, 300 pixels
			// at a scale of 1.5 gives 200.
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, dropAreaScreenRect.width / aux.UnityHelpers.ui3Scale);
			if (isBelowArea)
			{
				rt.localPosition = localPoint;
			}
			else
			{
				// Screen y grows upward and min is the bottom edge, so adding the scaled height
				// moves the marker to the top edge.
				rt.localPosition = new Vector2(localPoint.x, localPoint.y + (dropAreaScreenRect.height / aux.UnityHelpers.ui3Scale));
			}
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}
	}
}
