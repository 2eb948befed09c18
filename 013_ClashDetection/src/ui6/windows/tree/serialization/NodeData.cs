using System.Collections.Generic;

namespace ui6.windows.tree.serialization
{
	/// <summary>
	/// One node of a saved layout (JSON): its size, layout, visibility, window and children.
	/// </summary>
	public struct NodeData
	{
		public List<NodeData> children;
		public int sizeX;
		public int sizeY;
		public NodeLayout layout;
		public bool visible;
		public WindowId windowId;
		public bool isBorder;
	}

	/// <summary>
	/// A saved layout with the version of its shape.
	/// </summary>
	public struct LayoutData
	{
		public int version;
		public NodeData rootNodeData;
	}
}
