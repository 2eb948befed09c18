/*
 * Converts points between screen and markup-local space, and local deltas to screen.
 */
using UnityEngine;

namespace markup
{
	public interface IMarkupMouseTransformer
	{
		Vector2 TransformPointToLocal(Vector2 pos);

		Vector2 TransformLocalDeltaToScreen(Vector2 pos);

		Vector2 TransformLocalPointToScreen(Vector2 pos);
	}
}
