/*
 * Tracks export state for one element: the flags chosen for the export, its entity ids and four
 * hierarchy nodes (level, category, family, type). It also keeps a stack of pushed node ids. The
 * constructor sets every node id to -1. PushNode pushes only ids other than -1, and SaveHierNodes
 * pops once for each node whose id is not -1, so pushes and saves must pair up for the stack to
 * stay balanced.
 */
using System.Collections.Generic;
using System;
using vim;

namespace vimexp
{
	public class ElementInfo
	{
		/// <summary>
		/// Element, Instance, Polygon and MirroredProp reuse the earlier bits, so Element and Elems
		/// are both 1; All is -1, which sets every bit.
		/// </summary>
		[Flags]
		public enum Flags
		{
			None = 0x0,

			Elems = 1 << 0,
			Inst = 1 << 1,
			Polymesh = 1 << 2,
			Light = 1 << 3,
			RPC = 1 << 4,

			dbgShowMessageBox = 1 << 5,

			AddMirroredProps = 1 << 6,

			// the Revit plug-in's names and its kinds of element
			Element = Elems,
			Instance = Inst,
			Polygon = Polymesh,
			MirroredProp = AddMirroredProps,
			Linked = 1 << 7,
			Category = 1 << 8,

			All = -1
		}

		public Flags info { get; }

		public int entityId;
		public int nodeInstanceId;
		public int parentEntityId;
		public Node nodes_level;
		public Node nodes_category;
		public Node nodes_family;
		public Node nodes_type;

		public struct Node
		{
			public int id;
			public int elementId;
			public bool needSave;
			public int? parent_id;

			/// <summary>
			/// Pops the shared stack when this node has a real id, undoing PushNode. When needSave
			/// is set, it closes the entity under parent_id (-1 when null) and then records node
			/// data for elementId and id.
			/// </summary>
			internal void Save(Scene scene, ElementInfo elementInfo)
			{
				if(id != -1)
				{
					elementInfo.nodes_stack.Pop();
				}

				if(needSave)
				{
					scene.DoneEntity(parent_id ?? -1);
					scene.AddNodeData(elementId, id);
				}
			}

			public override string ToString() => $"node:{id} elem:{elementId} new:{needSave}";
		}

		Stack<int> nodes_stack = new Stack<int>();
		public ElementInfo(Flags info)
		{
			this.info = info;
			nodes_level.id = nodes_category.id = nodes_family.id = nodes_type.id = -1;
			nodeInstanceId = -1;
			parentEntityId = -1;
		}

		/// <summary>
		/// Falls back to the parent when entityId is 0 or negative, e.g. entityId 0 with
		/// parentEntityId 12 gives 12.
		/// </summary>
		public int currentEntityId => entityId > 0 ? entityId : parentEntityId;

		public void SaveHierNodes(Scene scene)
		{
			// The order is type, family, category, level, the reverse of pushing from level down,
			// so each pop removes the id on top.
			nodes_type.Save(scene, this);
			nodes_family.Save(scene, this);
			nodes_category.Save(scene, this);
			nodes_level.Save(scene, this);
		}

		public void PushNode(Node node)
		{
			if(node.id != -1)
			{
				nodes_stack.Push(node.id);
			}
		}

		/// <summary>
		/// Gives -1 when no node is pushed.
		/// </summary>
		public int currentNodeId => nodes_stack.Count > 0 ? nodes_stack.Peek() : -1;

	}
}
