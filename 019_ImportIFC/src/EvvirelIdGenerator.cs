using System.Collections.Generic;
using ralveto.db;
using vim;
using vimexp;

namespace ImportIFC {
  /// <summary>
  /// Tool to create Evvirel ids
  /// </summary>
  public abstract class EvvirelIdGenerator {
    /// <summary>
    /// Edit this method to fit other projects with different indentificators  
    /// </summary>
    /// <param name="nodeType"></param>
    /// <param name="authoringToolId"></param>
    /// <param name="sName">name - this parameter is used if there is no GlobalId inside, otherwise name is taken freom the GlobalId </param>
    /// <returns></returns>
    protected abstract EntityPath GetPath(HierarchyNodeType nodeType, string authoringToolId, string sName);

    //id that reproduct grouping in the document 
    private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();

    //nodetype that reproducr Evvirel objects structure
    private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();
    private readonly EntityStorage _entityStorage;

    protected EvvirelIdGenerator(EntityStorage entityStorage) {
      _entityStorage = entityStorage;
    }

    /// <summary>
    /// Always returns the IFC variant.
    /// </summary>
    public static EvvirelIdGenerator Create(EntityStorage entityStorage) {
      return new IFCEvvirelIdGenerator(entityStorage);
    }

    /// <summary>
    /// Generate nodeType, based on the ifc information
    /// </summary>
    /// <param name="sIfcType"></param>
    /// <param name="isGeometryExist"></param>
    /// <param name="isChildExist"></param>
    /// <returns></returns>
    protected HierarchyNodeType GetNavisworksNodeType(string sIfcType, bool isGeometryExist, bool isChildExist) {
      // Exact, case-sensitive match on IFC type names; any other spelling falls to default.
      switch (sIfcType) {
        case "IfcProject":
          return HierarchyNodeType.Project;
        case "IfcSite":
          // An IfcSite with geometry leaves the switch and is decided by whether it has children.
          if (!isGeometryExist) {
            return HierarchyNodeType.Model;
          }

          break;
        case "IfcBuilding":
          return HierarchyNodeType.Model;
        case "IfcBuildingStorey":
          return HierarchyNodeType.Level;
        case "IfcSpace":
          return HierarchyNodeType.Room;

        default:
          // Any other entity without geometry becomes a Model group; with geometry it is a Layer,
          // whether or not it has children.
          if (!isGeometryExist) {
            return HierarchyNodeType.Model;
          }

          return HierarchyNodeType.Layer;
      }

      return isChildExist ? HierarchyNodeType.Model : HierarchyNodeType.Layer;
    }

    /// <summary>
    /// Function id used when there is no more special information 
    /// </summary>
    /// <returns></returns>
    protected EntityPath GetDefaultPath(HierarchyNodeType nodeType, string authoringToolId) {
      // With no parent, the path starts from the id, or from the name "Entity" if there is no id.
      var currentParentEvvirelIdPath = ParentPath;
      var currentParentEvvirelIdNodeType = ParentNodeType;
      var path = ((currentParentEvvirelIdPath != null)
        ? (authoringToolId != null ? currentParentEvvirelIdPath.AppendAuthoringToolId(authoringToolId) : currentParentEvvirelIdPath.AppendName("Entity"))
        : (authoringToolId != null ? EntityPath.CreateFromAuthoringToolId(authoringToolId) : EntityPath.CreateFromName("Entity")));
      return path;
    }

    /// <summary>
    /// Get current path level path
    /// </summary>
    protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

    /// <summary>
    /// Return parent node type to use for children 
    /// </summary>
    protected HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Project;
    /// <summary>
    /// Get new path item and store information inside 
    /// </summary>
    /// <param name="itemId"></param>
    /// <param name="sGlobalId"></param>
    /// <param name="sIfcType"></param>
    /// <param name="sName"></param>
    /// <param name="isGeometryExist"></param>
    /// <param name="isChildExist"></param>
    public void PushPathItemFor(int itemId, string sGlobalId, string sIfcType, string sName, bool isGeometryExist, bool isChildExist) {
      // GetPath runs before the push, so ParentPath is still the enclosing item. Every push must
      // be matched by one PopPathItem once its children are done.
      var nodeType = GetNavisworksNodeType(sIfcType, isGeometryExist, isChildExist);
      var curent = GetPath(nodeType, sGlobalId, sName);
      _entityStorage.StoreEvvirelParams(itemId, nodeType, sGlobalId, curent);
      _nodeTypePath.Push(nodeType);
      _evvirelIdPath.Push(curent);
    }

    /// <summary>
    /// Get new path item and store information inside 
    /// </summary>
    /// <param name="itemId"></param>
    /// <param name="sName"></param>
    public void PushPathItemFor(int itemId, string sName) {
      // For items without a GlobalId: always a Model node, named under the current parent.
      var nodeType = HierarchyNodeType.Model;
      string globalId = null;
      var current = GetPath(nodeType, globalId, sName);
      _entityStorage.StoreEvvirelParams(itemId, nodeType, globalId, current);
      _nodeTypePath.Push(nodeType);
      _evvirelIdPath.Push(current);
    }

    /// <summary>
    /// Remove last path item from stack
    /// </summary>
    public void PopPathItem() {
      // Both stacks are popped together so they keep the same depth; popping with nothing pushed
      // throws InvalidOperationException.
      _nodeTypePath.Pop();
      _evvirelIdPath.Pop();
    }


    /// <summary>
    /// IFC logic is stored here 
    /// </summary>
    public sealed class IFCEvvirelIdGenerator : EvvirelIdGenerator {
      public IFCEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }

      protected override EntityPath GetPath(HierarchyNodeType nodeType, string authoringToolId, string sName) {
        // A GlobalId gives a path of its own that ignores the parent; without one, the name nests
        // under the parent, or starts a new path at top level.
        var path = (authoringToolId != null
          ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
          : ParentPath != null
            ? ParentPath.AppendName(sName)
            : EntityPath.CreateFromName(sName));
        return path;
      }

      /// <summary>
      /// Reads the same stack as the base ParentPath, so both give the same result.
      /// </summary>
      private EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;
    }
  }
}
