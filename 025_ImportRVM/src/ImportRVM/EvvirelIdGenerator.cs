/*
 * Builds a hierarchy path for each entity that the RVM import opens and stores it with the
 * entity's node type. PushPathItemFor maps the action to a node type and asks the subclass for an
 * authoring-tool id. It turns that id into an EntityPath, records it in the entity storage, then
 * pushes the type and the path onto two stacks. The RVM subclass builds the id from Scene's static
 * group stack and RVMEntityExport's static current group name, so that name must be set before
 * this is called.
 */
using System.Collections.Generic;
using System.Linq;
using LitJson;
using ralveto.db;
using vim;

namespace ImportRVM
{
  /// <summary>
  /// Kinds of entity being opened; Scene passes biginGroup for plain groups and CObject for groups
  /// flagged as geometry.
  /// </summary>
  public enum ActionType
  {
    beginFile,
    beginModel,
    biginGroup,
    CObject,
    Geometry,
  }
    public abstract class EvvirelIdGenerator
    {
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        private readonly vimexp.EntityStorage _entityStorage;

        protected EvvirelIdGenerator(vimexp.EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(vimexp.EntityStorage entityStorage)

        {
            return new RVMEvvirelIdGenerator(entityStorage);
        }

        protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, ActionType actionType);

        /// <summary>
        /// beginModel and biginGroup give Group; CObject, Geometry and beginFile all fall through
        /// to Geometry.
        /// </summary>
        protected HierarchyNodeType GetNavisworksNodeType(ActionType actionType)
        {
            switch (actionType)
            {
                case ActionType.beginModel:
                    return HierarchyNodeType.Group;
                case ActionType.biginGroup:
                    return HierarchyNodeType.Group;
                case ActionType.CObject:
                    return HierarchyNodeType.Geometry;
                default:
                    return HierarchyNodeType.Geometry;
            }
        }

        /// <summary>
        /// evvirelId is always default here, so the result comes from the authoring-tool id when
        /// one is given, and from the name "Entity" otherwise.
        /// </summary>
        protected EntityPath GetDefaultPath(string node_name, HierarchyNodeType nodeType, string authoringToolId)
        {
            var evvirelId = default(EntityPath);
            var token = evvirelId == default(EntityPath) && authoringToolId != null
              ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
              : evvirelId == default(EntityPath)
                ? EntityPath.CreateFromName("Entity")
                : authoringToolId != null
                  ? evvirelId.AppendAuthoringToolId(authoringToolId)
                  : evvirelId.AppendName(node_name);
            return token;
        }


        public void PushPathItemFor(int itemId, ActionType actionType)
        {
            var nodeType = GetNavisworksNodeType(actionType);

            string authoringToolId = GetAuthoringToolId(nodeType, actionType);

            var newEvvirelId = GetDefaultPath(RVMEntityExport.current_group_name, nodeType, authoringToolId);

            _entityStorage.StoreEvvirelParams(itemId, nodeType, null, newEvvirelId);

            _nodeTypePath.Push(nodeType);

            _evvirelIdPath.Push(newEvvirelId);
        }

        public sealed class RVMEvvirelIdGenerator : EvvirelIdGenerator
        {
            public RVMEvvirelIdGenerator(vimexp.EntityStorage entityStorage) : base(entityStorage)
            {
            }

            /// <summary>
            /// For a group, the keys of group_stack are joined outermost first, because Reverse
            /// undoes the stack's top-first order. The stack holds only ancestors, since Scene
            /// pushes the group after this runs. Example: outer "/SITE", inner "ZONE1" and current
            /// name "PIPE" give "/SITEZONE1/PIPE"; a CObject named "PIPE" gives just "/PIPE".
            /// </summary>
            protected override string GetAuthoringToolId(HierarchyNodeType nodeType, ActionType actionType)
            {
                var fullAuthToolId = "";
                if (actionType == ActionType.biginGroup)
                {
                    foreach (var item in Scene.group_stack.Reverse())
                    {
                        fullAuthToolId += item.Key;
                    }
                }

                return RVMEntityExport.current_group_name.StartsWith("/")
                  ? fullAuthToolId + RVMEntityExport.current_group_name
                  : fullAuthToolId + "/" + RVMEntityExport.current_group_name;
            }
        }
    }
}
