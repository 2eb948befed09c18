/*
 * Recyclable snap marker positioned at a single point.
 */
using UnityEngine;

namespace markup
{
	public interface ISnap : IRecyclable {
		void SetPosition(Vector2 p1);
	}
}
