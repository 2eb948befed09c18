/*
 * Builds a hierarchical path and authoring-tool id for each exported entity and stores them per
 * item in an entity storage. Callers walk the hierarchy with paired PushPathItemFor and
 * PopPathItem calls. Each push classifies the entity, asks the concrete subclass for an id and a
 * path, stores the three values, and pushes the type and path onto two parallel stacks. The tops
 * of those stacks are the parent context that the next GetPath call sees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using vim;
using ralveto;
using ralveto.db;

namespace Evvirel
{
    public abstract class EvvirelIdGenerator
    {
        /// <summary>
        /// Receives one StoreEvvirelParams call per PushPathItemFor.
        /// </summary>
        private readonly vimexp.EntityStorage _entityStorage;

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

        // params
        protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, object entity);
        /// <summary>
        /// Implementations can read ParentPath and ParentNodeType, which still describe the
        /// enclosing item because the new item is pushed only after this returns.
        /// </summary>
        protected abstract EntityPath GetPath(object entity, HierarchyNodeType nodeType, string authoringToolId);

        // automatically managed
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        /// <summary>
        /// Kept in step with _evvirelIdPath: each push and pop touches both stacks, so equal depths
        /// mean index-aligned entries.
        /// </summary>
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        protected EvvirelIdGenerator(vimexp.EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        /// <summary>
        /// Returns the ArchiCAD variant whatever the storage holds.
        /// </summary>
        public static EvvirelIdGenerator Create(vimexp.EntityStorage entityStorage)
        {
            return new ArchiCadEvvirelIdGenerator(entityStorage);
        }

        /// <summary>
        /// A string entity is classed as Object and anything else as Model, so arrays of properties
        /// count as Model nodes.
        /// </summary>
        protected HierarchyNodeType GetNavisworksNodeType(object entity)
        {
            if (entity is String)
                return HierarchyNodeType.Object;
            else return HierarchyNodeType.Model;
        }

        protected string GetRevitElementId(object entity)
        {
            return String.Empty;
        }

        protected EntityPath GetDefaultPath(object entity, ENodeType nodeType, string authoringToolId)
        {
            var pathPath = ParentPath;
            var pathType = ParentNodeType;

            return null;
        }


        /// <summary>
        /// Null when nothing has been pushed, which GetPath treats as a root.
        /// </summary>
        protected EntityPath ParentPath
        {
            get
            {
                return _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;
            }
        }

        /// <summary>
        /// Falls back to Partition on an empty stack, so a root item never sees Object as its
        /// parent type.
        /// </summary>
        protected HierarchyNodeType ParentNodeType
        {
            get
            {
                return _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Partition;
            }
        }

        /// <summary>
        /// Callers must pair each call with one later PopPathItem, or later items inherit the wrong
        /// parent.
        /// </summary>
        public void PushPathItemFor(int itemId, object entity)
        {
            var navisType = GetNavisworksNodeType(entity);
            var authoringToolId = GetAuthoringToolId(navisType, entity);
            var path = GetPath(entity, navisType, authoringToolId);

            // Storage is written before the push, so it records the item with its final path.
            _entityStorage.StoreEvvirelParams(itemId, navisType, authoringToolId, path);

            _nodeTypePath.Push(navisType);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// Popping more often than pushing throws InvalidOperationException from Stack.Pop.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        /// <summary>
        /// Reads ids from flat key/value arrays and builds paths relative to the parent.
        /// </summary>
        public sealed class ArchiCadEvvirelIdGenerator : EvvirelIdGenerator
        {
            public ArchiCadEvvirelIdGenerator(vimexp.EntityStorage entityStorage) : base(entityStorage)
            {
            }

            /// <summary>
            /// Returns null for strings, the value stored under the key "Id" in arrays (null if
            /// absent), and an empty string for other types.
            /// </summary>
            protected override string GetAuthoringToolId(HierarchyNodeType nodeType, object entity)
            {
                if (entity is String)
                    return null;

                if (entity is Array)
                {
                    var ind = (entity as Array);

                    // Entries are read in pairs (key at 2i, value at 2i+1); with an odd length the
                    // last element is skipped by the integer division.
                    for (int i = 0; i < ind.Length / 2; i++)
                    {
                        // A key such as "<Type>Id" splits into "", "Type", "Id", giving the key
                        // "Id"; a key without exactly one bracket pair is used as is.
                        var type = ((string)ind.GetValue(i * 2)).Split(new char[] { '<', '>' });
                        var key = type.Length == 3 ? type[2] : (string)ind.GetValue(i * 2);

                        var value = (string)ind.GetValue(i * 2 + 1);

                        if (key == "Id")
                            return value;
                    }
                    return null;
                }
                // Empty is not null, so GetPath builds the path from an empty id, not from the
                // name "Entity".
                return String.Empty;
            }

            /// <summary>
            /// Restarts the path at the root when there is no parent, or when the new node or its
            /// parent is an Object; otherwise it extends the parent path.
            /// </summary>
            protected override EntityPath GetPath(object entity, HierarchyNodeType nodeType, string authoringToolId)
            {
                var pathPath = ParentPath;
                var pathType = ParentNodeType;

                EntityPath path;
                // Object nodes never chain: an Object child of a Model gets a fresh path, and so
                // does any child of an Object.
                if (ParentPath == null ||
                    nodeType == HierarchyNodeType.Object ||
                    pathType == HierarchyNodeType.Object)
                {
                    // A null id gives the fixed name "Entity"; any non-null id, including an empty
                    // one, is used as the path element.
                    path = authoringToolId != null ?
                        EntityPath.CreateFromAuthoringToolId(authoringToolId) :
                        EntityPath.CreateFromName("Entity");
                }
                else
                {

                    path = authoringToolId != null ?
                        ParentPath.AppendAuthoringToolId(authoringToolId) :
                        ParentPath.AppendName("Entity");
                }
                return path;
            }
        }
    }

}
