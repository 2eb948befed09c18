/*
 * Extends the exporter's element record with Revit mesh data, instance and link flags, and an
 * entity path that is fixed at construction.
 */
using Autodesk.Revit.DB;
using vimexp;
using amazon.lib;
using ralveto.db;
using vim;
using vim.Vimexp2;

namespace RevitToBeldelin
{
	class ElementInfo : vimexp.ElementInfo
	{
		internal RevitMeshData MeshData { get; set; } = new RevitMeshData();

		internal ElementInfo(Flags info, ElementId elementId, ElementInfo parentElemInfo = null, string name = null)
			: base(info)
		{
			Path = GetEntityPath(elementId, parentElemInfo, name);
		}

		internal int InstancesCount { get; set; } // when instance has no mesh, parent of instance

		internal ElementId NoMeshInstanceId { get; set; }

		internal Transform InstanceTransform { get; set; }

		internal static Transform ElementTransform { get { return null; } } // not needed, same matrix like instance transform
		internal EntityPath Path { get; }

		internal bool Proceeded { get; set; }

		internal bool RevitLinkInstance { get; set; }

		internal bool HasGeometry { get; set; }

		internal bool HasRpc { get; set; }

		internal bool InstanceExists { get; set; }

		/// <summary>
		/// False when MeshData is null.
		/// </summary>
		internal bool IsComposite { get { return (MeshData?.IsComposite ?? false); } }

		/// <summary>
		/// A non-empty name takes precedence over the id, and the id becomes "-1" when elementId is
		/// null. With no parent and no name, id 42 gives a path created from "42"; with a parent,
		/// the same value is appended to the parent's path.
		/// </summary>
		private static EntityPath GetEntityPath(ElementId elementId, ElementInfo parentElemInfo, string name)
		{
			var _authoringToolId = (elementId != null) ? elementId.IntegerValue.ToString() : "-1";
			if (parentElemInfo?.Path != null)
				if (!string.IsNullOrEmpty(name))
					return parentElemInfo.Path.AppendName(name);
				else
					return parentElemInfo.Path.AppendAuthoringToolId(_authoringToolId);
			else
				if (!string.IsNullOrEmpty(name))
				return EntityPath.CreateFromName(name);
			else
				return EntityPath.CreateFromAuthoringToolId(_authoringToolId);
		}
	}
}
