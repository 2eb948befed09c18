/*
 * Reclassifies a node reported as a Layer to a Group when some of its children are not geometry
 * items. Children are tested with a search condition on the item's icon property.
 */
using System.Linq;
using Autodesk.Navisworks.Api;
using ralveto.db;
using MSearchConditionComparison = Autodesk.Navisworks.Api.SearchConditionComparison;

namespace Evvirel
{
    public sealed class LayerBeneathGroupNodeTypeResolver
    {
        public HierarchyNodeType ResolveNodeType(ModelItem modelItem)
        {
            var nodeType = EvvirelIdGenerator.GetNavisworksNodeType(modelItem);

            var children = modelItem.Children;
            // A Layer with no children keeps its type, because both counts are zero.
            if (nodeType == HierarchyNodeType.Layer
                && children.Where(_geometryNodeSearchCondition).Count() != children.Count())
                nodeType = HierarchyNodeType.Group;

            return nodeType;
        }

        /// <summary>
        /// Matches children whose Item category icon property equals the named constant shown,
        /// comparing internal names and ignoring display names.
        /// </summary>
        private readonly SearchCondition _geometryNodeSearchCondition = new SearchCondition(
            new NamedConstant(PropertyCategoryNames.Item),
            new NamedConstant(DataPropertyNames.ItemIcon),
            Autodesk.Navisworks.Api.SearchConditionOptions.IgnoreDisplayNames,
            MSearchConditionComparison.Equal,
            VariantData.FromNamedConstant(
                new NamedConstant($"{DataPropertyNames.ItemIcon}:8", "Geometry")));

        private static LayerBeneathGroupNodeTypeResolver _instance;

        /// <summary>
        /// The single shared instance is created on first access.
        /// </summary>
        public static LayerBeneathGroupNodeTypeResolver Instance =>
            _instance ?? (_instance = new LayerBeneathGroupNodeTypeResolver());
    }
}
