// New in the build: written from its callers (the windows tree and its nodes, Panels3D) and the windows that implement it; WindowId from the windows' ids.
using UnityEngine;

namespace ui6.windows
{
	/// <summary>
	/// Which window a panel of the windows tree is (Panels3D finds the window's presenter by it;
	/// View3D is the 3D view itself).
	/// </summary>
	public enum WindowId
	{
		View3D,
		ObjectsTree,
		Properties,
		SelectionInspector,
		SearchSets,
		FindItems,
		Viewpoints,
		Rooms,
		ClashDetection,
		AppearanceProfiler,
		AppearanceTemplate,
		CameraShare,
	}

	/// <summary>
	/// A window that the 3D panels' windows tree lays out.
	/// </summary>
	public interface IPanel3D_UI
	{
		WindowId Id { get; }
		string DevTitle { get; }
		tree.WindowsNode Node { get; set; }
		RectTransform RectTransform { get; }
		Vector2 MinimumSize { get; }
		Vector2 PreferredSize { get; }
		void HandleNodeSizeChanged(Vector2 nodeEstimateSize);
		void ShowAffectedByDrag(bool willBeCollapsedByDrag);
	}
}
