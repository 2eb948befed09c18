/*
 * Builds a hierarchical identifier path for each node of a Navisworks model tree as the tree is
 * walked, and records it in an EntityStorage. A caller feeds a node's attributes through
 * OnAttribute and then calls PushPathItemFor. That call turns the collected ids or name into a
 * path, stores it, clears the collected values, and pushes the path and node type onto two
 * parallel stacks. PopPathItem must follow when the walk leaves the node. The sealed subclasses
 * vary in which collected value becomes the authoring tool id, in how a node's path starts and in
 * node type resolution, and Create picks one of them from the scene type.
 */
using vviz = Autodesk.Navisworks.Api.VisualProperty;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Navisworks.Api;
using vim;
using vimexp;
using Collection = System.Collections;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using Title = Autodesk.Navisworks.Api.Title;
using Application = Autodesk.Navisworks.Api.Application;
using static Autodesk.Navisworks.Api.Clash.DocumentExtensions;
using Evvirel.Navisworks;

namespace Evvirel
{
    /// <summary>
    /// Takes the highest-ranked IFC id property among a node's attributes as its authoring tool id,
    /// falling back to the Revit element id, and starts a fresh path at layers and under low-ranked
    /// parents instead of always extending the parent path.
    /// </summary>
    public sealed class IFCEvvirelIdGenerator : EvvirelIdGenerator
    {
        public IFCEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }

        /// <summary>
        /// IFC id value for the node being visited; it is null until a matching attribute arrives
        /// and is reset by ClearAttributes after each PushPathItemFor.
        /// </summary>
        private string IfcIdProp { get; set; }
        /// <summary>
        /// Rank of the property that supplied IfcIdProp; a later attribute replaces the value only
        /// if its type compares higher, so attribute order does not decide which id wins.
        /// </summary>
        private PropertyUtils.IfcIdType CurrentIfcIdType { get; set; }

        /// <summary>
        /// The IFC id takes precedence and the Revit id is used only when no IFC id property was
        /// seen; if both are null, CreatePath and AppendPath fall back to Name.
        /// </summary>
        protected override string AuthoringToolId { get { return IfcIdProp ?? RevitElementIdProp; } }
        /// <summary>
        /// No separate IFC GUID is stored for these nodes, because the IFC value already goes into
        /// the authoring tool id.
        /// </summary>
        protected override string IfcGuid { get { return null; } }

        public override void OnAttribute<T>(ralveto.db.AttribBase attrib, T value)
        {
            PropertyUtils.IfcIdType type;
            // Matches on display names of category and attribute, unlike OnDefaultAttribute, which
            // matches internal names. Example: a lower-ranked IFC id then a higher-ranked one
            // leaves the second value; a later lower-ranked one is ignored.
            if (PropertyUtils.IsIfcGuidProperty(attrib.category_display_name, attrib.display_name, out type) && type > CurrentIfcIdType)
            {
                IfcIdProp = value.ToString();
                CurrentIfcIdType = type;
            }
            else if (IfcIdProp == null)
            {
                // Once any IFC id has been captured, later non-IFC attributes skip
                // OnDefaultAttribute, so Revit id, name and type stop being collected for this
                // node.
                OnDefaultAttribute(attrib, value);
            }
        }

        protected override void ClearAttributes()
        {
            IfcIdProp = null;
            // The rank must be reset along with the value, otherwise the next node could only
            // accept IFC ids ranked above the previous node's.
            CurrentIfcIdType = PropertyUtils.IfcIdType.None;
        }

