using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using ralveto.db;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// Builds the entity paths of an AutoCAD export: a layer's path is its name, an entity's path adds its
    /// handle (the authoring tool id switchback finds it by) to its layer's. Each Push is matched by one
    /// PopPathItem.
    /// </summary>
    public class EvvirelIdGenerator
    {
        private readonly EntityStorage _entityStorage;
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new EvvirelIdGenerator(entityStorage);
        }

        EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

        void Push(int itemId, HierarchyNodeType type, string authoringToolId, EntityPath path)
        {
            _entityStorage.StoreEvvirelParams(itemId, type, authoringToolId, path);
            _evvirelIdPath.Push(path);
        }

        public void PushPathItemFor(int itemId, LayerTableRecord layer)
        {
            Push(itemId, HierarchyNodeType.Layer, null, ParentPath == null ? Utils.CreateEntityPathFromName(layer) : ParentPath.AppendName(layer.Name));
        }

        public void PushPathItemFor(int itemId, Entity entity)
        {
            var id = entity.Handle.ToString();
            Push(itemId, HierarchyNodeType.Geometry, id, ParentPath == null ? EntityPath.CreateFromAuthoringToolId(id) : ParentPath.AppendAuthoringToolId(id));
        }

        public void PopPathItem()
        {
            _evvirelIdPath.Pop();
        }
    }
}
