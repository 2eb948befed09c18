/*
 * Produces the ids for items that come from AutoCAD models. The first AutoCAD entity-handle
 * attribute seen is kept as the authoring-tool id, and the Navisworks item GUID is used when no
 * handle was found. ClearAttributes empties the stored handle before the next item is read. Every
 * path is built by extending the parent's path.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;
using vimexp;
using static Evvirel.Navisworks.PropertyUtils;

namespace Evvirel
{
    public sealed class AutoCadEvvirelIdGenerator : EvvirelIdGenerator
    {
        public AutoCadEvvirelIdGenerator(EntityStorage entityStorage)
            : base(entityStorage)
        {
        }

        protected override void ClearAttributes()
        {
            AutocadEntityIdProp = null;
        }

        private string AutocadEntityIdProp { get; set; }

        public override void OnAttribute<TValue>(AttribBase attrib, TValue value)
        {
            // Once a handle is stored, every later attribute returns here, so even attributes that
            // would go to the default handler are skipped until ClearAttributes runs.
            if (AutocadEntityIdProp != null)
                return;

            if (attrib.category_name == PropertyCategoryNames.AutoCadEntityHandle &&
                attrib.name == DataPropertyNames.AutoCadEntityHandleValue)
                AutocadEntityIdProp = value.ToString();
            else
                this.OnDefaultAttribute(attrib, value);
        }

        /// <summary>
        /// Falls back to the item GUID when no handle attribute has arrived since the last clear.
        /// </summary>
        protected override string AuthoringToolId => AutocadEntityIdProp ?? NWItemGuidProp;

        protected override string IfcGuid => NWItemGuidProp;

        protected override vim.EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
        {
            return AppendPath();
        }

        public static string GetAuthoringToolId(PropertyCategoryCollection pc)
        {
            return GetAutoCadEntityId(pc) ?? GetNwItemGuid(pc);
        }

        /// <summary>
        /// The argument is ignored, and Document is returned for every node type.
        /// </summary>
        public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
        {
            return HierarchyNodeType.Document;
        }
    }
}
