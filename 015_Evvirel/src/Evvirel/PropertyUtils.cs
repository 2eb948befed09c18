/*
 * Each Is… predicate matches one property by its internal category and property names, except the
 * IFC GUID test, which uses display names and ranks its match. Each Get… reader looks the same
 * property up in an item's property collection and turns its value into a string, or null when the
 * property is absent. Both sides share the private name constants, so changing a constant changes
 * matching and reading together.
 */
using Autodesk.Navisworks.Api;

namespace Evvirel.Navisworks
{
    /// <summary>
    /// The Navisworks properties that carry an element's ids, name and type, by category and property name.
    /// </summary>
    public static class PropertyUtils
    {
        /// <summary>
        /// Kinds of IFC GUID properties, ranked: a higher kind wins over a lower one.
        /// </summary>
        public enum IfcIdType { None = 0, IfcGuidParameter = 1, GlobalId = 2, IfcGuid = 3 }

        // the element id Navisworks reads from a Revit file (as ClashUtils finds it)
        private const string RevitElementCategory = "LcRevitId";
        private const string RevitElementIdProperty = "LcOaNat64AttributeValue";
        private const string NwItemGuidProperty = "LcOaNodeGuid";
        private const string NameProperty = "LcOaSceneBaseUserName";
        private const string TypeProperty = "LcOaSceneBaseClassUserName";
        private const string DgnElementCategory = "LcDgnElementId";
        private const string DgnElementGuidProperty = "LcDgnElementGuid";

        public static bool IsRevitElementIdProperty(string category, string name) => category == RevitElementCategory && name == RevitElementIdProperty;
        public static bool IsNwItemGuidProperty(string category, string name) => category == PropertyCategoryNames.Item && name == NwItemGuidProperty;
        public static bool IsDgnElementGuidProperty(string category, string name) => category == DgnElementCategory && name == DgnElementGuidProperty;
        public static bool IsNameProperty(string category, string name) => category == PropertyCategoryNames.Item && name == NameProperty;
        public static bool IsTypeProperty(string category, string name) => category == PropertyCategoryNames.Item && name == TypeProperty;

        /// <summary>
        /// IFC GUIDs are found by display names: "IFC"/"GLOBALID", "Element"/"IfcGUID" or an "IfcGUID" parameter.
        /// </summary>
        public static bool IsIfcGuidProperty(string categoryDisplayName, string displayName, out IfcIdType type)
        {
            type = IfcIdType.None;
            // Order matters: "Element"/"IfcGUID" is tested first, so it ranks IfcGuid (3) even
            // though the third test would also match it as a parameter (1). Any category with "IFC
            // Guid" ranks 1.
            if (categoryDisplayName == "Element" && displayName == "IfcGUID") type = IfcIdType.IfcGuid;
            else if (categoryDisplayName == "IFC" && displayName == "GLOBALID") type = IfcIdType.GlobalId;
            else if (displayName == "IfcGUID" || displayName == "IFC Guid") type = IfcIdType.IfcGuidParameter;
            return type != IfcIdType.None;
        }

        /// <summary>
        /// A missing property gives null. A display-string value is returned as is, an Int32 as its
        /// decimal text, and any other kind through ToDisplayString.
        /// </summary>
        private static string Value(DataProperty p) => p == null ? null : (p.Value.IsDisplayString ? p.Value.ToDisplayString() : p.Value.IsInt32 ? p.Value.ToInt32().ToString() : p.Value.ToDisplayString());

        public static string GetRevitElementId(PropertyCategoryCollection pc) => Value(pc.FindPropertyByName(RevitElementCategory, RevitElementIdProperty));
        public static string GetNwItemGuid(PropertyCategoryCollection pc) => Value(pc.FindPropertyByName(PropertyCategoryNames.Item, NwItemGuidProperty));
        /// <summary>
        /// The type is used only when the name property is missing (null); a name that is present
        /// but empty is still returned.
        /// </summary>
        public static string GetNameOrType(PropertyCategoryCollection pc)
            => Value(pc.FindPropertyByName(PropertyCategoryNames.Item, NameProperty)) ?? Value(pc.FindPropertyByName(PropertyCategoryNames.Item, TypeProperty));
        public static string Get_MDL_DGN_ItemGuid(PropertyCategoryCollection pc) => Value(pc.FindPropertyByName(DgnElementCategory, DgnElementGuidProperty));
        /// <summary>
        /// "Element"/"IfcGUID" wins over "IFC"/"GLOBALID", as in the ranking above, but a bare
        /// IfcGUID parameter is not read here.
        /// </summary>
        public static string GetIfcGuid(PropertyCategoryCollection pc)
            => Value(pc.FindPropertyByDisplayName("Element", "IfcGUID") ?? pc.FindPropertyByDisplayName("IFC", "GLOBALID"));
        public static string GetAutoCadEntityId(PropertyCategoryCollection pc)
            => Value(pc.FindPropertyByName(PropertyCategoryNames.AutoCadEntityHandle, DataPropertyNames.AutoCadEntityHandleValue));
    }
}