        protected override EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, ralveto.db.HierarchyNodeType parentNodeType)
        {
            // A Layer node, or any node whose parent type compares at or below Layer in enum
            // order, gets a root path from its own id or name; everything else extends the
            // parent's path. With an empty stack the parent counts as Partition.
            if (nodeType == ralveto.db.HierarchyNodeType.Layer || (parentNodeType <= ralveto.db.HierarchyNodeType.Layer))
                return CreatePath();
            else
            return AppendPath();
        }
        /// <summary>
        /// Extracts the Authoring Tool Id from a NavisItem
        /// </summary>
        public static string GetAuthoringToolId(PropertyCategoryCollection pc) 
        {
            // IFC GUID first and Revit element id second, the same precedence as AuthoringToolId
            // but read from a property collection instead of streamed attributes.
            return PropertyUtils.GetIfcGuid(pc) ?? PropertyUtils.GetRevitElementId(pc);
        }
        public static ralveto.db.HierarchyNodeType GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType nodeType)
        {
            // Types ordered below Collection map to Collection, and every other type maps to
            // Layer.
            return nodeType < ralveto.db.HierarchyNodeType.Collection ? ralveto.db.HierarchyNodeType.Collection : ralveto.db.HierarchyNodeType.Layer;
        }
    }

    /// <summary>
    /// Uses the Navisworks item GUID as the authoring tool id and always extends the parent path.
    /// </summary>
    public sealed class DWFEvvirelIdGenerator : EvvirelIdGenerator
    {
        public DWFEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }

        protected override string AuthoringToolId { get { return NWItemGuidProp; } }

        protected override string IfcGuid { get { return null; } }

        public override void OnAttribute<T>(ralveto.db.AttribBase attrib, T value) => OnDefaultAttribute(attrib, value);

        protected override void ClearAttributes()
        {
        }

        protected override EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, ralveto.db.HierarchyNodeType parentNodeType) => AppendPath();

        /// <summary>
        /// Extracts the Authoring Tool Id from a NavisItem
        /// </summary>
        public static string GetAuthoringToolId(PropertyCategoryCollection pc)
        {
            return PropertyUtils.GetNwItemGuid(pc);
        }
        public static ralveto.db.HierarchyNodeType GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType nodeType)
        {
            // Returns Partition whatever the argument.
            return ralveto.db.HierarchyNodeType.Partition;
        }
    }

    /// <summary>
    /// Serves both NWC and DGN scenes; it takes its id the same way as DWF but classifies items
    /// through LayerBeneathGroupNodeTypeResolver instead of the Navisworks flags.
    /// </summary>
    public sealed class DGNNWCEvvirelIdGenerator : EvvirelIdGenerator
    {
        public DGNNWCEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }
        public override ralveto.db.HierarchyNodeType ResolveNodeType(ModelItem modelItem)
        {
            return LayerBeneathGroupNodeTypeResolver.Instance.ResolveNodeType(modelItem);
        }

        protected override string AuthoringToolId { get { return NWItemGuidProp; } }

        protected override string IfcGuid { get { return null; } }

        public override void OnAttribute<T>(ralveto.db.AttribBase attrib, T value) => OnDefaultAttribute(attrib, value);

        protected override void ClearAttributes()
        {
        }

        protected override EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, ralveto.db.HierarchyNodeType parentNodeType) => AppendPath();

        /// <summary>
        /// Extracts the Authoring Tool Id from a NavisItem
        /// </summary>
        public static string GetAuthoringToolId(PropertyCategoryCollection pc)
        {
            return PropertyUtils.GetNwItemGuid(pc);
        }
        public static ralveto.db.HierarchyNodeType GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType nodeType)
        {
            return ralveto.db.HierarchyNodeType.Partition;
        }
    }
    /// <summary>
    /// Uses the DGN element GUID collected by OnDefaultAttribute as the authoring tool id, with
    /// node types from LayerBeneathGroupNodeTypeResolver.
    /// </summary>
    public sealed class MDL_DGN_EvvirelIdGenerator : EvvirelIdGenerator
    {
        public MDL_DGN_EvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }
        public override ralveto.db.HierarchyNodeType ResolveNodeType(ModelItem modelItem)
        {
            return LayerBeneathGroupNodeTypeResolver.Instance.ResolveNodeType(modelItem);
        }
        protected override string AuthoringToolId { get { return DgnElementIdProp; } }

        protected override string IfcGuid { get { return null; } }

        public override void OnAttribute<T>(ralveto.db.AttribBase attrib, T value) => OnDefaultAttribute(attrib, value);

        protected override void ClearAttributes()
        {
        }

        protected override EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, ralveto.db.HierarchyNodeType parentNodeType) => AppendPath();

        /// <summary>
        /// Extracts the Authoring Tool Id from a NavisItem
        /// </summary>
        public static string GetAuthoringToolId(PropertyCategoryCollection pc)
        {
            return PropertyUtils.Get_MDL_DGN_ItemGuid(pc);
        }
        public static ralveto.db.HierarchyNodeType GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType nodeType)
        {
            return ralveto.db.HierarchyNodeType.Partition;
        }
    }

    /// <summary>
    /// Has no id property of its own: the item's name, or its type when no name was seen, serves as
    /// the authoring tool id.
    /// </summary>
    public sealed class AVEVAEvvirelIdGenerator : EvvirelIdGenerator
    {
        public AVEVAEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }
        public override ralveto.db.HierarchyNodeType ResolveNodeType(ModelItem modelItem)
        {
            return LayerBeneathGroupNodeTypeResolver.Instance.ResolveNodeType(modelItem);
        }
        protected override string AuthoringToolId { get { return Name; } }

        protected override string IfcGuid { get { return null; } }

        public override void OnAttribute<T>(ralveto.db.AttribBase attrib, T value) => OnDefaultAttribute(attrib, value);

        protected override void ClearAttributes()
        {
        }

        protected override EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, ralveto.db.HierarchyNodeType parentNodeType) => AppendPath();

        /// <summary>
        /// Extracts the Authoring Tool Id from a NavisItem
        /// </summary>
        public static string GetAuthoringToolId(PropertyCategoryCollection pc)
        {
            return PropertyUtils.GetNameOrType(pc);
        }
        public static ralveto.db.HierarchyNodeType GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType nodeType)
        {
            return ralveto.db.HierarchyNodeType.Partition;
        }
    }

    /// <summary>
    /// Used for scene types that Create does not list: the Revit element id, else the Navisworks
    /// item GUID, is the authoring tool id, and the item GUID is also stored as IfcGuid.
    /// </summary>
    public sealed class DefaultEvvirelIdGenerator : EvvirelIdGenerator
    {
        public DefaultEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage) { }

        protected override string AuthoringToolId { get { return RevitElementIdProp ?? NWItemGuidProp; } }
        protected override string IfcGuid { get { return NWItemGuidProp; } }

        public override void OnAttribute<T>(ralveto.db.AttribBase attrib, T value) => OnDefaultAttribute(attrib, value);

        protected override void ClearAttributes()
        {
        }

        protected override EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, ralveto.db.HierarchyNodeType parentNodeType) => AppendPath();

        /// <summary>
        /// Extracts the Authoring Tool Id from a NavisItem
        /// </summary>
        public static string GetAuthoringToolId(PropertyCategoryCollection pc)
        {
            return PropertyUtils.GetRevitElementId(pc) ?? PropertyUtils.GetNwItemGuid(pc);
        }
        public static ralveto.db.HierarchyNodeType GetNodeTypeToStopAt(ralveto.db.HierarchyNodeType nodeType)
        {
            return ralveto.db.HierarchyNodeType.Partition;
        }
    }

    public abstract class EvvirelIdGenerator
    {
        /// <summary>
        /// Paths of the ancestors of the node being visited, innermost on top; every push and pop
        /// keeps it in lockstep with _nodeTypePath.
        /// </summary>
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<ralveto.db.HierarchyNodeType> _nodeTypePath = new Stack<ralveto.db.HierarchyNodeType>();
        private readonly EntityStorage _entityStorage;
        /// <summary>
        /// First name and type values seen for the current node; Name prefers the name and
        /// otherwise gives the type.
        /// </summary>
        private string _name;
        private string _type;

        private EntityPath ParentPath { get { return _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null; } }
        /// <summary>
        /// Reports Partition when no ancestor has been pushed, so top-level nodes are treated as
        /// sitting under a partition.
        /// </summary>
        protected ralveto.db.HierarchyNodeType ParentNodeType { get { return _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : ralveto.db.HierarchyNodeType.Partition; } }

        /// <summary>
        /// These ids are captured by OnDefaultAttribute for the current node and reset after each
        /// PushPathItemFor.
        /// </summary>
        protected string RevitElementIdProp { get; private set; }
        protected string DgnElementIdProp { get; private set; }
        protected string NWItemGuidProp { get; private set; }
        protected string Name { get { return _name ?? _type; } }

        protected abstract string AuthoringToolId { get; }
        protected abstract string IfcGuid { get; }

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        /// <summary>
        /// NWC and DGN share one generator, and any scene type not listed gets
        /// DefaultEvvirelIdGenerator.
        /// </summary>
        public static EvvirelIdGenerator Create(SceneType modelSourceType, EntityStorage entityStorage)
        {
            switch (modelSourceType)
            {
                case SceneType.REVIT: return new RevitEvvirelIdGenerator(entityStorage);
                case SceneType.AUTOCAD: return new AutoCadEvvirelIdGenerator(entityStorage);
                case SceneType.IFC: return new IFCEvvirelIdGenerator(entityStorage);
                case SceneType.DWF: return new DWFEvvirelIdGenerator(entityStorage);
                case SceneType.NWC: case SceneType.DGN: return new DGNNWCEvvirelIdGenerator(entityStorage);
                case SceneType.MDL_DGN: return new MDL_DGN_EvvirelIdGenerator(entityStorage);
                case SceneType.AVEVA: return new AVEVAEvvirelIdGenerator(entityStorage);
                default: return new DefaultEvvirelIdGenerator(entityStorage);
            }
        }

        public static ralveto.db.HierarchyNodeType GetNavisworksNodeType(ModelItem modelItem)
        {
            // The first true flag wins, so an item with geometry is Geometry even if it is also
            // composite or an insert; an item with none of the flags is Unknown.
            if (modelItem.HasGeometry) return ralveto.db.HierarchyNodeType.Geometry;
            else if (modelItem.IsComposite) return ralveto.db.HierarchyNodeType.Composite;
            else if (modelItem.IsInsert) return ralveto.db.HierarchyNodeType.Insert;
            else if (modelItem.IsCollection) return ralveto.db.HierarchyNodeType.Collection;
            else if (modelItem.IsLayer) return ralveto.db.HierarchyNodeType.Layer;
            else if (modelItem.HasModel) return ralveto.db.HierarchyNodeType.Partition;
            else return ralveto.db.HierarchyNodeType.Unknown;
        }

        /// <summary>
        /// Subclasses may override this to classify items differently; the base version uses the
        /// Navisworks flags.
        /// </summary>
        public virtual ralveto.db.HierarchyNodeType ResolveNodeType(ModelItem modelItem)
        {
            return GetNavisworksNodeType(modelItem);
        }

        private void ClearDefaultAttributes()
        {
            RevitElementIdProp = null;
            NWItemGuidProp = null;
            DgnElementIdProp = null;
            _name = null;
            _type = null;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void OnDefaultAttribute<T>(ralveto.db.AttribBase attrib, T value)
        {
            // Each attribute fills at most one field because of the else-if chain, and an id
            // already set is never overwritten, so the first matching attribute wins.
            if (RevitElementIdProp == null && PropertyUtils.IsRevitElementIdProperty(attrib.category_name, attrib.name))
            {
                RevitElementIdProp = value.ToString();
            }
            else if (DgnElementIdProp == null && PropertyUtils.IsDgnElementGuidProperty(attrib.category_name, attrib.name))
            {
                DgnElementIdProp = value.ToString();
            }
            else if (NWItemGuidProp == null && PropertyUtils.IsNwItemGuidProperty(attrib.category_name, attrib.name))
            {
                NWItemGuidProp = value.ToString();
            }
            else if (string.IsNullOrEmpty(_name))
            {
                if (PropertyUtils.IsNameProperty(attrib.category_name, attrib.name))
                    _name = value.ToString();
                else if (string.IsNullOrEmpty(_type) && PropertyUtils.IsTypeProperty(attrib.category_name, attrib.name))
                    _type = value.ToString();
            }
        }

        public abstract void OnAttribute<T>(ralveto.db.AttribBase attrib, T value);
        protected abstract void ClearAttributes();

        protected abstract EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, ralveto.db.HierarchyNodeType parentNodeType);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected EntityPath CreatePath()
        {
            // Builds a one-item root path, preferring the authoring tool id; without one it uses
            // Name.
            return AuthoringToolId != null
                ? EntityPath.CreateFromAuthoringToolId(AuthoringToolId)
                : EntityPath.CreateFromName(Name);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected EntityPath AppendPath()
        {
            // With no ancestor pushed, the node becomes a root. Example: a parent path holding A
            // and an id of 42 yields A followed by 42, marked as an authoring tool id item.
            if (_evvirelIdPath.Count == 0)
                return CreatePath();
            var path = _evvirelIdPath.Peek();
            return AuthoringToolId != null
                ? path.AppendAuthoringToolId(AuthoringToolId)
                : path.AppendName(Name);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private EntityPath AppendPath(string pathItem, bool isATID)
        {
            if (_evvirelIdPath.Count == 0)
                return isATID
                    ? EntityPath.CreateFromAuthoringToolId(pathItem)
                    : EntityPath.CreateFromName(pathItem);
            var path = _evvirelIdPath.Peek();
            return isATID ? path.AppendAuthoringToolId(pathItem) : path.AppendName(pathItem);
        }

        /// <summary>
        /// Records the node whose attributes were just fed through OnAttribute and makes it the
        /// parent of the nodes that follow. GetPath still sees the enclosing node's type, since
        /// this node's type is pushed afterwards. Each call needs a matching PopPathItem.
        /// </summary>
        public void PushPathItemFor(int itemId, ralveto.db.HierarchyNodeType nodeType)
        {
            // GetPath and StoreEvvirelParams read the attributes collected for this node, so both
            // must run before the clears below, which prepare for the next node.
            var evvirelIdPath = GetPath(nodeType, ParentNodeType);
            _entityStorage.StoreEvvirelParams(itemId, nodeType, AuthoringToolId, IfcGuid, evvirelIdPath, 0);
            ClearAttributes();
            ClearDefaultAttributes();
            // Both stacks are pushed together so PopPathItem, which pops each once, keeps them
            // aligned.
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(evvirelIdPath);
        }

        /// <summary>
        /// Pushes a node whose path item is supplied directly; collected attributes are neither
        /// read nor cleared, and only the path is stored, not the ids.
        /// </summary>
        public void PushPathItem(int itemId, ralveto.db.HierarchyNodeType nodeType, string pathItem, bool isATID)
        {
            var evvirelIdPath = AppendPath(pathItem, isATID);
            _entityStorage.StorePathAndEvvirelId(itemId, evvirelIdPath);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(evvirelIdPath);
        }
        public void PopPathItem()
        {
            // Stack.Pop throws InvalidOperationException when there was no matching push.
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        public (string pathItem, bool isATID) PeekPathItem()
        {
            // Returns the last item of the innermost path and whether it was an authoring tool id,
            // in the form PushPathItem accepts; it throws if the stack is empty.
            var path = _evvirelIdPath.Peek();
            return (pathItem: path.path[path.path.Count - 1], isATID: path.IsAuthoringToolIdPathItem(path.path.Count - 1));
        }
    }
}
