/*
 * Holds the optional mesh id, skin id and count for an exported mesh, and a mesh paired with its
 * instance and element ids.
 */
using Autodesk.Revit.DB;
using amazon.lib;
using vimexp;
using vim;

namespace RevitToBeldelin
{
	internal class MeshInfo
	{
		internal int? MeshId { get; set; }
		internal int? SkinId { get; set; }
		public int? MeshCount { get; set; }
	}

	internal class MeshSource
	{
		internal MeshComponent Mesh { get; set; }
		internal ElementId InstId { get; set; }
		internal ElementId ElemId { get; set; }
	}
}
