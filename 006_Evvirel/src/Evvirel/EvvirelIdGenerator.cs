/*
 * Derives a path-based identifier for each Inventor component occurrence and surface body met
 * while walking an assembly tree, and records it with the node's type in an EntityStorage under
 * the caller's item id. Two parallel stacks hold the path and node type of every node currently
 * open, so each new path can be built from its parent's. Callers push a node when they enter it
 * and pop it when they leave, in strict nesting order. Create returns the Inventor subclass, which
 * supplies the id lookup and the path rules.
 */
using System.Collections.Generic;
using Inventor;
using amazon.lib;
using ralveto.db;
using vim;
using vimexp;

namespace Evvirel
{
    public abstract class EvvirelIdGenerator
    {
        public sealed class InventorEvvirelIdGenerator : EvvirelIdGenerator
        {
            public InventorEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }

            /// <summary>
            /// Asks the occurrence for its reference key and has the active document's reference
            /// key manager turn the bytes into a string. Any failure is logged and yields an empty
            /// string rather than null.
            /// </summary>
            protected override string GetAuthoringToolId(HierarchyNodeType nodeType, Inventor.ComponentOccurrence co)
            {
                try
                {
                    byte[] byteComponentNameKey = new byte[2];
                    co.GetReferenceKey(ref byteComponentNameKey);
                    return Export.m_appSite.Application.ActiveDocument.ReferenceKeyManager.KeyToString(ref byteComponentNameKey);
                }
                catch (System.Exception ex)
                {
                    Log.Write("During GetAuthoringToolId exception ocurred: ", ex.ToString());
                }
                return string.Empty;
            }

            /// <summary>
            /// A path starts afresh when no parent is open or when this node or its parent is an
            /// Instance; otherwise it extends the parent's path. Without an id, a root path takes
            /// the occurrence name and a child path gets the segment "Entity".
            /// </summary>
            protected override EntityPath GetPath(Inventor.ComponentOccurrence component, HierarchyNodeType nodeType, string authoringToolId)
            {
                var parentPath = ParentPath;
                var parentNodeType = ParentNodeType;

                return (parentPath == null || nodeType == HierarchyNodeType.Instance || parentNodeType == HierarchyNodeType.Instance)
                    ? (null != authoringToolId
                        ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
                        : EntityPath.CreateFromName(component.Name))
                    : (null != authoringToolId
                        ? parentPath.AppendAuthoringToolId(authoringToolId)
                        : parentPath.AppendName("Entity"));
            }

            /// <summary>
            /// Same choice as the occurrence overload, but the fallback segment in both branches is
            /// the body's Type as text.
            /// </summary>
            protected override EntityPath GetPath(Inventor.SurfaceBody sbody, HierarchyNodeType nodeType, string authoringToolId)
            {
                var parentPath = ParentPath;
                var parentNodeType = ParentNodeType;

                return (parentPath == null || nodeType == HierarchyNodeType.Instance || parentNodeType == HierarchyNodeType.Instance)
                    ? (null != authoringToolId
                        ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
                        : EntityPath.CreateFromName(sbody.Type.ToString()))
                    : (null != authoringToolId
                        ? parentPath.AppendAuthoringToolId(authoringToolId)
                        : parentPath.AppendName(sbody.Type.ToString()));
            }
        }


        /// <summary>
        /// Both stacks are pushed and popped together, so they have the same depth and their tops
        /// describe the same parent node.
        /// </summary>
        private readonly EntityStorage _entityStorage;
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        protected enum ENodeType
        {
            Partition,
            Layer,
            Collection,
            Insert,
            Group,
            Composite,
            Geometry
        }


        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new InventorEvvirelIdGenerator(entityStorage);
        }

        /// <summary>
        /// Every occurrence is classified as a Group, whatever it contains.
        /// </summary>
        protected HierarchyNodeType GetNavisworksNodeType(ComponentOccurrence entity)
        {
            return HierarchyNodeType.Group;
        }

        /// <summary>
        /// Picks a new path or an extension of the parent's path only on whether a parent is open;
        /// the node type argument plays no part in the choice.
        /// </summary>
        protected EntityPath GetDefaultPath(ComponentOccurrence component, ENodeType nodeType, string authoringToolId)
        {
            var parentPath = ParentPath;
            var parentNodeType = ParentNodeType;

            return parentPath == null
                ? (null != authoringToolId
                    ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
                    : EntityPath.CreateFromName(component.Name))
                : (null != authoringToolId
                    ? parentPath.AppendAuthoringToolId(authoringToolId)
                    : parentPath.AppendName("Entity"));
        }

        /// <summary>
        /// Both return the top of their stack, or null and Unknown when no node is open, which the
        /// path rules read as "start a root path".
        /// </summary>
        protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;
        protected HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Unknown;


        /// <summary>
        /// The type comes first because the id lookup and the path rule both take it; the params
        /// are stored before the push, so the stored path is the node's own and it becomes the
        /// parent for everything pushed until the matching PopPathItem.
        /// </summary>
        public void PushPathItemFor(int itemId, ComponentOccurrence co)
        {
            var type = GetNavisworksNodeType(co);
            var id = GetAuthoringToolId(type, co);
            var path = GetPath(co, type, id);
            _entityStorage.StoreEvvirelParams(itemId, type, id, path);

            _nodeTypePath.Push(type);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// Bodies are Geometry with no authoring-tool id, so their path comes from the body type. A
        /// storage failure is swallowed and the node is still pushed, so the caller's later
        /// PopPathItem stays paired.
        /// </summary>
        public void PushPathItemFor(int itemId, Inventor.SurfaceBody sbody)
        {
            var type = HierarchyNodeType.Geometry;
            var path = GetPath(sbody, type, null);

            try
            {
                _entityStorage.StoreEvvirelParams(itemId, type, null, path);
            }
            catch (System.Exception)
            {
            }


            _nodeTypePath.Push(type);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// Removes the innermost node from both stacks; with nothing pushed, Stack.Pop throws
        /// InvalidOperationException.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, Inventor.ComponentOccurrence entity);
        protected abstract EntityPath GetPath(Inventor.ComponentOccurrence entity, HierarchyNodeType nodeType, string authoringToolId);
        protected abstract EntityPath GetPath(Inventor.SurfaceBody sbody, HierarchyNodeType nodeType, string authoringToolId);

    }

}
