/*
 * Tracks the export entity hierarchy as two parallel stacks, one of entity paths and one of node
 * types, so that each new entity gets a path built from its parent's path. A caller pushes an item
 * when an entity starts and pops it when the entity ends. Each push records the item's node type,
 * authoring-tool id and path in EntityStorage under the item id. The Tekla subclass uses the model
 * object's GUID in IFC form as the authoring-tool id and appends it to the parent path. Pushes and
 * pops must be balanced, because the top of each stack is the parent for the next push.
 */
using System;
using System.Collections.Generic;
using amazon;
using vimexp;
using MI = Tekla.Structures.Model;

namespace Evvirel
{
    public abstract class EvvirelIdGenerator
    {
        /// <summary>
        /// Receives the per-item node type, id and path on every push; the same storage instance
        /// the entity exporter writes attributes to.
        /// </summary>
        private readonly EntityStorage _entityStorage;
        /// <summary>
        /// Kept in lockstep with _nodeTypePath: every push adds to both stacks and PopPathItem
        /// removes from both, so their tops always describe the same parent item.
        /// </summary>
        private readonly Stack<vim.EntityPath> _evvirelIdPath = new Stack<vim.EntityPath>();

        private readonly Stack<ralveto.db.HierarchyNodeType> _nodeTypePath =
            new Stack<ralveto.db.HierarchyNodeType>();

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        /// <summary>
        /// The only concrete generator here, so every caller gets the Tekla variant.
        /// </summary>
        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new TeklaEvvirelIdGenerator(entityStorage);
        }

        /// <summary>
        /// Assemblies become Group nodes and every other model object becomes a Geometry node; for
        /// example, a Beam maps to Geometry.
        /// </summary>
        protected ralveto.db.HierarchyNodeType GetNavisworksNodeType(MI.ModelObject mo)
        {
            if (mo is MI.Assembly)
            {
                return ralveto.db.HierarchyNodeType.Group;
            }
            return ralveto.db.HierarchyNodeType.Geometry;
        }


        protected abstract string GetAuthoringToolId(ralveto.db.HierarchyNodeType nodeType,
            MI.ModelObject modelObject);

        protected string GetRevitElementId()
        {
            return string.Empty;
        }

        protected string GetNavisworksGuid()
        {
            return string.Empty;
        }

        protected abstract vim.EntityPath GetPath(MI.ModelObject modelObject,
            ralveto.db.HierarchyNodeType nodeType, string authoringToolId);

        protected vim.EntityPath GetDefaultPath()
        {
            var pathItem = ParentPath;
            var parentNodeType = ParentNodeType;

            return null;
        }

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

        /// <summary>
        /// Null when nothing has been pushed, which GetPath treats as "this item is a root".
        /// </summary>
        protected vim.EntityPath ParentPath =>
            _evvirelIdPath.Count <= 0 ? null : _evvirelIdPath.Peek();

        /// <summary>
        /// Falls back to Partition on an empty stack, so a root item never looks as if it sits
        /// under a Layer.
        /// </summary>
        protected ralveto.db.HierarchyNodeType ParentNodeType =>
            _nodeTypePath.Count <= 0 ? ralveto.db.HierarchyNodeType.Partition : _nodeTypePath.Peek();

        /// <summary>
        /// Pushes a Collection node named after the type's full name, with no authoring-tool id;
        /// the path is created from the name alone and is not appended to the parent's path.
        /// </summary>
        public void PushPathItemFor(int itemId, Type vt) {
            ralveto.db.HierarchyNodeType nodeType = ralveto.db.HierarchyNodeType.Collection;
            vim.EntityPath path = vim.EntityPath.CreateFromName(vt.ToString());
            _entityStorage.StoreEvvirelParams(itemId, nodeType, null, path);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }
        /// <summary>
        /// Same as the Type overload, but the path is created from the given group name.
        /// </summary>
        public void PushPathItemFor(int itemId, string group_name) {
            ralveto.db.HierarchyNodeType nodeType = ralveto.db.HierarchyNodeType.Collection;
            vim.EntityPath path = vim.EntityPath.CreateFromName(group_name);
            _entityStorage.StoreEvvirelParams(itemId, nodeType, null, path);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// The node type is chosen first because both the id and the path depend on it; GetPath
        /// reads the parent before this item is pushed, so the parent is the enclosing entity.
        /// </summary>
        public void PushPathItemFor(int itemId, MI.ModelObject modelObject)
        {
            var nodeType = GetNavisworksNodeType(modelObject);
            var authoringToolId = GetAuthoringToolId(nodeType, modelObject);
            var path = GetPath(modelObject, nodeType, authoringToolId);
            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// Must match an earlier push; popping an empty Stack throws InvalidOperationException.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        public sealed class TeklaEvvirelIdGenerator : EvvirelIdGenerator
        {
            public TeklaEvvirelIdGenerator(EntityStorage entityStorage)
                : base(entityStorage)
            {
            }

            /// <summary>
            /// Ignores nodeType and converts the object's GUID to its IFC GUID string form.
            /// </summary>
            protected override string GetAuthoringToolId(ralveto.db.HierarchyNodeType nodeType,
                MI.ModelObject modelObject)
            {
                return IfcGuidConversion.ConvertToIfcGuid(modelObject.Identifier.GUID).value
                    .ToString();
            }

            /// <summary>
            /// Starts a fresh root path when there is no parent or when either this node or its
            /// parent is a Layer; otherwise it extends the parent. For example, after
            /// PushPathItemFor(id, "Beams"), a part's path is the "Beams" path with the part's IFC
            /// GUID appended.
            /// </summary>
            protected override vim.EntityPath GetPath(MI.ModelObject modelObject, ralveto.db.HierarchyNodeType nodeType,
                string authoringToolId)
            {
                var parentPath = ParentPath;
                var parentNodeType = ParentNodeType;

                var path = (parentPath == null ||
                    nodeType == ralveto.db.HierarchyNodeType.Layer ||
                    parentNodeType == ralveto.db.HierarchyNodeType.Layer)
                    ? authoringToolId != null
                        ? vim.EntityPath.CreateFromAuthoringToolId(authoringToolId)
                        : CreateEntityPathFromName(modelObject)
                    : authoringToolId != null
                        ? parentPath.AppendAuthoringToolId(authoringToolId)
                        : parentPath.AppendName("ModelObject");
                return path;
            }

            /// <summary>
            /// Ignores the object and always builds a path from the fixed name "ModelObject".
            /// </summary>
            public vim.EntityPath CreateEntityPathFromName(MI.ModelObject modelObject)
            {
                return vim.EntityPath.CreateFromName("ModelObject");
            }
        }
    }


}
