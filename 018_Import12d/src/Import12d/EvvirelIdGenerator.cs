/*
 * Builds hierarchical entity paths for the 12d scene tree as it is walked depth-first.
 * PushPathItemFor maps the 12d element type to a node type and asks the subclass for a path. It
 * then stores the item's parameters in the EntityStorage and pushes both the node type and the
 * path. PopPathItem must be called once for each push, which keeps the two stacks in step. The 12d
 * subclass prefers an authoring tool id; failing that it appends the name to the current parent
 * path, or it starts a new path from the name alone.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using ralveto.db;
using vim;
using vimexp;

namespace Import12d
{
    public abstract class EvvirelIdGenerator
    {
        /// <summary>
        /// Parallel stacks: entries at the same depth belong to the same open item.
        /// </summary>
        readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();
        readonly EntityStorage _entityStorage;

        /// <summary>
        /// Gives the node type of the innermost open item, or Project at the root, where nothing
        /// has been pushed.
        /// </summary>
        protected HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Project;

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new EvvirelIdGenerator12d(entityStorage);
        }

        public void PushPathItemFor(int itemId, string authoringToolId, XML12d_ElementType element_type, string name)
        {
            // Model maps to Folder, Primitive and StringSuper map to Object, and Geometry maps to
            // Geometry; Folder also covers any other value.
            HierarchyNodeType node_type = HierarchyNodeType.Folder;
            switch (element_type)
            {
                case XML12d_ElementType.Model:
                    node_type = HierarchyNodeType.Folder;
                    break;
                case XML12d_ElementType.Primitive:
                    node_type = HierarchyNodeType.Object;
                    break;
                case XML12d_ElementType.StringSuper:
                    node_type = HierarchyNodeType.Object;
                    break;
                case XML12d_ElementType.Geometry:
                    node_type = HierarchyNodeType.Geometry;
                    break;
            }

            // The path is computed before this item is pushed, so ParentPath still refers to the
            // enclosing item.
            var nodeId = GetPath(node_type, authoringToolId, name);
            _entityStorage.StoreEvvirelParams(itemId, node_type, authoringToolId, nodeId);

            _nodeTypePath.Push(node_type);
            _evvirelIdPath.Push(nodeId);
        }

        protected abstract EntityPath GetPath(HierarchyNodeType nodeType, string authoringToolId, string name);

        /// <summary>
        /// Pops both stacks; calling it with nothing pushed throws InvalidOperationException from
        /// Stack.Pop.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        public sealed class EvvirelIdGenerator12d : EvvirelIdGenerator
        {
            /// <summary>
            /// Gives the path of the innermost open item, or null at the root.
            /// </summary>
            EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

            public EvvirelIdGenerator12d(EntityStorage entityStorage) : base(entityStorage)
            {
            }

            /// <summary>
            /// Example: inside a model whose path came from the name M, a child named S with no
            /// tool id gets M's path with S appended. When a tool id is present, the parent path is
            /// ignored.
            /// </summary>
            protected override EntityPath GetPath(HierarchyNodeType nodeType, string authoringToolId, string sName)
            {
                if (authoringToolId != null)
                {
                    return EntityPath.CreateFromAuthoringToolId(authoringToolId);
                }
                if (ParentPath != null)
                {
                    return ParentPath.AppendName(sName);
                }
                return EntityPath.CreateFromName(sName);
            }
        }
    }
}
