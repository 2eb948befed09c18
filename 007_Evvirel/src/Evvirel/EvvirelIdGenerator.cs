using System.Collections.Generic;
using vim;
using HierarchyNodeType = ralveto.db.HierarchyNodeType;

namespace Evvirel
{
    /// <summary>
    /// Gives each exported entity its Evvirel id path, mirroring the export hierarchy as a stack:
    /// storeys, then Vectorworks objects (id path from their uuid, which switchback sends back as the
    /// authoring tool id), then their meshes (named under the object). Every Push is matched by one
    /// PopPathItem.
    /// </summary>
    public class EvvirelIdGenerator
    {
        private readonly vimexp.EntityStorage _entityStorage;
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        protected EvvirelIdGenerator(vimexp.EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(vimexp.EntityStorage entityStorage)
        {
            return new EvvirelIdGenerator(entityStorage);
        }

        protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

        /// <summary>
        /// Vectorworks object types: 11 group, 15 symbol instance, 16 symbol definition.
        /// </summary>
        public static HierarchyNodeType GetNodeType(HYR hyr)
        {
            switch (hyr.wType)
            {
                case 11: return HierarchyNodeType.Group;
                case 15: return HierarchyNodeType.Insert;
                case 16: return HierarchyNodeType.Composite;
                default: return HierarchyNodeType.Object;
            }
        }

        public void PushPathItemFor(int itemId, string story)
        {
            Push(itemId, HierarchyNodeType.Level, null, EntityPath.CreateFromName(story));
        }

        public void PushPathItemFor(int itemId, HYR hyr)
        {
            string authoringToolId = string.IsNullOrEmpty(hyr.uuid) ? null : hyr.uuid;
            var path = authoringToolId != null
                ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
                : (ParentPath?.AppendName(hyr.name) ?? EntityPath.CreateFromName(hyr.name));
            Push(itemId, GetNodeType(hyr), authoringToolId, path);
        }

        public void PushPathItemFor(int itemId, Dictionary<string, string> props)
        {
            string name = props.TryGetValue("name", out var n) ? n : "Mesh";
            Push(itemId, HierarchyNodeType.Mesh, null,
                ParentPath?.AppendName(name) ?? EntityPath.CreateFromName(name));
        }

        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        private void Push(int itemId, HierarchyNodeType nodeType, string authoringToolId, EntityPath path)
        {
            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }
    }
}
