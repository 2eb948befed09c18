/*
 * Produces ids for items from Revit models. The Revit element id is the authoring-tool id and the
 * Navisworks item GUID is the IFC GUID. A Sheet directly under a Document is reclassified as a
 * Group. GetPath starts a new path or extends the parent's, depending on the parent and node
 * types.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;
using vimexp;
using static Evvirel.Navisworks.PropertyUtils;

namespace Evvirel
{
    public sealed class RevitEvvirelIdGenerator : EvvirelIdGenerator
    {
        public RevitEvvirelIdGenerator(EntityStorage entityStorage)
            : base(entityStorage)
        {
        }

        public override void OnAttribute<TValue>(AttribBase attrib, TValue value)
        {
            this.OnDefaultAttribute(attrib, value);
        }

        public override HierarchyNodeType ResolveNodeType(ModelItem modelItem)
        {
            var nodeType = GetNavisworksNodeType(modelItem);
            // Only a Sheet whose parent is a Document is reclassified. Sheets at other depths keep
            // their type.
            if (ParentNodeType == HierarchyNodeType.Document && nodeType == HierarchyNodeType.Sheet)
                return HierarchyNodeType.Group;

            return nodeType;
        }

        protected override void ClearAttributes()
        {
        }

        protected override string AuthoringToolId => RevitElementIdProp;

        protected override string IfcGuid => NWItemGuidProp;

        protected override vim.EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
        {
            // A new path is started when the parent is a Document, or when the parent is at or
            // below Group in enum order and the node itself is not a Group. Every other node
            // extends the parent's path.
            if (parentNodeType == HierarchyNodeType.Document
                || (parentNodeType <= HierarchyNodeType.Group && nodeType != HierarchyNodeType.Group))
            {
                return CreatePath();
            }

            return AppendPath();
        }

        public static string GetAuthoringToolId(PropertyCategoryCollection pc)
        {
            return GetRevitElementId(pc);
        }

        public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
        {
            // A Group maps to Document, and every other node type maps to Group.
            return nodeType == HierarchyNodeType.Group ? HierarchyNodeType.Document : HierarchyNodeType.Group;
        }
    }
}
