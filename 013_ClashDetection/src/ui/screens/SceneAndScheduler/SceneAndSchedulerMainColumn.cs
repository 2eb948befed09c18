/*
 * Lets the user resize a column by dragging its right border. A drag start that lands on
 * RightBorder records the mouse x and the current LayoutElement.minWidth. Each later drag sets the
 * width from that start width plus the mouse offset. EndDragging stops this, so calls must come as
 * start, drags, end.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui.screens.SceneAndScheduler
{
	[System.Serializable]
	public class SceneAndSchedulerMainColumn
	{
		public LayoutElement LayoutElement;

		public RectTransform RightBorder;

		public bool MainColumn;

		private bool dragged;

		private float startDragX;

		private float widthOnStartDrag;

		private float minWidth = 200;

		private float maxWidth = 500;

		public bool ConsumeDrag(Vector2 mouse, Vector2 delta)
		{
			if (dragged)
			{
				var curDragX = mouse.x - startDragX;
				// Width is the start width plus the offset, never under 200; only the main column
				// is also capped at 500. Example: start width 300 at x 100, mouse at 350 gives
				// 550, which the main column caps to 500.
				LayoutElement.minWidth = Mathf.Max(minWidth, widthOnStartDrag + curDragX);
				if (MainColumn)
					LayoutElement.minWidth = Mathf.Min(LayoutElement.minWidth, maxWidth);
			}

			return dragged;
		}

		public HoverTarget ConsumeDragStart(Vector2 mousePos, Vector2 delta)
		{
			var pointInRect = ConsumeHover(mousePos);
			var target = HoverTarget.NONE;

			if (pointInRect)
			{
				startDragX = mousePos.x;
				widthOnStartDrag = LayoutElement.minWidth;
				dragged = true;
				target = HoverTarget.BORDER;
			}

			return target;
		}

		public void EndDragging()
		{
			dragged = false;
		}

		public bool ConsumeHover(Vector2 mouse)
		{
			var uiMousePos = UnityHelpers.AdoptUIToScreen(mouse);
			var pointInRect = RectTransformUtility.RectangleContainsScreenPoint(RightBorder, uiMousePos);
			return pointInRect;
		}
	}
}
