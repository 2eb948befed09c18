/*
 * Returns the issue marker whose markup lies under the given mouse position.
 */
using UnityEngine;

namespace markup
{
	public interface IHasClickableIssueMarkups
	{
		MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse);
	}
}
