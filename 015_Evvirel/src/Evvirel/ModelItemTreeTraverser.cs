/*
 * Adapts the generic tree traverser to Navisworks model items by giving each item's direct
 * children.
 */
using Autodesk.Navisworks.Api;
using System.Collections.Generic;

namespace Evvirel
{
    public sealed class ModelItemTreeTraverser : TreeTraverser<ModelItem>
    {
        public ModelItemTreeTraverser(IEnumerable<ModelItem> source)
            : base(source)
        {
        }

        protected override IEnumerable<ModelItem> GetChildren(ModelItem item) => item.Children;
    }
}
