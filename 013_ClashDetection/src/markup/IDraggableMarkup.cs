/*
 * Draggable markup: finds a handle at a point, handles rotation handles, toggles selection and
 * handle visibility, saves position, drags handles or moves, and reacts to mouse up.
 */
using UnityEngine;

namespace markup
{
	public interface IDraggableMarkup : IDrawbleMarkup {
		bool Movable { get; }

		HandleData? GetHandleByPosition(Vector2 pos);

		bool IsRotationHandler(int handleIndx);
		void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative);

		void ToggleSelection(HandleData handle, bool state);
		void ToggleHandlesVisible(bool select);
		
		void SavePositionData();
		void DragHandle(Vector2 p1, Vector2 p2, int handle);
		void Move(Vector2 offset);
		void OnMouseUp();
		
	}
}
