/*
 * Recyclable selection line set by two endpoints, with alpha and color.
 */
using UnityEngine;

namespace markup
{
	public interface ISelectionLine : IRecyclable {
		void SetPosition(Vector2 p1, Vector2 p2);
		void SetAlpha(float a);
		void SetSelectionColor(Color col);
	}
}
