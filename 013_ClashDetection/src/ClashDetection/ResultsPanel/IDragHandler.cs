/*
 * Receives drag positions as Vector2 and a drag-finish notice.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public interface IDragHandler
	{
		void						DragHandle					( Vector2 pos );
		void						DragFinishHandle			( );
	}
}
