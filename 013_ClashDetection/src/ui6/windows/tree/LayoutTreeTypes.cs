using UnityEngine;

namespace ui6.windows.tree
{
	/// <summary>
	/// What the layout reports as it changes, for its debug log (LayoutLogger).
	/// </summary>
	public interface ILayoutLogger
	{
		void TrackNodeAdded(WindowsNode node);
		void TrackNodeRemoved(WindowsNode node);
		void TrackNodeContentChanged(WindowsNode node);
		void LogBorderDragDone(WindowsNode borderNode, WindowsNode changeSizeNode, Border changeSizeBorder, float oldSize, float newSize);
		void LogBeginSnapInsertDraggingWindow(WindowsNode oldNode);
		void LogEndSnapInsertDraggingWindow(WindowsNode node, Vector2 size);
		void LogShowNodeAPI(WindowsNode node, Vector2 size);
		void LogHideNodeAPI(WindowsNode node, Vector2 size);
		void LogAddNodeAPI(WindowsNode node, Vector2 size);
		void LogExpandNodeAPI(WindowsNode node, Vector2 oldSize, Vector2 newSize);
		void LogBeginRemoveNodeAPI(WindowsNode node);
		void LogEndRemoveNodeAPI();
		void LogLayoutStorageEvent(string eventName, string data);
	}

	/// <summary>
	/// The bar between two windows; vertical in a row, horizontal in a column.
	/// </summary>
	public class NodeBorderView : MonoBehaviour
	{
		public bool IsVertical { get; set; }
	}
}
