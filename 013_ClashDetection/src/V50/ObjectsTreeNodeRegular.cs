/*
 * Represents one model entity as a row in a flattened tree list. The row's name, folder flag, icon
 * and child count are read lazily from the shared static model and cached. Expansion is a
 * three-level priority, NOT, AUTO or USER, so automatic expansion never overrides a user's choice.
 * Each node owns its child nodes and may also hold an info node and a loader node. The enumerators
 * flatten the expanded subtree into display order: info node, then children recursively, then
 * loader. When a view exists it is spawned from two prefabs into two content transforms, its
 * clicks go to the listener, and Release recycles it.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;
using static V50.ObjectsTreeNodeRegular;

namespace V50
{
    public class ObjectsTreeNodeRegular : ObjectsTreeNode
    {
        /// <summary>
        /// NOT means collapsed. AUTO means expanded by code and can still be promoted to USER. USER
        /// is never downgraded by ExpandAutoIfNonExpandedByUser, so only Collapse clears it.
        /// </summary>
        public enum ExpandPriority
        {
            NOT, AUTO, USER
        }

        /// <summary>
        /// Never stored; expandedContent derives it from which of children and
        /// loaderChildrenElement are set.
        /// </summary>
        public enum ExpandedContent
        {
            NOT, LOADER_ONLY, PARTIAL, ALL
        }

        /// <summary>
        /// Each method is raised from the matching view event handler below, with this node as
        /// argument.
        /// </summary>
        public interface IListener
        {
            void Node_OnAreaClick(ObjectsTreeNodeRegular node);
            void Node_OnAreaRightClick(ObjectsTreeNodeRegular node);
            void Node_OnAreaDoubleClick(ObjectsTreeNodeRegular node);
            void Node_OnCheckboxClick(ObjectsTreeNodeRegular node);
            void Node_OnToggleExpandClick(ObjectsTreeNodeRegular node);
        }

        /// <summary>
        /// An empty id marks the root: NormeraName returns "Root", IsFolder is true, and
        /// RefreshView leaves its view untouched.
        /// </summary>
        public readonly EntityID entityId;
        string _cachedName;
        public string NormeraName
        {
            get
            {
                // A null name from the model is stored as "", so it is still cached and the model
                // is not asked again until HandleChangedAliasEvvirelName clears it.
                if (_cachedName == null) _cachedName = (!entityId.IsEmpty ? model.GetEvvirelName(entityId) ?? "" : "Root");
                return _cachedName;
            }
        }
        public void HandleChangedAliasEvvirelName()
        {
            // Clearing the cache makes the next NormeraName read fetch the new name from the
            // model.
            _cachedName = null;
            RefreshView();
        }


        public ObjectsTreeInfoNode infoElement { get; private set; }
        public ObjectsTreeLoaderChildrenNode loaderChildrenElement { get; private set; }
        public List<ObjectsTreeNodeRegular> children { get; private set; }

        /// <summary>
        /// Nullable so that a computed false can be told apart from not yet computed.
        /// </summary>
        bool? cachedIsFolder;
        public bool IsFolder
        {
            get
            {
                // Nothing in this class clears the cache, so the folder state stays as it was at
                // the first read.
                if (cachedIsFolder == null) cachedIsFolder = entityId.IsEmpty || ObjectsTreeNode.model.HasChildren(entityId);
                return cachedIsFolder.Value;
            }
        }



        public bool IsExpandedFolder => IsExpanded && IsFolder;


        Sprite _cachedSprite;
        public Sprite Icon
        {
            get
            {
                if (_cachedSprite == null)
                {
                    // A null result leaves the cache empty, so the helper is called again on the
                    // next read.
                    _cachedSprite = HelperV5.GetIconForEntity(entityId, true);
                }
                return _cachedSprite;
            }
        }

        int? modelChildrenCountCached;
        public int ModelChildrenCount
        {
            get
            {
                if (modelChildrenCountCached == null)
                {
                    // Computed once per node and never reset here, so later model changes to the
                    // child count are not seen.
                    modelChildrenCountCached = model.GetCountChildren(entityId);
                }
                return modelChildrenCountCached.Value;
            }
        }


        public readonly int level;
        public ExpandPriority expandPriority { get; private set; }
        public bool IsExpanded => expandPriority != ExpandPriority.NOT;

        public ExpandedContent expandedContent
        {
            get
            {
                // Example: loader set and children null gives LOADER_ONLY; both set gives PARTIAL;
                // only children set gives ALL; neither gives NOT.
                if (loaderChildrenElement == null)
                {
                    if (children == null) return ExpandedContent.NOT;
                    else return ExpandedContent.ALL;
                }
                else
                {
                    if (children == null) return ExpandedContent.LOADER_ONLY;
                    return ExpandedContent.PARTIAL;
                }
            }
        }

        /// <summary>
        /// A collapsed folder counts as selected when any descendant is selected, because those
        /// descendants have no visible rows of their own.
        /// </summary>
        public override bool IsSelectedInIntervals => IsSelected || IsFolder && !IsExpanded && IsAnyChildSelected;


        readonly IListener listener;



        public ObjectsTreeNodeRegular(IListener listener, ObjectsTreeNodeRegular parent, EntityID id, int level) : base(parent)
        {
            this.listener = listener;
            this.entityId = id;
            this.level = level;
        }



        /// <summary>
        /// Does nothing unless both intermediate nodes exist. The childrenCount out value is not
        /// used; the info node gets ModelChildrenCount directly.
        /// </summary>
        public void RefreshIntermediateNodes()
        {
            if (infoElement != null && loaderChildrenElement != null)
            {
                GetDataForIntermediateNodes(out int childrenCount, out int selectedTotal, out bool someChildrenShown, out int selectedNotVisible);
                infoElement.Refresh(ModelChildrenCount, selectedTotal);
                loaderChildrenElement.RefreshSelectedDataAndView(someChildrenShown, selectedNotVisible);
            }
        }




        public void GetDataForIntermediateNodes(out int childrenCount, out int selectedTotal, out bool someChildrenShown, out int selectedNotVisible)
        {
            childrenCount = ModelChildrenCount;
            selectedTotal = ObjectsTreeNode.model.GetAllSelectedChildrenCount(entityId);
            // True only for a non-empty list; an empty list counts as nothing shown.
            someChildrenShown = children != null && children.Count > 0;
            selectedNotVisible = CalculateSelectedNonVisible();
        }


        public void Collapse()
        {
            expandPriority = ExpandPriority.NOT;
        }

        public void SetExpandByUser()
        {
            expandPriority = ExpandPriority.USER;
        }


        public void ExpandAutoIfNonExpandedByUser()
        {
            // AUTO is set only over NOT, so a USER expansion keeps its priority.
            if (expandPriority != ExpandPriority.USER) expandPriority = ExpandPriority.AUTO;
        }

        /// <summary>
        /// Walks up the parent chain and turns each AUTO into USER, leaving NOT and USER as they
        /// are; this also promotes ancestors above a collapsed node.
        /// </summary>
        public void ReplaceExpandAutoWithUserForThisAndParents()
        {
            var current = this;
            while (current != null)
            {
                if (current.expandPriority == ExpandPriority.AUTO) current.expandPriority = ExpandPriority.USER;
                current = current.parent;
            }
        }





        public bool IsSelected => ObjectsTreeNode.model.GetIsSelected(entityId);
        public bool IsRequredInHierarchy => ObjectsTreeNode.model.GetIsRequiredInHierarchy(entityId);
        public bool IsAnyChildSelected => ObjectsTreeNode.model.GetIsAnyChildsSelected(entityId);
        public bool IsHiddenSelf => ObjectsTreeNode.model.GetIsHiden(entityId);
        public bool IsHiddenInHierarchy => ObjectsTreeNode.model.GetIsHidenInHierarchy(entityId);


        public bool IsHead => ObjectsTreeNode.model.IsHead(entityId);
        public bool IsLoaded => ObjectsTreeNode.model.IsHeadLoaded(entityId);

        /// <summary>
        /// An existing list is logged and its nodes released recursively before being replaced. A
        /// null or empty incoming list is logged but still assigned; a null list leaves
        /// expandedContent at NOT or LOADER_ONLY.
        /// </summary>
        public void SetChildren(List<ObjectsTreeNodeRegular> children)
        {
            if (this.children != null)
            {
                Debug.LogError("children were not null");
                for (int i = 0; i < this.children.Count; i++) this.children[i].ReleaseAndRemoveRecursive();
            }
            if (children == null) Debug.LogError("incoming children list null");
            else if (children.Count == 0) Debug.LogError("incoming children list empty");
            this.children = children;
        }





        /// <summary>
        /// Depth first: descendants go first, then this node's view, child list and intermediate
        /// nodes.
        /// </summary>
        public void ReleaseAndRemoveRecursive()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    children[i].ReleaseAndRemoveRecursive();
                }
            }
            ReleaseAndRemove();
        }

        /// <summary>
        /// Keeps this node's own view; only descendants and the two intermediate nodes are
        /// released.
        /// </summary>
        public void ReleaseAndRemoveChildrenAndLoaderRecurcive()
        {
            ReleaseAndRemoveChildrenRecursive();
            ReleaseAndRemoveIntemediateNodes();
        }

        /// <summary>
        /// The list is cleared and set to null after the recursive release, so expandedContent
        /// falls back to NOT or LOADER_ONLY.
        /// </summary>
        public void ReleaseAndRemoveChildrenRecursive()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    children[i].ReleaseAndRemoveRecursive();
                }
                RemoveChildren();
            }
        }



        /// <summary>
        /// Counts selected descendants that are not covered by a shown child row. Example: the
        /// model reports 7 selected below this node; shown child A is a selected leaf, and child B
        /// is an unselected folder with 3 selected beneath it. The result is 7 - 1 - 3 = 3. A
        /// folder child's descendants are subtracted whether or not it is expanded.
        /// </summary>
        int CalculateSelectedNonVisible()
        {
            int total = ObjectsTreeNode.model.GetAllSelectedChildrenCount(entityId);
            // Reads the field once, so the loop works on the list that was current at the start.
            var children_ = children;
            if (children_ != null)
            {
                foreach (var child in children_)
                {
                    if (ObjectsTreeNode.model.GetIsSelected(child.entityId))
                    {
                        total--;
                    }
                    if (child.IsFolder)
                    {
                        total -= ObjectsTreeNode.model.GetAllSelectedChildrenCount(child.entityId);
                    }
                }
            }
            return total;
        }


        /// <summary>
        /// Only releases the views; ReleaseAndRemoveIntemediateNodes clears the references
        /// afterwards.
        /// </summary>
        void ReleaseIntemediateNodes()
        {
            loaderChildrenElement?.Release();
            infoElement?.Release();
        }

        void ReleaseChildren()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    children[i].Release();
                }
            }
        }

        void RemoveChildren()
        {
            if (children != null)
            {
                children.Clear();
                children = null;
            }
        }


        void ReleaseAndRemove()
        {
            // Own view first, then the direct children's views and the list, then the intermediate
            // nodes. ReleaseAndRemoveRecursive has already handled the deeper levels.
            Release();
            ReleaseAndRemoveChildren();
            ReleaseAndRemoveIntemediateNodes();
        }

        void ReleaseAndRemoveChildren()
        {
            ReleaseChildren();
            RemoveChildren();
        }

        void ReleaseAndRemoveIntemediateNodes()
        {
            ReleaseIntemediateNodes();

            loaderChildrenElement = null;
            infoElement = null;
        }







        // Node + intemediate - children
        public IEnumerable<ObjectsTreeNode> GetRecursiveEnumerationAll()
        {
            // The node itself is always first; the rest is enumerated only if there is any child
            // list or intermediate node.
            yield return this;
            if (children != null || infoElement != null || loaderChildrenElement != null)
            {
                foreach (var child in GetRecursiveEnumerationAllWithoutSelf())
                {
                    yield return child;
                }
            }
        }






        //Intermediate - children
        public IEnumerable<ObjectsTreeNode> GetRecursiveEnumerationAllWithoutSelf()
        {
            // Display order is the info node, then the child rows, then the loader node last.
            if (infoElement != null) yield return infoElement;

            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    var child = children[i];
                    // A collapsed child is a single row. An expanded child yields itself and then
                    // its subtree, or only itself if it has no children yet.
                    if (!child.IsExpanded)
                    {
                        yield return child;
                    }
                    else
                    {
                        foreach (var subChild in child.GetRecursiveEnumerationAll())
                        {
                            yield return subChild;
                        }
                    }
                }
            }

            if (loaderChildrenElement != null) yield return loaderChildrenElement;
        }








        // Node + regular - children - 
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllReqular()
        {
            // Same order as GetRecursiveEnumerationAll, but regular nodes only, with no info or
            // loader nodes.
            yield return this;
            foreach (var child in GetRecursiveEnumerationAllReqularWithoutSelf())
            {
                yield return child;
            }
        }


        // regular - children - 
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllReqularWithoutSelf()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    var child = children[i];
                    if (!child.IsExpanded)
                    {
                        yield return child;
                    }
                    else
                    {
                        foreach (var subChild in child.GetRecursiveEnumerationAllReqular())
                        {
                            yield return subChild;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Yields collapsed direct children. Inside an expanded child's subtree it yields only
        /// collapsed folders; the expanded child itself is skipped.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> DEV_GetRecursiveEnumerationUnExpandedNodes()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    var child = children[i];
                    if (!child.IsExpanded)
                    {
                        yield return child;
                    }
                    else
                    {
                        foreach (var subChild in child.GetRecursiveEnumerationAllReqular())
                        {
                            if (subChild.IsFolder && !subChild.IsExpanded)
                            {
                                yield return subChild;
                            }
                        }
                    }
                }
            }
        }







        /// <summary>
        /// Pre-order. It descends into every child list, even below collapsed nodes whose list is
        /// still set.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllExpandedFolders()
        {
            if (IsExpandedFolder) yield return this;
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    foreach (var result in children[i].GetRecursiveEnumerationAllExpandedFolders()) yield return result;
                }
            }
        }



        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationChildrenHeads()
        {
            if (children != null)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    foreach (var result in children[i].GetRecursiveEnumerationAllHeads()) yield return result;
                }
            }
        }

        /// <summary>
        /// Stops at the first node that is not a head. Below a lowest head, no further heads are
        /// searched.
        /// </summary>
        public IEnumerable<ObjectsTreeNodeRegular> GetRecursiveEnumerationAllHeads()
        {
            if (IsHead)
            {
                yield return this;
                if (!model.IsLowestHead(entityId))
                {
                    foreach (var result in GetRecursiveEnumerationChildrenHeads()) yield return result;
                }
            }
        }



        /// <summary>
        /// Either may be null. Previous references are replaced without being released.
        /// </summary>
        public void SetIntermediateNodes(ObjectsTreeInfoNode infoElement, ObjectsTreeLoaderChildrenNode loaderNode)
        {
            this.infoElement = infoElement;
            loaderChildrenElement = loaderNode;
        }



















        /// <summary>
        /// Only ViewMain is tested because Create and Release set and clear both views together.
        /// </summary>
        public bool IsViewExist => ViewMain != null;
        ObjectsTreeElementViewMain ViewMain;
        ObjectsTreeElementViewCheckbox ViewCheckbox;

        public void SetPosition(float x, float y)
        {
            // Both views get the same coordinates, each within its own content transform.
            if (IsViewExist)
            {
                ViewMain.SetPosition(x, y);
                ViewCheckbox.SetPosition(x, y);
            }
        }


        public override void RefreshView()
        {
            if (IsViewExist)
            {
                // The root row is never refreshed from the model.
                if (!entityId.IsEmpty)
                {
                    ViewMain.Refresh(this);
                    ViewCheckbox.Refresh(IsSelected);
                }
            }
        }



        /// <summary>
        /// Must be undone by UnsubscribeFromView before the views are recycled, so that a reused
        /// view no longer calls back into this node.
        /// </summary>
        protected void SubscribeForView()
        {
            ViewMain.OnAreaClick += ViewMain_OnAreaClick;
            ViewMain.OnAreaRightClick += ViewMain_OnAreaRightClick;
            ViewMain.OnAreaDoubleClick += ViewMain_OnAreaDoubleClick;
            ViewMain.OnExpandClick += ViewMain_OnExpandClick;

            ViewCheckbox.OnClick += ViewCheckbox_OnClick;
        }


        protected void UnsubscribeFromView()
        {
            ViewMain.OnAreaClick -= ViewMain_OnAreaClick;
            ViewMain.OnAreaRightClick -= ViewMain_OnAreaRightClick;
            ViewMain.OnAreaDoubleClick -= ViewMain_OnAreaDoubleClick;
            ViewMain.OnExpandClick -= ViewMain_OnExpandClick;

            ViewCheckbox.OnClick -= ViewCheckbox_OnClick;
        }



        private void ViewMain_OnAreaRightClick()
        {
            listener?.Node_OnAreaRightClick(this);
        }

        private void ViewMain_OnAreaClick()
        {
            listener?.Node_OnAreaClick(this);
        }

        private void ViewMain_OnAreaDoubleClick()
        {
            listener?.Node_OnAreaDoubleClick(this);
        }

        private void ViewMain_OnExpandClick()
        {
            listener?.Node_OnToggleExpandClick(this);
        }

        private void ViewCheckbox_OnClick()
        {
            // The checkbox event always goes to listener, with no null check.
            listener.Node_OnCheckboxClick(this);
        }


        public override void Release()
        {
            // Order: BeforeRelease, unsubscribe, recycle, then drop the references. A second call
            // does nothing because IsViewExist is then false.
            if (IsViewExist)
            {
                ViewMain.BeforeRelease();
                ViewCheckbox.BeforeRelease();

                UnsubscribeFromView();
                ViewMain.CallRecycle();
                ViewCheckbox.CallRecycle();
                ViewMain = null;
                ViewCheckbox = null;
            }
        }




        public void Create(ObjectsTreeElementViewCheckbox checkboxPrefab, RectTransform content1, ObjectsTreeElementViewMain mainPrefab, RectTransform content2)
        {
            // Views are created at most once; a repeated call keeps the existing ones.
            if (IsViewExist) return;

            ViewCheckbox = checkboxPrefab.Spawn(content1);
            ViewMain = mainPrefab.Spawn(content2);

            SubscribeForView();
            // Subscribes before the first refresh, so the new view shows current data at once.
            RefreshView();
        }


        public void MoveViewItemsToTransforms(RectTransform content1, RectTransform content2)
        {
            if (IsViewExist)
            {
                // worldPositionStays false keeps the local position, rotation and scale values
                // under the new parent.
                ViewCheckbox.GAME_OBJ.transform.SetParent(content1, false);
                ViewMain.GAME_OBJ.transform.SetParent(content2, false);
            }
        }




        /// <summary>
        /// Measured once from the first view that exists and never reset here, so a later name
        /// change keeps the old width.
        /// </summary>
        float? lastPreferredWidth;


        public override float? GetPreferredWidth()
        {
            // Stays null while no view has existed, and so returns null.
            if (lastPreferredWidth == null && ViewMain != null)
            {
                lastPreferredWidth = ViewMain.GetPreferredWidth();
            }
            return lastPreferredWidth;
        }


        public override void RefreshSelectionBorders(bool previousHasTheBorders)
        {
            ViewMain?.RefreshSelectionBorders(previousHasTheBorders);
        }



        public override bool HasSelectionBorders()
        {
            // Returns false when there is no view.
            return ViewMain?.HasSelectionBorders() ?? false;
        }
    }
}
