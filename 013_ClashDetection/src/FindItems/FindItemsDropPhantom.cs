/*
 * Places an insertion marker at the bottom or top edge of a drop target by converting the target's
 * screen rectangle into the parent's local space.
 */
using aux;
using UnityEngine;

namespace FindItems
{
	public class FindItemsDropPhantom : MonoBehaviour
	{
		[SerializeField] private RectTransform rt;

		public void TryShow(Rect dropAreaScreenRect, bool isBelowArea)
		{
			var screenPoint = dropAreaScreenRect.min;
			// If the conversion fails, the marker keeps its previous visibility and position.
			if (rt.parent is RectTransform parentRT && RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRT, screenPoint, UnityHelpers.UICamera, out var localPoint))
			{
				gameObject.SetActive(true);

				// Screen sizes are divided by ui3Scale to get local units.
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, dropAreaScreenRect.width / UnityHelpers.ui3Scale);
				// The rectangle's min corner is its bottom edge, so the below case uses it
				// directly and the above case adds the scaled height.
				if(isBelowArea)
				{
					rt.localPosition = localPoint;
				}
				else
				{
					rt.localPosition = new Vector2(localPoint.x, localPoint.y + dropAreaScreenRect.height / UnityHelpers.ui3Scale);
				}
			}
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}
	}
}
