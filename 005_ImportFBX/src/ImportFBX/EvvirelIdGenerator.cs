/*
 * Records identity paths for imported hierarchy items. Each PushPathItemFor call stores an item's
 * node type, id string and EntityPath in the shared EntityStorage, then pushes the type and path
 * onto two parallel stacks, so both stacks grow together. Mesh nodes are keyed by their scene node
 * name, while levels are keyed only by a given level name and carry no id. Create always returns
 * the BentleyEvvirelIdGenerator subclass, which adds nothing to the base.
 */
using ralveto.db;
using vim;
using vimexp;

namespace ImportFBX
{
    public abstract class EvvirelIdGenerator
    {
        private readonly EntityStorage _entityStorage;
        private readonly System.Collections.Generic.Stack<EntityPath> _evvirelIdPath = new System.Collections.Generic.Stack<EntityPath>();
        private readonly System.Collections.Generic.Stack<HierarchyNodeType> _nodeTypePath = new System.Collections.Generic.Stack<HierarchyNodeType>();

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        /// <summary>
        /// Always returns the Bentley subclass, whatever storage is passed.
        /// </summary>
        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new BentleyEvvirelIdGenerator(entityStorage);
        }

        public void PushPathItemFor(int itemId, FbxWrapper.SceneNode modelItem)
        {
            var itemType = HierarchyNodeType.Mesh;
            // The node name is the id, so it stays the same in every import; a node without a
            // name gets the path of the name "FBXMesh".
            var evvirelId = modelItem.Name;
            var evvirelIdPath = evvirelId != null
                ? EntityPath.CreateFromAuthoringToolId(evvirelId)
                : EntityPath.CreateFromName("FBXMesh");

            _entityStorage.StoreEvvirelParams(itemId, itemType, evvirelId, evvirelIdPath);

            _nodeTypePath.Push(itemType);
            _evvirelIdPath.Push(evvirelIdPath);
        }

        public void PushPathItemFor(int itemId, string level_name)
        {
            var itemType = HierarchyNodeType.Level;
            // A level has no authoring-tool id, so null is stored and its path comes from the
            // level name alone.
            var evvirelId = (string)null;
            var evvirelIdPath = EntityPath.CreateFromName(level_name);

            _entityStorage.StoreEvvirelParams(itemId, itemType, evvirelId, evvirelIdPath);

            _nodeTypePath.Push(itemType);
            _evvirelIdPath.Push(evvirelIdPath);
        }

    }


    public sealed class BentleyEvvirelIdGenerator : EvvirelIdGenerator
    {
        public BentleyEvvirelIdGenerator(EntityStorage entityStorage)
            : base(entityStorage)
        {
        }
    }

}
