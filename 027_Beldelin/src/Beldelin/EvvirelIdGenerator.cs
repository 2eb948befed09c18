/*
 * Builds a hierarchical EntityPath for each exported entity as the exporter walks the SketchUp
 * node tree, and records that path with the node type and id text in the EntityStorage. Two
 * parallel stacks hold the paths and node types of the current ancestors. ParentPath and
 * ParentNodeType read the tops of those stacks. Every PushPathItemFor must therefore be matched by
 * one PopPathItem, in reverse order. Create always returns the nested SketchUp subclass, and that
 * subclass decides when a child path continues its parent's path.
 */
using System.Collections.Generic;
using ralveto.db;
using vim;
using vimexp;

namespace Beldelin
{
    public abstract class EvvirelIdGenerator
    {
        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new SketchUpEvvirelIdGenerator(entityStorage);
        }

        public sealed class SketchUpEvvirelIdGenerator : EvvirelIdGenerator
        {
            public SketchUpEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
            {
            }

            /// <summary>
            /// Gives the entity id as text, for example entityID 42 becomes "42".
            /// </summary>
            protected override string GetAuthoringToolId(HierarchyNodeType nodeType, SKP_H skp)
            {
                return skp.entityID.ToString();
            }

            /// <summary>
            /// A new root path is started when there is no parent, when the node is an Instance, or
            /// when the parent is an Instance. In every other case the id is appended to the
            /// parent's path. For example, Group 5 inside Group 3 gets Group 3's path plus "5".
            /// Instance 7 gets a path of "7" alone, and so does a Group 9 placed directly inside
            /// that instance.
            /// </summary>
            protected override EntityPath GetPath(SKP_H skp, HierarchyNodeType nodeType, string authoringToolId)
            {
                EntityPath skpParentPath = ParentPath;

                HierarchyNodeType skpParentNodeType = ParentNodeType;

                EntityPath evvirelPath;

                if (skpParentPath == null ||
                    nodeType == HierarchyNodeType.Instance ||
                    skpParentNodeType == HierarchyNodeType.Instance)
                {
                    // The "Entity" name is used only when a caller passes a null id.
                    // PushPathItemFor always passes a ToString result here.
                    evvirelPath = authoringToolId != null ?
                        EntityPath.CreateFromAuthoringToolId(authoringToolId) :
                        EntityPath.CreateFromName("Entity");
                }
                else
                {
                    evvirelPath = authoringToolId != null ?
                        skpParentPath.AppendAuthoringToolId(authoringToolId) :
                        skpParentPath.AppendName("Entity");
                }

                return evvirelPath;
            }
        }

        /// <summary>
        /// Receives the parameters stored for each item in PushPathItemFor.
        /// </summary>
        private readonly EntityStorage _entityStorage;
        protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, SKP_H skp);
        protected abstract EntityPath GetPath(SKP_H skp, HierarchyNodeType nodeType, string authoringToolId);
        /// <summary>
        /// Pushed and popped together with _nodeTypePath, so both stacks always have the same
        /// depth.
        /// </summary>
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();
        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }
      
        /// <summary>
        /// Differs from the SketchUp GetPath in two ways: it has no Instance rule, and a root
        /// without an id is named after the entity rather than "Entity".
        /// </summary>
        protected EntityPath GetDefaultPath(SKP_H entity, HierarchyNodeType nodeType, string authoringToolId)
        {
            EntityPath parentPath = ParentPath;

            HierarchyNodeType parentNode = ParentNodeType;

            EntityPath path = null;

            if (parentPath == null)
            {
                path = authoringToolId != null ?
                    EntityPath.CreateFromAuthoringToolId(authoringToolId) :
                    EntityPath.CreateFromName(entity.name);
            }
            else
            {
                path = authoringToolId != null ?
                    parentPath.AppendAuthoringToolId(authoringToolId) :
                    parentPath.AppendName("Entity");
            }

            return path;
        }

        /// <summary>
        /// Null at the top level; path builders take null to mean they should start a root path.
        /// </summary>
        protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

        /// <summary>
        /// Project when the stack is empty, so a top-level node is never treated as being inside an
        /// Instance.
        /// </summary>
        protected HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Project;

        public void PushPathItemFor(int itemId, SKP_H skp)
        {
            HierarchyNodeType nodeType = skp.type;
            string authoringToolId = skp.entityID.ToString();
            // The path is computed before the push, so ParentPath still refers to the enclosing
            // entity and not to this one.
            EntityPath evvirelPath = GetPath(skp, nodeType, authoringToolId);
            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, evvirelPath);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(evvirelPath);
        }

        /// <summary>
        /// Popping more times than was pushed makes Stack.Pop throw InvalidOperationException.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }
    }
}
