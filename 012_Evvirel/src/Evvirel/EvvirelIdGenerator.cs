/*
 * Builds the entity path for each node of the export hierarchy and stores it in EntityStorage.
 * Parallel stacks of paths and node types track the current ancestry, so a node's path can depend
 * on its parent. Each PushPathItemFor must be matched by PopPathItem when the exporter leaves that
 * node. Create returns the Rhino version, which uses the object's Id GUID as the authoring tool
 * id.
 */
using vimexp;
using ralveto.db;
using System.Collections.Generic;
using vim;
using Rhino;
using Rhino.DocObjects;

namespace Evvirel
{
	using ralveto;
	using HierarchyNodeType = ralveto.db.HierarchyNodeType;

	public abstract class EvvirelIdGenerator
	{
		protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, RhinoObject rhinoObject);
		protected abstract EntityPath GetPath(RhinoObject rhinoObject, HierarchyNodeType nodeType, string authoringToolId);

		protected enum ENodeType
		{
			Partition = 0,
			Layer,
			Collection,
			Insert,
			Group,
			Composite,
			Geometry,
		}
		private readonly EntityStorage _entityStorage;
		protected EvvirelIdGenerator(EntityStorage entityStorage)
		{
			_entityStorage = entityStorage;
		}

		public static EvvirelIdGenerator Create(EntityStorage entityStorage)
		{
			return new RhinoEvvirelIdGenerator(entityStorage);
		}

		public sealed class RhinoEvvirelIdGenerator : EvvirelIdGenerator
		{
			public RhinoEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
			{
			}

			protected override string GetAuthoringToolId(HierarchyNodeType nodeType, RhinoObject rhinoObject)
			{
				return rhinoObject.Id.ToString();
			}

			/// <summary>
			/// The authoring id is preferred when present. Without one, the object's name is used
			/// only at the root or for or under a collection; otherwise the fixed name RhinoObject
			/// is used.
			/// </summary>
			protected override EntityPath GetPath(RhinoObject rhinoObject, HierarchyNodeType nodeType, string authoringToolId)
			{
				var parentPath = ParentPath;
				var parentNodeType = ParentNodeType;
				if (parentPath == null || nodeType == HierarchyNodeType.Collection || parentNodeType == HierarchyNodeType.Collection)
					return authoringToolId != null
						? EntityPath.CreateFromAuthoringToolId(authoringToolId)
						: CreateEntityPathFromName(rhinoObject);
				return authoringToolId != null
					? EntityPath.CreateFromAuthoringToolId(authoringToolId)
					: EntityPath.CreateFromName("RhinoObject");
			}

			public EntityPath CreateEntityPathFromName(RhinoObject rhinoObject)
			{
				return EntityPath.CreateFromName(string.IsNullOrEmpty(rhinoObject.Name) ? "RhinoObject" : rhinoObject.Name);
			}
		}

		/// <summary>
		/// An int is a layer index and maps to Collection, an InstanceObject maps to Insert, and
		/// anything else maps to Mesh.
		/// </summary>
		protected HierarchyNodeType GetHierarchyNodeTypeType(object o)
		{
			if (o is int i)
			{
				return HierarchyNodeType.Collection;
			}
			if (o is InstanceObject)
			{
				return HierarchyNodeType.Insert;
			}

			return HierarchyNodeType.Mesh;
		}

		protected string GetRevitElementId()
		{
			return string.Empty;
		}

		protected string GetNavisworksGuid()
		{
			return string.Empty;
		}

		protected EntityPath GetDefaultPath()
		{
			var parentPath = ParentPath;
			var parentNodeType = ParentNodeType;
			return null;
		}

		private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
		private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

		/// <summary>
		/// ParentPath is null at the root, and ParentNodeType falls back to Layer when the stack is
		/// empty.
		/// </summary>
		protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

		protected HierarchyNodeType ParentNodeType =>
			_nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Layer;

		/// <summary>
		/// Stores a Collection node named after the layer, with no authoring id; layerIdx must be
		/// valid in the active document's layer table.
		/// </summary>
		public void PushPathItemFor(int itemId, int layerIdx)
		{
			var naodeType = HierarchyNodeType.Collection;
			var path = EntityPath.CreateFromName(RhinoDoc.ActiveDoc.Layers[layerIdx].Name);
			_entityStorage.StoreEvvirelParams(itemId, naodeType, null, path);
			_nodeTypePath.Push(naodeType);
			_evvirelIdPath.Push(path);
		}

		public void PushPathItemFor(int itemId, RhinoObject rhinoObject)
		{
			var nodeType = GetHierarchyNodeTypeType(rhinoObject);
			var authoringToolId = GetAuthoringToolId(nodeType, rhinoObject);
			// The path is computed before the push, so GetPath sees the enclosing node as its
			// parent.
			var path = GetPath(rhinoObject, nodeType, authoringToolId);
			_entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);
			_nodeTypePath.Push(nodeType);
			_evvirelIdPath.Push(path);
		}

		/// <summary>
		/// Both stacks are popped together so they keep the same depth; popping an empty Stack
		/// throws InvalidOperationException.
		/// </summary>
		public void PopPathItem()
		{
			_nodeTypePath.Pop();
			_evvirelIdPath.Pop();
		}

		/// <summary>
		/// The authoring id is written only when it is non-null; the serialized path and its Hash
		/// are always written.
		/// </summary>
		private void Store(int itemId, string authoringToolId, vim.EntityPath path)
		{
			if (authoringToolId != null)
			{
				var d_attrib2 = ralveto.db.EntityAttributes.EvvirelAuthoringToolIdAttrib;
				_entityStorage.AddAttribute(itemId, d_attrib2, authoringToolId);
			}

			var epath_attrib = ralveto.db.EntityAttributes.EntityPathAttrib;
			var epath_bytes = vim.EntityPath.SerializeToBytes(path);
			_entityStorage.AddAttribute(itemId, epath_attrib, epath_bytes);
			var evvirel_id_attr = ralveto.db.EntityAttributes.EvvirelIdAttrib;
			_entityStorage.AddAttribute(itemId, evvirel_id_attr, path.Hash);
		}
	}
}
