// New in the build: written from its caller (BaseWindowPresenter wraps each window's gesture handler in it).
using System;
using UnityEngine;

namespace ui6.windows
{
	/// <summary>
	/// Passes every gesture on to the wrapped handler; a press, click, drag start, wheel or zoom
	/// that falls inside the window's rect first raises OnInteracted (the window comes to front).
	/// Hovering is not an interaction.
	/// </summary>
	public class WindowInteractObserver : IAdvancedGestureHandler, IGestureHandler
	{
		private readonly RectTransform rect;
		private readonly IAdvancedGestureHandler handler;

		public event Action OnInteracted;

		public WindowInteractObserver(RectTransform rect, IAdvancedGestureHandler handler)
		{
			this.rect = rect;
			this.handler = handler;
		}

		private void Witness(Vector2 point)
		{
			if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, point))
				OnInteracted?.Invoke();
		}

		public bool BlockMouseDown(Vector2 mouse) { return handler.BlockMouseDown(mouse); }

		public bool Click(Vector2 mouse) { Witness(mouse); return handler.Click(mouse); }

		public bool DoubleClick(Vector2 mouse) { Witness(mouse); return handler.DoubleClick(mouse); }

		public bool Press(Vector2 mouse) { Witness(mouse); return handler.Press(mouse); }

		public bool Hover(Vector2 mouse) { return handler.Hover(mouse); }

		public bool DragStart(Vector2 mouseFrom, Vector2 delta) { Witness(mouseFrom); return handler.DragStart(mouseFrom, delta); }

		public void Drag(Vector2 mouseFrom, Vector2 delta) { handler.Drag(mouseFrom, delta); }

		public void FinishDrag() { handler.FinishDrag(); }

		public bool Wheel(Vector2 center, float value) { Witness(center); return handler.Wheel(center, value); }

		public bool ZoomGesture(Vector2 center, float value) { Witness(center); return handler.ZoomGesture(center, value); }

		public void PressUp() { handler.PressUp(); }

		public bool RightClick(Vector2 mouse) { Witness(mouse); return handler.RightClick(mouse); }
	}
}
