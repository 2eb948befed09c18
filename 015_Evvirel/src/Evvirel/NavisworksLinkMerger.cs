/*
 * Gathers per-model merge data from the active document and matches links to models by their name
 * path. MergeDataCollector walks the model tree and keeps two stacks in step: node display names,
 * and hidden flags inherited from ancestors. When a node's children are requested, a leaf model is
 * recorded with the current path and hidden flag, and its subtree is not entered. A link with no
 * model tag gets its id from its scene id instead of going through the base merge.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using ralveto;
using vim;
using vimexp;

namespace Evvirel
{
    public sealed class NavisworksLinkMerger : LinkMergerBase
    {
        public NavisworksLinkMerger(CadMergeData data)
            : base(data)
        {
        }

        /// <summary>
        /// A null tag skips the base logic entirely, and the id comes only from link.source_id.
        /// </summary>
        public override void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId)
        {
            if (modelTag == null)
            {
                evvirelId = vimexp.Project.GetEvvirelIdFromSceneId(link.source_id);
                return;
            }

            base.UpdateLink(modelTag, link, out evvirelId);
        }

        protected override string GetModelName(CadModelMergeData md)
        {
            return md.path.ToPathString();
        }

        /// <summary>
        /// Paths must match element by element. Null is returned when MergeData is null or no model
        /// matches.
        /// </summary>
        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag)
        {
            return MergeData?.models.Find(link => link.path.SequenceEqual(modelTag.path));
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
        {
        }

        public static CadMergeData GetMergeData()
        {
            var collector = new MergeDataCollector(Application.ActiveDocument.Models.RootItems);
            return collector.Collect();
        }

        /// <summary>
        /// A Stack enumerates from the top down, so path arrives innermost-first, and Reverse puts
        /// it outermost-first. Example: pushing Doc, Sub, Leaf enumerates as Leaf, Sub, Doc and is
        /// stored as Doc, Sub, Leaf.
        /// </summary>
        private static CadModelMergeData GetModelMergeData(ModelItem modelItem, IEnumerable<string> path, bool hidden)
        {
            return new CadModelMergeData
            {
                name = GetNameForPath(modelItem),
                path = new List<string>(path.Reverse()),
                sourceFileName = modelItem.Model.SourceFileName,
                hidden = hidden,
                cadModelId = null
            };
        }

        /// <summary>
        /// Returns null for anything that is not a leaf model. The collector reads null as "keep
        /// descending".
        /// </summary>
        public static CadModelMergeData GetLeafModelMergeData(ModelItem modelItem, IEnumerable<string> path, bool hidden)
        {
            if (!Utils.IsModelItemALeafModel(modelItem))
                return null;

            return GetModelMergeData(modelItem, path, hidden);
        }

        public static string GetNameForPath(ModelItem modelItem)
        {
            return modelItem.DisplayName;
        }

        private class MergeDataCollector
        {
            private readonly ModelTraverser _modelTraverser;
            private readonly CadMergeData _mergeData = new CadMergeData {models = new List<CadModelMergeData>()};
            /// <summary>
            /// The initial capacity of 32 is only a starting size, and both stacks grow as needed.
            /// </summary>
            private readonly Stack<string> _path = new Stack<string>(32);
            private readonly Stack<bool> _hidden = new Stack<bool>(32);

            public MergeDataCollector(IEnumerable<ModelItem> roots)
            {
                _modelTraverser = new ModelTraverser(roots);
                _modelTraverser.OnNodeEnter += OnNodeEnter;
                _modelTraverser.OnNodeLeave += OnNodeLeave;
                _modelTraverser.OnGetModelChildren += OnGetModelChildren;
            }

            public CadMergeData Collect()
            {
                _modelTraverser.Traverse();
                return _mergeData;
            }

            private bool OnNodeEnter(ModelItem modelItem)
            {
                _path.Push(GetNameForPath(modelItem));

                // With && binding tighter than ||, a node counts as hidden if its nearest
                // ancestor's flag is set or the node itself is hidden. The flag therefore passes
                // down the whole subtree.
                var hidden = _hidden.Count > 0 && _hidden.Peek() || modelItem.IsHidden;
                _hidden.Push(hidden);
                // Returns true for every node.
                return true;
            }

            private void OnNodeLeave()
            {
                // Both stacks are popped together, so the path and the hidden flags stay at the
                // same depth.
                _path.Pop();
                _hidden.Pop();
            }

            private bool OnGetModelChildren(ModelItem modelItem)
            {
                // Peek reads the flag of the innermost entered node. The stack must not be empty
                // at this point, or Peek throws.
                var mergeData = GetLeafModelMergeData(modelItem, _path, _hidden.Peek());
                if (mergeData != null)
                    _mergeData.models.Add(mergeData);

                // Returning false after a leaf model is recorded stops its children from being
                // yielded. Non-leaf nodes return true and are walked further.
                return mergeData == null;
            }

            private class ModelTraverser : TreeTraverser<ModelItem>
            {
                public ModelTraverser(IEnumerable<ModelItem> roots)
                    : base(roots)
                {
                }

                protected override IEnumerable<ModelItem> GetChildren(ModelItem modelItem)
                {
                    // With no handler attached, the null result defaults to true and the children
                    // are yielded. Because this is an iterator, the check runs only when
                    // enumeration starts.
                    if (!(OnGetModelChildren?.Invoke(modelItem) ?? true))
                        yield break;

                    foreach (var child in modelItem.Children)
                        yield return child;
                }

                public event System.Func<ModelItem, bool> OnGetModelChildren;
            }
        }
    }
}
