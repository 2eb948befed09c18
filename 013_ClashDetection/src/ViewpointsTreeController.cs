/*
 * Drives a virtualized tree of viewpoints and their catalogs. Layout walks the document tree from
 * RootModel and gives each unfiltered visible node one elemHeight row, but spawns views only for
 * rows that overlap the scroll window. A separate holder pins a copy of the catalog that owns the
 * topmost rows when that catalog's own row has scrolled away. Expanded catalogs are kept in
 * openedCatalogsCache and the selection in SelectedNodes; both are pruned when the viewpoints
 * manager reports hierarchy changes or deletions. A non-empty search box switches layout to a flat
 * list of title matches. Drag-and-drop moves floating copies of the selected rows, marks a drop
 * slot, and on drop re-parents or reorders the selected nodes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using amazon.lib;
using aux;
using documents;
using ui5;
using ClashDetection;
using Threading = System.Threading;
using settings;
using System.Threading.Tasks;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// viewpoints tree controller
/// tree structure: 
///  - 'top offset' is the amount of scrolling in units,
///  - catalogs and stored viewpoints are shown as items
///  - expanded node is that inside root catalog which top offset is equal to or more than the current top offset (there might be missing deeply nested catalog)
/// </summary>
public sealed class ViewpointsTreeController : TreeController, IDragableController
{
    /// <summary>
    /// Carries a viewpoint name and a folder name as one value.
    /// </summary>
    public struct ParametersOfViewpointCreation
    {
        public string viewpointName;
        public string folderName;
    }

    [HeaderAttribute("Toolbar")]
    [NonSerialized] private Toggle5 filterPanelElement;
    /// <summary>
    /// Its click flips filterController visibility, and RefreshToolbar sets its state to show
    /// whether the scene-change-type filter narrows the list.
    /// </summary>
    [SerializeField] private ButtonToggle5 isFilteredElement;
    [SerializeField] private Button createNewViewpointElement;
    [SerializeField] private Button createNewFolderElement;
    [SerializeField] private ViewpointsContextMenuController moreMenuController;
    /// <summary>
    /// CanvasGroups fetched from the two create buttons in Start; RefreshToolbar writes their
    /// interactable flag, so it needs Start to have run first.
    /// </summary>
    [NonSerialized] private CanvasGroup createNewViewpointElementBlocker;
    [NonSerialized] private CanvasGroup createNewFolderElementBlocker;
    /// <summary>
    /// Blockers of the more-menu entries, copied from moreMenuController right after its Initialize
    /// call in Start.
    /// </summary>
    [NonSerialized] private Selectable setHomeElementBlocker;
    [NonSerialized] private Selectable deleteElementBlocker;
    [NonSerialized] private Selectable createPerLevelElementBlocker;

    [HeaderAttribute("Search")]
    [SerializeField]
    private SimpleFilterViewImpl5 searchInputElement;
    [SerializeField]
    private MultistateArea5 lockAppearanceToggle;
    [SerializeField]
    private ZText noMatchesFoundElement;
    /// <summary>
    /// Every use of this controller checks it for null first.
    /// </summary>
    [NonSerialized]
    [HeaderAttribute("Filter")]
    private ViewpointsFilterController filterController;
    /// <summary>
    /// Hosts the pinned copy of InvisibleExpandedNode. Its height moves the line below which rows
    /// count as hidden, and while it is active it widens the top auto-scroll zone during drags.
    /// </summary>
    [HeaderAttribute("Expanded node")]
    [SerializeField]
    private RectTransform expandedNodeHolder;
    /// <summary>
    /// Parent transform for the floating copies created by SpawnDragable.
    /// </summary>
    [HeaderAttribute("Dragables")]
    [SerializeField]
    private RectTransform dragablesHolder;

    /// <summary>
    /// Catalogs currently expanded. The RootModel setter puts the root in here, so its children
    /// form the top level. Every layout walk, index calculation and keyboard move reads this set
    /// through IsNodeOpened.
    /// </summary>
    private readonly HashSet<documents.DocumentNode> openedCatalogsCache = new HashSet<documents.DocumentNode>();

    /// <summary>
    /// Ordered selection. Index 0 is FirstSelectedNode, which serves as the anchor for shift
    /// ranges, keyboard moves and new-item placement.
    /// </summary>
    private readonly IList<documents.DocumentNode> _selectedNodes = new List<documents.DocumentNode>();

    /// <summary>
    /// Content height in units from the last layout pass. During a search a zero here makes
    /// RepaintSearchPanel show the no-matches text.
    /// </summary>
    private float heightCache;

#pragma warning disable 414
    /// <summary>
    /// Indent in units added for each nesting level below the top level.
    /// </summary>
    private const int layoutGrid = 12;
#pragma warning restore 414

    private documents.DocumentNode _invisibleExpandedNode;

    /// <summary>
    /// Last row painted by RepaintNode. GetHoveredNodeView falls back to it when the pointer is in
    /// the viewport but over no row, such as the empty space under the last row.
    /// </summary>
    private documents.DocumentNode lastRepaintedNode;

    private documents.DocumentNode _root;

    /// <summary>
    /// The ContextMenu attribute also lets this refresh be run from the component's menu in the
    /// Unity inspector.
    /// </summary>
    [ContextMenu("Refresh")]
    protected override void Refresh()
    {
        base.Refresh();


        RepaintSearchPanel();
        RefreshToolbar();
        RefreshFilters();

        RefreshDragables();
    }

    /// <summary>
    /// The first base pass places rows at the current offset, so GetInvisibleExpandedNode can read
    /// their rect positions from model2viewCache. Assigning InvisibleExpandedNode can toggle the
    /// pinned holder, so rows are laid out again before the pinned copy is spawned.
    /// </summary>
    protected override void RefreshNodes()
    {
        // solve vertical scroll thumb size and position
        base.RefreshNodes();
        // find node which top value is >= viewport's y offset
        InvisibleExpandedNode = GetInvisibleExpandedNode();
        // reffresh node as usually
        base.RefreshNodes();
        RepaintInvisibleExpandedNode(InvisibleExpandedNode);
    }

    // repaint nodes inside given scroll area

    protected override float RefreshNodes(float minY, float maxY)
    {
        // Tree mode walks the hierarchy with indentation. Search mode lays out SearchResult as a
        // flat list.
        if (!IsSearchActive)
        {
            // When the walk ends more than one row above maxY, the whole tree fit and the result
            // replaces the cache, so collapsing can shrink it. For example, with elemHeight 24 and
            // maxY 480, a walk ending at 300 gives 300-480 = -180 < -25 and is taken as is.
            // Otherwise the walk stopped early with an estimate, and the larger of the estimate
            // and the old cache is kept.
            var siblingIndex = 0;
            // elements are sorted from top node to bottom, start from the root
            var lastRefreshHeight = RefreshNode(RootModel, 0, 0, minY, maxY, ref siblingIndex);
            // cache height value, if visible node is lower that last node
            if (lastRefreshHeight - maxY < -(elemHeight + 1))
                heightCache = lastRefreshHeight;
            else
                heightCache = Mathf.Max(lastRefreshHeight, heightCache);
        }
        else
        {
            var siblingIndex = 0;
            float y = 0;
            // Null and filtered entries add no height. Once a painted row passes maxY, the loop
            // stops visiting entries.
            for (int count = SearchResult.Count, i = 0; i < count; i++)
            {
                var node = SearchResult[i];
                if (node == null)
                {
                    continue;
                }
                y = Refresh(node, y, minY, maxY, ref siblingIndex);
                if (y <= maxY)
                {
                    continue;
                }
                // Each remaining entry, including nulls, is estimated as one row. For example, 100
                // results that stop at i = 20 add 79 * elemHeight.
                y += (count - i - 1) * elemHeight;
                break;
            }

            // Search height is assigned directly, not maxed with the old value, so a shorter
            // result list shrinks the scroll range at once.
            heightCache = y;
        }
        return heightCache;
    }

    /// <summary>
    /// Depth-first layout of one node and its expanded descendants. It returns the y just below the
    /// subtree. A filtered node hides its whole subtree and takes no height. The root takes no row
    /// itself, but its children do.
    /// </summary>
    private float RefreshNode(documents.DocumentNode node, int contentOffsetX, float y, float minY, float maxY, ref int siblingIndex)
    {
        if (node == null)
            return y;
        if (IsNodeFiltered(node))
            return y;

        var nodeType = node.NodeType;
        // current node top offset
        var nextOffset = y;
        // find out next node top offset
        y = nodeType != DocumentNodeTypeEnum.Root ? y + elemHeight : y;
        // check if we are inside scroll area
        var parent = node.Parent as documents.DocumentNode;
        // Only children of a real catalog are indented. The root and its direct children stay at
        // 0, so a node at depth d below the root gets (d-1)*12 units.
        contentOffsetX += parent != null && parent.NodeType != DocumentNodeTypeEnum.Root
            ? layoutGrid
            : 0;

        // The row spans [nextOffset, y) and is painted only if that span overlaps [minY, maxY].
        // siblingIndex counts painted rows only.
        if (!(y < minY || nextOffset > maxY) && nodeType != DocumentNodeTypeEnum.Root)
            RepaintNode(node, contentOffsetX, nextOffset, siblingIndex++);

        if (IsNodeOpened(node))
        {
            var childrenCount = node.ChildrenCount;
            // If the subtree starts below the window, each direct child is counted as one row
            // without recursing. This undercounts when children are themselves expanded, which is
            // why the tree branch of RefreshNodes keeps the larger cached height.
            if (y > maxY)
            {
                y += childrenCount * elemHeight;
                return y;
            }
            var i = 0;
            // The loop stops recursing once y reaches maxY. Children not visited are then added as
            // one row each below.
            for (; i < childrenCount && y < maxY; i++)
            {
                var child = node.GetChild(i) as documents.DocumentNode;
				y = RefreshNode(child, contentOffsetX, y, minY, maxY, ref siblingIndex);
            }
            if (i < childrenCount)
            {
                y += (childrenCount - i) * elemHeight;
            }
        }
        return y;
    }

    /// <summary>
    /// Flat counterpart of RefreshNode for search results: no recursion, no indentation, and one
    /// row per unfiltered node.
    /// </summary>
    private float Refresh(documents.DocumentNode node, float y, float minY, float maxY, ref int siblingIndex)
    {
        if (node == null)
        {
            return y;
        }
        if (IsNodeFiltered(node))
        {
            return y;
        }

        // current node top offset
        var nextOffset = y;
        // find out next node top offset
        y = y + elemHeight;
        // check if we are inside scroll area
        if (y >= minY && nextOffset <= maxY)
        {
            var contentOffsetX = 0;
            RepaintNode(node, contentOffsetX, nextOffset, siblingIndex++);
        }
        return y;
    }

    /// position indicator, that appears when expanded node is from the top and scrolled like lack of elements
    private void RepaintInvisibleExpandedNode(documents.DocumentNode node)
    {
        // The holder is synced first, so it is hidden and nothing is spawned when node is null.
        RefreshInvisibleExpandedNodePlaceholder();
        if (node == null)
        {
            return;
        }

        // The view is spawned under expandedNodeHolder instead of the scrolling content.
        var view = Spawn(node, (int)node.NodeType, expandedNodeHolder) as DocumentNodeView;
        if (view == null)
        {
            return;
        }

        // The pinned copy sits at y 0 with sibling 0 and no indent, and it never gets the
        // current-viewpoint mark.
        view.Refresh(0f, 0, 0, false);
        view.Refresh(node);
        var isNodeSelected = IsNodeSelected(node);
        view.Refresh(isNodeSelected);
    }

    private void RefreshInvisibleExpandedNodePlaceholder()
    {
        expandedNodeHolder.gameObject.SetActive(InvisibleExpandedNode != null);
    }

    /// <summary>
    /// Assigning the same value does nothing. A change toggles the holder and requests another
    /// refresh, which lets RefreshNodes settle in later passes.
    /// </summary>
    public documents.DocumentNode InvisibleExpandedNode
    {
        get { return _invisibleExpandedNode; }
        private set
        {
            if (_invisibleExpandedNode == value)
            {
                return;
            }

            _invisibleExpandedNode = value;
            RefreshInvisibleExpandedNodePlaceholder();
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Chooses the catalog to pin. It looks at rendered rows whose parent is a real catalog and
    /// whose bottom edge reaches below TopOffset plus the holder height, and whose top is above the
    /// view bottom. Of these, the row with the smallest top offset wins and its parent is returned.
    /// A candidate is dropped if its parent's own row is rendered at or below TopOffset, because
    /// the parent is then still visible.
    /// </summary>
    private documents.DocumentNode GetInvisibleExpandedNode()
    {
        if (IsSearchActive)
        {
            return null;
        }
        // Rows ending above this line are covered by the holder. For example, with TopOffset 100
        // and a holder 24 high, a row spanning 96..120 is ignored and a row spanning 120..144
        // qualifies.
        var invisibleExpandedNodeHeight = TopOffset + expandedNodeHolder.rect.height;
        var viewCapacity = TopOffset + ViewHeight;

        var stackedOffsetY = TopOffset;

        documents.DocumentNode maxNodeCached = null;
        var maxOffsetYCached = float.MaxValue;

        foreach (var pair in model2viewCache)
        {
            var lumpNode = pair.Key as documents.DocumentNode;
            // skip already found node
            if (maxNodeCached == lumpNode)
            {
                continue;
            }

            // Top-level rows have the root as parent and never cause a pin.
            var parent = lumpNode.Parent as documents.DocumentNode;
            // skip root node
            if (parent == null || parent.NodeType == DocumentNodeTypeEnum.Root)
            {
                continue;
            }

            var rectTransform = pair.Value.rect;
            var nodeHeight = rectTransform.sizeDelta.y;
            // Anchored y grows negative downward, so negating it gives the row's top offset in
            // scroll units; RepaintNode writes it with the same sign.
            var nodeOffsetY = -rectTransform.anchoredPosition.y;
            var nodeCapacity = nodeOffsetY + nodeHeight;

            // skip too old nodes
            if (maxOffsetYCached <= nodeOffsetY ||
                nodeCapacity <= invisibleExpandedNodeHeight ||
                nodeOffsetY >= viewCapacity)
            {
                continue;
            }

            var parentView = GetView(parent);
            // if view is already rendered - then check it position
            if (parentView != null)
            {
                var parentViewOffsetY = -parentView.rect.anchoredPosition.y;

                // The parent's row is at or below the top edge, so it is on screen and needs no
                // pinned copy.
                if (stackedOffsetY <= parentViewOffsetY)
                {
                    continue;
                }
            }

            // candidate node was found
            maxNodeCached = parent;
            maxOffsetYCached = nodeOffsetY;
        }

        return maxNodeCached;
    }

    /// <summary>
    /// Pushes position, indent, sibling order, node data, selection and drop-marker flags into the
    /// node's spawned view.
    /// </summary>
    private void RepaintNode(documents.DocumentNode node, int contentOffsetX, float y, int siblingIndex)
    {
        var view = Spawn(node, (int)node.NodeType) as DocumentNodeView;
        if (view == null)
        {
            return;
        }
        this.lastRepaintedNode = node;

        // The current-viewpoint mark goes to the row whose node is the manager's AppliedViewPoint.
        var isCurrentViewpoint = Scene.vimRoot != null && node == Scene.vimRoot.ViewpointsManager.AppliedViewPoint;
        var isNodeSelected = IsNodeSelected(node);

        // The offset is negated because rows go down along negative anchored y.
        view.Refresh(-y, siblingIndex, contentOffsetX, isCurrentViewpoint);
        view.Refresh(node);
        view.Refresh(isNodeSelected);
        view.Refresh(node == aboveDroppedOnNode, node == belowDroppedOnNode);
    }

    /// <summary>
    /// Syncs toolbar and more-menu availability with the current selection, filter and project
    /// permissions. It runs on refresh and whenever permissions change.
    /// </summary>
    private void RefreshToolbar()
    {
        if (filterPanelElement != null)
        {
            filterPanelElement.SetState(filterController.IsVisible);
        }

        if (isFilteredElement != null)
        {
            // With no scene the filter reads as 0, and 0 counts as unfiltered, the same as All.
            var sceneChangeTypeFilter = Scene.vimRoot != null ? Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter : 0;
            var filtered = sceneChangeTypeFilter != SceneChangeTypeEnum.All && sceneChangeTypeFilter != 0;
            isFilteredElement.SetState(filtered);
        }

        // Home counts as selected if it is anywhere in the selection, not only at index 0.
        var isHomeSelected = Scene.vimRoot != null && IsNodeSelected(Scene.vimRoot.ViewpointsManager.HomeViewPoint);

        var isEditable = LoadedProject.IsProjectOperationEnabled(OP.VIEWPOINT_EDIT_TOOLBAR);
        createNewFolderElementBlocker.interactable = isEditable;
        createNewViewpointElementBlocker.interactable = isEditable;
        // Set-home needs exactly one selected Item that is not already home, plus its own
        // permission.
        setHomeElementBlocker.interactable = SelectedNodes.Count == 1 && FirstSelectedNode != null &&
            FirstSelectedNode.NodeType == DocumentNodeTypeEnum.Item &&
            !isHomeSelected &&
            LoadedProject.IsProjectOperationEnabled(OP.VIEWPOINT_SETHOME);
        // Delete needs any selection that does not include home, plus edit rights.
        deleteElementBlocker.interactable = FirstSelectedNode != null && !isHomeSelected && isEditable;
        createPerLevelElementBlocker.interactable = isEditable;

        RefreshLockViewpointsAppearance();
    }

    private void RefreshLockViewpointsAppearance()
    {
        lockAppearanceToggle.State = Settings.LockViewpointsAppearance.Value ? 1 : 0;
    }

    private void RefreshFilters()
    {
        if (filterController != null)
        {
            filterController.Refresh();
        }
    }

    /// <summary>
    /// The spinner is shown only while a search is active and still running.
    /// </summary>
    private void RepaintSearchPanel()
    {
        var isSearchInProgress = IsSearchActive && IsSearchInProgress;
        BottomToolbarProgress.Instance.ToggleViewpointsProgress(isSearchInProgress);
        // A zero cached height during a search means the flat list painted no rows.
        if (IsSearchActive && Mathf.Approximately(heightCache, 0f))
            noMatchesFoundElement.gameObject.SetActive(true);

        else
            noMatchesFoundElement.gameObject.SetActive(false);
    }
    private void RefreshDragables()
    {
    }

    /// move view port so given node rect occupies more area
    /// make it a bit short for offset top node
    protected override void PlaceViewInVisibleArea(NodeView nodeView, bool isForwardScrolling)
    {
        // Leaves the scroll untouched when the row already lies within [TopOffset,
        // TopOffset+ViewHeight]; otherwise IsViewInRenderedArea supplies the shift.
        if (nodeView == null)
        {
            return;
        }

        var verticalOffset = 0;
        var minY = TopOffset + verticalOffset;
        var maxY = TopOffset + ViewHeight - verticalOffset;

        var rect = nodeView.rect;
        float topOffset;
        // nothing to do, if the viewpoint is already placed in rendered area
        if (CollectionController.IsViewInRenderedArea(rect, minY, maxY, out topOffset))
        {
            return;
        }

        // to calculate more precisely we are shifting up, if it is a regular viewpoints navigation
        if (Mathf.Approximately(rect.anchoredPosition.y, 0f) && !isForwardScrolling)
        {
            // For a row at anchored y 0 while moving up, a fixed upward shift of 48 units replaces
            // the computed one.
            topOffset = -48;
        }
        TopOffset += topOffset;
    }

    #region tree utilities

    /// <summary>
    /// Row index of node as if all its ancestors were expanded. It starts at 1 for the node itself.
    /// At each level it adds the unfiltered siblings before the node, but not their subtrees, plus
    /// one for the parent. It returns -1 if the node or any ancestor is filtered or a parent does
    /// not list its child.
    /// </summary>
    protected override int GetNodeIndexInUnfoldedTree(INode node)
    {
        var documentNode = node as documents.DocumentNode;
        if (documentNode == null)
        {
            return -1;
        }

        // don't care about filtered items 
        if (IsNodeFiltered(documentNode))
        {
            return -1;
        }
        // Example: X at child index 2 under A, with two unfiltered siblings before it, and A first
        // under the root. X's level gives 1+2+1 = 4, A's level gives 5, and the climb ends at the
        // root, so 5 is returned.
        int index = 1;
        // After node = parent, the update expression reads the new node's parent, so the loop
        // climbs one level per pass until it passes the root.
        for (var parent = node.Parent as documents.DocumentNode; parent != null; parent = node.Parent as documents.DocumentNode)
        {
            // don't care about filtered items 
            if (IsNodeFiltered(parent))
            {
                return -1;
            }
            var childIndex = parent.IndexOf(node);
            if (childIndex == -1)
                return -1;

            // add the amount of elements located before the given one
            for (var elementIndex = 0; elementIndex < childIndex; elementIndex++)

            {
                var child = parent.GetChild(elementIndex) as documents.DocumentNode;
                if (IsNodeFiltered(child))
                {
                    continue;
                }
                index++;
            }
            index++;
            node = parent;
        }
        return index;
    }

    /// <summary>
    /// Row index in the tree as currently expanded, counted by GetNodeIndex's pre-order walk
    /// starting from -1, so the root gets 0.
    /// </summary>
    protected override int GetNodeIndexInTree(INode node)
    {
        var documentNode = node as documents.DocumentNode;
        if (documentNode == null)
        {
            return -1;
        }
        if (RootModel == null)
        {
            return -1;
        }
        // don't care about filtered items 
        if (IsNodeFiltered(documentNode))
        {
            return -1;
        }
        // Starting at -1 means the root's own increment lands on 0. For example, with root, a
        // collapsed A, then B, the results are 0, 1 and 2.
        var index = -1;
        GetNodeIndex(documentNode, RootModel, ref index);
        return index;
    }

    /// <summary>
    /// Pre-order count of rows up to and including reference; returns true once it is reached. A
    /// filtered node and its subtree add nothing. A collapsed catalog counts only as its own row.
    /// index keeps growing across calls, so callers choose the starting value.
    /// </summary>
    private bool GetNodeIndex(documents.DocumentNode reference, documents.DocumentNode root, ref int index)
    {
        // don't care about filtered items (including all the subsequent elements)
        if (IsNodeFiltered(root))
        {
            return false;
        }
        index++;
        if (reference == root)
        {
            return true;
        }
        if (root.ChildrenCount == 0)
        {
            return false;
        }

        // Children of a collapsed catalog are not on screen, so they are not counted.
        if (!IsNodeOpened(root))
        {
            return false;
        }
        for (int i = 0; i < root.ChildrenCount; i++)
        {
            var child = root.GetChild(i) as documents.DocumentNode;
            if (GetNodeIndex(reference, child, ref index))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True only if node's view was rendered in the current frame and its bottom edge, top plus
    /// elemHeight, reaches minY.
    /// </summary>
    private bool IsParentInVisibleScrollArea(INode node, float minY, float maxY)
    {
        if (node == null)
        {
            return false;
        }

        var view = GetView(node);
        if (view == null)
        {
            return false;
        }

        // view was not rendered in the current frame
        if (view.WasRenderedInFrame < Time.renderedFrameCount)
        {
            return false;
        }

        // Rect y is negated to get a downward offset, in the same way as in
        // GetInvisibleExpandedNode.
        if (-view.rect.position.y + elemHeight < minY)
        {
            return false;
        }
        return true;
    }

    #endregion

    public bool IsNodeOpened(documents.DocumentNode node)
    {
        return openedCatalogsCache.Contains(node);
    }

    /// <summary>
    /// Decides whether a node is left out of layout, search and navigation. Null nodes and fake
    /// catalogs are always out, and nodes that are not viewpoints, such as catalogs, are always in.
    /// A viewpoint is out when the manager filter is nonzero and shares no set bit with its
    /// ViewpointType.
    /// </summary>
    public bool IsNodeFiltered(documents.DocumentNode node)
    {
        if (node == null)
        {
            return true;
        }

        if (node.NodeType == DocumentNodeTypeEnum.FakeCatalog)
        {
            return true;
        }

        var documentMarker = node as ViewpointNode;
        if (documentMarker == null)
        {
            return false;
        }

        // With no scene loaded the filter is taken as 0, which hides nothing.
        var filter = Scene.vimRoot != null ? Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter : 0;

        if (filter == 0)
        {
            return false;
        }

        var type = documentMarker.ViewpointType;
        // Bitwise test. For example, a filter with bits 0101 hides a viewpoint of type 0010 but
        // shows one of type 0100.
        return (filter & type) == 0;
    }

    /// <summary>
    /// Besides the base reset, it clears the height cache, drops the pinned catalog and cancels any
    /// drag with its markers and floating copies.
    /// </summary>
    protected override void ResetView()
    {
        base.ResetView();
        ResetHeight();
        InvisibleExpandedNode = null;
        ResetDragData();
    }

    private void ResetHeight()
    {
        heightCache = 0;
    }

    /// <summary>
    /// Only the height cache is cached here, so the next layout measures from zero.
    /// </summary>
    protected override void ResetCaches()
    {
        ResetHeight();
    }

    /// <summary>
    /// Reads the current settings through the service singleton on each access.
    /// </summary>
    private Paramerters Settings { get { return Singleton<SettingsService>.Instance.CurrentSettings; } }

    /// <summary>
    /// Wires the toolbar, search, menu, drag and settings handlers. Viewpoints-manager events are
    /// subscribed inside the SceneLoaded handler, against whatever vimRoot exists when each scene
    /// finishes loading. RootModel is assigned last, from the scene present now.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        // restore previous state
        SceneLoader.Instance.SceneLoaded += () =>
        {
            if (Scene.vimRoot != null)
            {
                // A different type filter changes which rows exist, so the height cache and pinned
                // catalog are reset along with the repaint.
                Scene.vimRoot.ViewpointsManager.OnSceneChangeTypeFilterWasChanged += delegate { ResetViewAndRefresh(); };

                Scene.vimRoot.ViewpointsManager.OnHierarchyWasChanged += delegate
                {
                    // The RootModel setter acts only on a different root object, and when it does
                    // it also clears the expanded set.
                    RootModel = Scene.vimRoot?.ViewpointsManager?.Root;

                    // remove all nodes which were removed from the tree
                    var toRemove = new HashSet<documents.DocumentNode>();
                    // Detached nodes, those with no parent that are not the root, are dropped from
                    // the selection. Removals are collected first because changing a collection
                    // while it is enumerated throws.
                    foreach (var selectedNode in SelectedNodes)
                    {
                        if (selectedNode.Parent != null || selectedNode == RootModel)
                        {
                            continue;
                        }
                        toRemove.Add(selectedNode);
                    }

                    foreach (var node in toRemove)
                    {
                        SelectedNodes.Remove(node);
                    }

                    // The same pass prunes detached catalogs from the expanded set, reusing the
                    // cleared buffer.
                    toRemove.Clear();
                    foreach (var node in openedCatalogsCache)
                    {
                        if (node.Parent != null || node == RootModel)
                        {
                            continue;
                        }
                        toRemove.Add(node);
                    }

                    foreach (var node in toRemove)
                    {
                        openedCatalogsCache.Remove(node);
                    }

                    FireRefreshRequest();
                };

                // Deleted nodes lose selection and expansion and have their views released before
                // the repaint.
                Scene.vimRoot.ViewpointsManager.OnNodesWereDeleted += delegate (ICollection<documents.DocumentNode> deletedNodes)
                {
                    foreach (var node in deletedNodes)
                    {
                        SelectedNodes.Remove(node);
                        openedCatalogsCache.Remove(node);
                        ReleaseNode(node);
                    }
                    ReleaseNodes();
                    FireRefreshRequest();
                };

                // Repaints so the current-viewpoint mark moves. If the applied viewpoint has no
                // rendered view, the next refresh is asked to centre its tree index.
                Scene.vimRoot.ViewpointsManager.OnViewpointWasApplied += delegate (ViewpointNode viewpoint)
                {
                    FireRefreshRequest();
                    if (viewpoint == null)
                        return;

                    // not sure, that the element is rendered
                    var view = GetView(viewpoint);
                    if (view != null)
                        return;

                    // try to show the view, that are being applied, if it's not rendered
                    this._indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree(viewpoint);
                };
            }
        };

        // The demultiplexer forwards drag events back to this controller through its
        // IDragableController members.
        dragDemultiplexer = GetComponentInChildren<DragDemultiplexer>();
        dragDemultiplexer.DragableController = this;

        if (filterController != null)
        {
            filterController.VisibilityWasChanged += FireRefreshRequest;
        }

        if (isFilteredElement != null)
        {
            isFilteredElement.clickCallback += delegate
            {
                if (filterController != null)
                {
                    filterController.IsVisible = !filterController.IsVisible;
                }
            };
        }

        // Every change of the box goes through FireRefreshSearch, which debounces non-empty input.
        searchInputElement.OnFilterValueChanged += FireRefreshSearch;

        createNewViewpointElement.onClick.AddListener(OnCreateNewViewpointHandler);
        createNewViewpointElementBlocker = createNewViewpointElement.GetComponent<CanvasGroup>();
        createNewFolderElement.onClick.AddListener(CreateNewFolder);
        createNewFolderElementBlocker = createNewFolderElement.GetComponent<CanvasGroup>();

        moreMenuController.Initialize();
        setHomeElementBlocker = moreMenuController.setHomeElementBlocker;
        deleteElementBlocker = moreMenuController.deleteElementBlocker;
        createPerLevelElementBlocker = moreMenuController.createPerLevelElementBlocker;
        moreMenuController.OnSetHome += SetHome;
        moreMenuController.OnDelete += DeleteNodesHandler;
        moreMenuController.OnCreatePerLevel += HandleCreateViewpointsByLevel;



        // Permission changes can enable or disable toolbar entries, so only the toolbar is
        // re-evaluated.
        vim.Marker.api.OnPermissionsChanged += RefreshToolbar;

        Settings.LockViewpointsAppearance.OnChanged += LockViewpointsAppearance_OnChanged;
        // Only left clicks flip the lock; the OnChanged handler above then updates the toggle and
        // repaints.
        lockAppearanceToggle.Area.onPointerClickWasOccurred += (data) =>
        {
            if (data.button == PointerEventData.InputButton.Left)
            {
                Settings.LockViewpointsAppearance.Value = !Settings.LockViewpointsAppearance.Value;
            }
        };

        // Covers a scene that is already loaded before Start.
        RootModel = Scene.vimRoot?.ViewpointsManager?.Root;
    }

    /// <summary>
    /// Opens the per-level creation popup when the rights helper allows it. Otherwise it shows an
    /// information box formatted from a localized caption.
    /// </summary>
    private void HandleCreateViewpointsByLevel()
    {
        if (ClashTestsRightsHelper.IsEvvirelPlusEnabledOrLocalProject())
        {
            ViewpointsPerLevelPopup.Instance.Show();
            return;
        }

        // Displaying a message about extended functionality not being available
        var message = string.Format(
            UserText.SomeFeature_NoEvvirelPlusCaption,
            "",
            ClashTestsRightsHelper.NormeraPlusRed);
        MessageBoxPopup.Instance.ShowInformation(message);
    }

    private void LockViewpointsAppearance_OnChanged(bool val)
    {
        RefreshLockViewpointsAppearance();
        FireRefreshRequest();
    }

    /// <summary>
    /// Runs once per frame. A drag is cancelled when Escape is held, the left button is up or the
    /// cursor is hidden, and a repaint is requested only if something was actually reset. Then it
    /// runs the drag auto-scroll, the search debounce timer, the post-search repaint and the
    /// more-menu update, in that order.
    /// </summary>
    protected override void LateUpdateImpl()
    {
        if (Input.GetKey(KeyCode.Escape) || Input.GetMouseButton(0) == false || Cursor.visible == false)
        {
            if (this.ResetDragData())
            {
                FireRefreshRequest();
            }
        }
        this.ScrollWhileDragging();
        CheckSearchRefresh();
        ProcessSearch();
        moreMenuController.Update();
    }

    public override void OnViewDidAppear()
    {
        base.OnViewDidAppear();
    }

    private void ResetViewAndRefresh()
    {
        ResetView();
        FireRefreshRequest();
    }

    /// <summary>
    /// Besides the base reset, it drops the selection, empties the search box and clears cached
    /// results.
    /// </summary>
    public override void ResetController()
    {
        base.ResetController();
        SelectedNodes.Clear();
        searchInputElement.Clear();
        searchResult.Clear();
    }

    #region node view handlers

    /// <summary>
    /// Every view is cast to DocumentNodeView for the shared pointer, click and rename events.
    /// Catalog views also get the expand handler, and viewpoint views get the update handler.
    /// </summary>
    protected override void InitializeHandlers(TreeNodeView view)
    {
        (view as DocumentNodeView).OnPointerDownWasOccurred += OnPointerDownWasOccurredHandler;
        (view as DocumentNodeView).OnPointerUpWasOccurred += OnPointerUpWasOccurredHandler;
        (view as DocumentNodeView).OnWasClicked += NodeWasClickedHandler;
        (view as DocumentNodeView).OnWasDoubleClicked += NodeWasDoubleClickedHandler;
        (view as DocumentNodeView).OnTitleWasChanged += TitleWasChangedHandler;


        var expandable = view as CatalogViewpointNodeView;
        if (expandable != null)
        {
            expandable.OnExpandElementWasClicked += NodeWillBeExpandedHandler;
        }

        var updatable = view as ViewpointNodeView;
        if (updatable != null)
        {
            updatable.OnUpdateDataWasClicked += UpdateNode;
        }
    }

    //! selectable

    protected override ICollection<INode> GetNodes(INode from, INode to)
    {
        // Walks the displayed order from `from` toward `to` and collects nodes, leaving out fake
        // catalogs. `to` is appended at the end. Direction comes from comparing the two tree
        // indices.
        if (from == null || to == null)
        {
            return null;
        }
        var fromIndex = GetNodeIndexInTree(from);
        var toIndex = GetNodeIndexInTree(to);
        // Equal indices count as forward.
        var movingForward = fromIndex <= toIndex;

        var node = from as documents.DocumentNode;
        if (node == null)
        {
            return null;
        }

        var result = new List<INode>();

        var parent = node.Parent as documents.DocumentNode;
        var index = parent.IndexOf(node);

        // The walk ends at `to` or when it runs off the tree. In both cases `to` is appended after
        // the loop.
        while (node != to && node != null)
        {
            // skip fake catalog nodes
            if (node.NodeType != DocumentNodeTypeEnum.FakeCatalog)
            {
                result.Add(node);
            }

            // Going forward, an expanded catalog with children is entered at its first child.
            if (movingForward && IsNodeOpened(node) && node.ChildrenCount > 0)
            {
                parent = node;
                index = 0;
                node = parent.GetChild(index) as documents.DocumentNode;
                continue;
            }

            // Otherwise the walk steps to the next or previous sibling.
            index = movingForward ? ++index : --index;

            if (0 <= index && index < parent.ChildrenCount)
            {
                node = parent.GetChild(index) as documents.DocumentNode;
                // Going backward into an expanded sibling lands on that sibling's last child, one
                // level deep.
                if (!movingForward && IsNodeOpened(node) && node.ChildrenCount > 0)
                {
                    parent = node;
                    index = parent.ChildrenCount - 1;
                    node = parent.GetChild(index) as documents.DocumentNode;
                }
                continue;
            }

            // When there are no more siblings, the walk climbs to the parent.
            node = node.Parent as documents.DocumentNode;
            if (node == null)
            {
                continue;
            }
            // The climb reached the root, which has no parent, so the walk stops.
            if (node.Parent == null)
            {
                node = null;
                continue;
            }

            // Going forward, the parent was already collected before its children, so the walk
            // continues with the parent's next sibling.
            if (movingForward)
            {
                parent = node.Parent as documents.DocumentNode;
                index = parent.IndexOf(node) + 1;
                if (index < parent.ChildrenCount)
                {
                    node = parent.GetChild(index) as documents.DocumentNode;
                }
                else
                {
                    node = null;
                }
                continue;
            }
            // Going backward, the parent comes next, since it precedes its children. Its own index
            // is set so the following step reaches its previous sibling.
            parent = node.Parent as documents.DocumentNode;
            index = parent.IndexOf(node);
        }
        result.Add(to);

        return result;
    }

    #endregion

    #region hotkeys

    public List<input2.TriggerData> InitHotkeys()
    {
        var mappings = new List<input2.TriggerData>();

        // The Delete key runs the same confirmation flow as the menu's delete entry.
        mappings.Add(new input2.TriggerData("Delete viewpoint", DeleteNodesHandler, new input2.HotKeyConfig(KeyCode.Delete)));

        return mappings;
    }

    /// Extend / expand catalog
    protected override void RightKeyPressedHandler()
    {
        // Only a catalog as the first selected node can be expanded from the keyboard.
        if (FirstSelectedNode == null)
            return;
        var node = FirstSelectedNode;
        if (node.NodeType == DocumentNodeTypeEnum.Catalog)
            OpenCatalog(node, true);
    }

    /// Collapse / narrow catalog
    protected override void LeftKeyPressedHandler()
    {
        if (FirstSelectedNode == null) return;
        var node = FirstSelectedNode;
        if (node.NodeType == DocumentNodeTypeEnum.Catalog)
            OpenCatalog(node, false);
    }

    /// Toggle isOpened state for catalogues
    protected override void CenterKeyPressedHandler()
    {
    }

    /// Apply selected node
    protected override void ActivateKeyPressHandler()
    {
        var node = FirstSelectedNode;
        if (node == null)
            return;
    }

    /// Select node above the selected one
    protected override void UpKeyPressedHandler()
    {
        UpDownKeyPressedHandler(false);
    }

    /// Select node below the selected one
    protected override void DownKeyPressedHandler()
    {
        UpDownKeyPressedHandler(true);
    }

    /// <summary>
    /// Moves a single selection to the neighbouring row in search or tree order. When the row has a
    /// view it is scrolled into view. The row is then handled like a plain left click, which also
    /// applies a viewpoint item.
    /// </summary>
    private void UpDownKeyPressedHandler(bool isDown)
    {
        var firstVisibleNode = FirstSelectedNode;
        var node = IsSearchActive
            ? GetSiblingInSearch(firstVisibleNode, isDown)
            : GetSiblingInTree(firstVisibleNode, isDown);
        if (node == null)
            return;

        // Nodes without a rendered view are not scrolled here.
        var view = GetView(node);
        if (view != null)
            PlaceViewInVisibleArea(view, isDown);

        FirstSelectedNode = node;
        NodeWasClickedHandler(FirstSelectedNode, PointerEventData.InputButton.Left);
    }

    /// <summary>
    /// Returns the previous or next unfiltered entry of SearchResult, or null at either end.
    /// </summary>
    private documents.DocumentNode GetSiblingInSearch(documents.DocumentNode node, bool isFoward)
    {
        if (node == null)
        {
            return null;
        }
        if (SearchResult.Count == 0 || node == null)
        {
            return null;
        }
        if (isFoward && node == SearchResult[SearchResult.Count - 1])
        {
            return null;
        }
        if (!isFoward && node == SearchResult[0])
        {
            return null;
        }
        // A node missing from the list gives -1. Going forward, the first pre-increment then
        // starts the scan at entry 0; going backward, the method returns null.
        var index = SearchResult.IndexOf(node);
        if (index < 0 && !isFoward)
        {
            return null;
        }
        // Filtered entries are skipped. The backward scan stops after entry 0, and the forward
        // scan stops after the last entry.
        do
        {
            index = isFoward ? ++index : --index;
            node = SearchResult[index];
            if (!IsNodeFiltered(node))
            {
                return node;
            }
            if (!isFoward && index == 0)
            {
                return null;
            }
        }
        while (!isFoward || index != SearchResult.Count - 1);
        return null;
    }

    /// <summary>
    /// Forward: the first unfiltered child of an expanded node, else the next unfiltered sibling,
    /// climbing out of catalogs whose remaining siblings are all filtered or used up. Backward: the
    /// previous unfiltered sibling, descending to the deepest last descendant of expanded ones,
    /// else the parent. The root node is never returned.
    /// </summary>
    private documents.DocumentNode GetSiblingInTree(documents.DocumentNode node, bool isFoward)
    {
        if (node == null)
        {
            return null;
        }
        if (isFoward)
        {
            if (IsNodeOpened(node) && node.ChildrenCount > 0)
            {
                documents.DocumentNode firstChild;
                for (var i = 0; i < node.ChildrenCount; i++)
                {
                    firstChild = node.GetChild(i) as documents.DocumentNode;
                    if (IsNodeFiltered(firstChild))
                        continue;

                    return firstChild;
                }
            }
            // Climbs until a later unfiltered sibling is found. Passing the root gives null.
            var parent = node.Parent as documents.DocumentNode;
            while (true)
            {
                if (parent == null)
                {
                    return null;
                }
                var nodeIndex = parent.IndexOf(node);
                if (nodeIndex < 0) // misplaced child
                {
                    return null;
                }
                if (nodeIndex == parent.ChildrenCount - 1) // last element in catalog
                {
                    node = parent;
                    parent = node.Parent as documents.DocumentNode;
                    continue;
                }
                // Scans the following siblings. If all of them are filtered, the climb continues
                // from the parent.
                do
                {
                    nodeIndex++;
                    node = parent.GetChild(nodeIndex) as documents.DocumentNode;
                    if (!IsNodeFiltered(node))
                    {
                        return node;
                    }
                }
                while (nodeIndex != parent.ChildrenCount - 1);

                node = parent;
                parent = node.Parent as documents.DocumentNode;
            }
        }
        // The backward move starts from the node's own parent.
        var upParent = node.Parent as documents.DocumentNode;
        if (upParent == null)
            return null;
        var nIndex = upParent.IndexOf(node);
        if (nIndex < 0) // misplaced child
        {
            return null;
        }
        // select top most element from the topmost one, if it's eligible, and return root
        if (nIndex == 0)
        {
            return upParent is ViewpointRootNode ? null : upParent;
        }
        // Scans earlier siblings. If all are filtered, the loop breaks and the parent is returned.
        while (true)
        {
            nIndex--;
            node = upParent.GetChild(nIndex) as documents.DocumentNode;
            // skip filtered elements
            if (IsNodeFiltered(node))
            {
                if (nIndex == 0)
                    break;
                continue;
            }

            // select last child of extended node
            if (IsNodeOpened(node) && node.ChildrenCount != 0)
            {
                // Setting nIndex to ChildrenCount lets the next decrement select the expanded
                // node's last child. This repeats down through nested expanded catalogs.
                upParent = node;
                nIndex = node.ChildrenCount;
                continue;
            }
            return node;
        }
        return upParent is ViewpointRootNode ? null : upParent;
    }

    #endregion

    /// <summary>
    /// Handles a left click on a viewpoint's update control. It starts the row's update animation
    /// and runs UpdateSceneDataAsync through the queued-operation window. The animation is kept on
    /// screen for at least 600 ms. Failures other than a user cancel are logged.
    /// </summary>
    private async void UpdateNode(INode node, PointerEventData.InputButton btn)
    {
        var viewPointNode = node as ViewpointNode;
        if (viewPointNode == null || btn != PointerEventData.InputButton.Left || Scene.vimRoot == null)
        {
            return;
        }

        // The row may have no rendered view; the null-conditional calls then skip the animation.
        var view = GetView(node) as ViewpointNodeView;
        view?.ActivateUpdateAnimation();

        var watch = new System.Diagnostics.Stopwatch();
        watch.Start();

        // Awaits the queued operation; the lambda receives the cancel token and passes it to the
        // manager update.
        var resUpdate = await
                WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
                    "Update viewpoint",
                    (cancelToken) => Scene.vimRoot.ViewpointsManager.UpdateSceneDataAsync(cancelToken, viewPointNode));

        watch.Stop();

        // let animation be seen at least for 600 msec
        var timeForAnimation = (int)(600 - watch.ElapsedMilliseconds);

        // Pads fast updates. For example, an update that takes 250 ms waits another 350 ms, while
        // one over 600 ms waits nothing.
        if (timeForAnimation > 0)
        {
            await Task.Delay(timeForAnimation);
        }

        view?.StopUpdateAnimation();

        if (!resUpdate.IsOk && !resUpdate.IsUserCancel)
        {
            Debug.LogError(string.Format("Update viewpoint result {0}", resUpdate.res));
        }
    }

    /// <summary>
    /// Only a viewpoint as the first selected node can become home.
    /// </summary>
    private void SetHome()
    {
        var firstSelectedNodeViewpoint = FirstSelectedNode as ViewpointNode;
        if (Scene.vimRoot == null || firstSelectedNodeViewpoint == null)
        {
            return;
        }

        Scene.vimRoot.ViewpointsManager.SetHome(firstSelectedNodeViewpoint);
    }

    /// <summary>
    /// Creation goes through DocumentHelper rather than straight to CreateNewViewpointAsync.
    /// </summary>
    private void OnCreateNewViewpointHandler()
    {
        aux.DocumentHelper.CreateNewViewpoint();
    }

    /// <summary>
    /// Inserts a new viewpoint beside the selection. A selected non-catalog puts it in that node's
    /// parent right after it. A selected catalog puts it at that catalog's end. With no selection
    /// it goes at the root's end. It returns USER_CANCEL while dragging or with no scene loaded.
    /// </summary>
    public async Task<ViewpointsManager.ViewpointOperationResult> CreateNewViewpointAsync(Threading.CancellationToken cancelToken)
    {
        if (isDraggingMode || Scene.vimRoot == null)
        {
            return new ViewpointsManager.ViewpointOperationResult { resInfo = new ResultInfo(Result.USER_CANCEL) };
        }

        var manager = Scene.vimRoot.ViewpointsManager;

        // The selection's type decides the target here. CreateNewFolder decides by expansion state
        // instead.
        var firstVissibleNode = FirstSelectedNode != null && !(FirstSelectedNode is ViewpointCatalogNode)
            ? FirstSelectedNode.Parent
            : FirstSelectedNode ?? manager.Root;


        var parent = firstVissibleNode as ViewpointCatalogNode;
        // When the selected node is the target catalog, or nothing is selected, the new item goes
        // at the end. Otherwise it goes one past the selected node's index.
        var positionOfSelectedNode = parent != FirstSelectedNode && FirstSelectedNode != null
            ? (parent.IndexOf(FirstSelectedNode) + 1)
            : parent.ChildrenCount;
        // The target is marked expanded before creation so the new row is on screen.
        openedCatalogsCache.Add(parent);
        var parametersOfCreation = await manager.CreateNewViewpointAsync(cancelToken, parent, positionOfSelectedNode);
        // On success the next refresh centres the new item and it becomes the only selection.
        if (parametersOfCreation.resInfo.IsOk)
        {
            this._indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree(parametersOfCreation.document);
            FirstSelectedNode = parametersOfCreation.document;
        }
        return parametersOfCreation;
    }

    /// <summary>
    /// Creates a folder beside the selection. An expanded catalog gets it at its end. Any other
    /// selected node, including a collapsed catalog, gets it in its parent right after it. With no
    /// selection it goes at the root's end.
    /// </summary>
    private void CreateNewFolder()
    {
        if (isDraggingMode)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        var manager = Scene.vimRoot.ViewpointsManager;
        // The test here is expansion, not node type, so a collapsed catalog is treated like a
        // sibling.
        var firstVissibleNode = FirstSelectedNode != null && !IsNodeOpened(FirstSelectedNode)
            ? FirstSelectedNode.Parent
            : FirstSelectedNode ?? manager.Root;
        var parent = firstVissibleNode as ViewpointCatalogNode;
        var positionOfSelectedNode = parent != FirstSelectedNode && FirstSelectedNode != null
            ? (parent.IndexOf(FirstSelectedNode) + 1)
            : parent.ChildrenCount;
        var newFolder = manager.CreateNewFolder(parent, positionOfSelectedNode);

        // If the new folder would be hidden by the type filter or fall outside the search results,
        // the filter is set to None and the search cleared so it can be selected on screen.
        if (IsNodeFiltered(newFolder) || (IsSearchActive && !DoesNodePresentInSearchResult(newFolder)))
        {
            Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
            ResetSearch();
        }
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree(newFolder);
        FirstSelectedNode = newFolder;
    }

    /// <summary>
    /// Confirmation callback for deletion. It does nothing unless approved, and it expects a
    /// non-empty selection and a loaded scene.
    /// </summary>
    private void DeleteNodesImpl(bool isActionApproved)
    {
        if (!isActionApproved)
        {
            return;
        }

        // The last selected node's pre-order index is taken before deletion. Starting the count at
        // 0 makes the root 1 here.
        var lastSelectedNode = SelectedNodes[SelectedNodes.Count - 1];
        var lastSelectedNodeIndexInTree = 0;
        GetNodeIndex(lastSelectedNode, RootModel, ref lastSelectedNodeIndexInTree);

        // Only the nodes the manager reports as deleted are purged locally.
        var deletedNodes = Scene.vimRoot.ViewpointsManager.DeleteNodes(SelectedNodes);
        if (deletedNodes == null || deletedNodes.Count == 0)
            return;
        foreach (var node in deletedNodes)
        {
            SelectedNodes.Remove(node);
            searchResult.Remove(node);
            openedCatalogsCache.Remove(node);
        }

        // Centres near the removed block. For example, an index of 10 with 3 deleted gives 7; the
        // result never goes below -1.
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = Mathf.Max(lastSelectedNodeIndexInTree - deletedNodes.Count, -1);
        FireRefreshRequest();
    }

    /// <summary>
    /// Deletion only starts after the user confirms. With nothing selected no prompt is shown.
    /// </summary>
    private void DeleteNodesHandler()
    {
        if (FirstSelectedNode == null)
        {
            return;
        }

        // DeleteNodesImpl receives the user's answer as its argument.
        Trace.Confirmation(UserText.GetLocalizedString("Are you sure you want to delete selected items?"), UserText.Yes, UserText.No, DeleteNodesImpl);
    }

    public void ExpandTreeToNode(documents.DocumentNode node)
    {
        // Expanding ancestors changes the total height, so the cache is reset and the search box
        // cleared first.
        ResetCaches();
        searchInputElement.Clear();

        if (Scene.vimRoot == null)
            return;

        // expand all parent catalogs, who were not expanded before
        for (var parent = node.Parent as documents.DocumentNode; parent != null; parent = parent.Parent as documents.DocumentNode)
        {
            // Every ancestor up to and including the root is marked expanded.
            openedCatalogsCache.Add(parent);
        }

        // Centres by the unfolded index, which assumes the ancestors just opened.
        this._indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInUnfoldedTree(node);
        FirstSelectedNode = node;
    }

    /// <summary>
    /// Sets a catalog's expanded state. It does nothing if the state is already as requested. A
    /// change resets the height cache, because the tree grows or shrinks by the subtree rows.
    /// </summary>
    private void OpenCatalog(documents.DocumentNode node, bool needToOpen)
    {
        if (needToOpen)
        {
            if (IsNodeOpened(node))
            {
                return;
            }

            openedCatalogsCache.Add(node);
        }
        else
        {
            if (!IsNodeOpened(node))
            {
                return;
            }

            openedCatalogsCache.Remove(node);
        }
        ResetHeight();
        FireRefreshRequest();
    }

    private void ToggleCatalog(documents.DocumentNode node)
    {
        OpenCatalog(node, !IsNodeOpened(node));
    }

    /// <summary>
    /// Renames go to the manager. The view itself only reports the new title.
    /// </summary>
    private void TitleWasChangedHandler(INode node, string newTitle)
    {
        var documentNode = node as documents.DocumentNode;
        if (documentNode == null)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        Scene.vimRoot.ViewpointsManager.ChangeTitle(documentNode, newTitle);
    }

    /// handles single and CTRL + single clicks, performed by mouse or touch
    private void NodeWasClickedHandler(INode node, PointerEventData.InputButton buttonId)
    {
        // Clicks are ignored while dragging, so releasing a drag over a row does not also select
        // it.
        if (isDraggingMode)
        {
            return;
        }

        var documentNode = node as documents.DocumentNode;
        if (documentNode == null)
        {
            return;
        }

        // Left click: Ctrl or Command toggles the node, Shift selects the range from the anchor,
        // and a plain click makes it the only selection and applies it. Right click toggles
        // membership.
        var keyboardModifiers = InputHelper.Instance.KeyboardModifiers;

        switch (buttonId)
        {
            case PointerEventData.InputButton.Left:
                if (keyboardModifiers.Has(EventModifiers.Control) || keyboardModifiers.Has(EventModifiers.Command))
                {
                    // add node to the range
                    AddOrRemoveNodeFromSelected(documentNode);
                }
                else if (keyboardModifiers.Has(EventModifiers.Shift))
                {
                    // select a range
                    var range = GetNodes(FirstSelectedNode, documentNode);
                    // GetNodes returns null when either end is null, and SelectRange then leaves
                    // the selection unchanged.
                    SelectRange(range);
                }
                else
                {
                    FirstSelectedNode = documentNode;
                    ApplyActionForNode(documentNode);
                }
                break;
            // Right click toggles membership, so a row can be added to a selection before the
            // context menu opens.
            case PointerEventData.InputButton.Right:
                AddOrRemoveNodeFromSelected(documentNode);
                break;
        }
    }

    /// <summary>
    /// Clicking the pinned catalog copy asks the next refresh to put the row just before the
    /// catalog at the top, bringing the catalog's own row into view. Clicking a viewpoint item
    /// applies it. Appearance is applied too unless it is locked. Clicking a catalog row only
    /// selects it.
    /// </summary>
    private async void ApplyActionForNode(documents.DocumentNode documentNode)
    {
        if (InvisibleExpandedNode == documentNode)
        {
            _indexOfEelementThatWillBePlacedInTopNextRefresh = GetNodeIndexInTree(documentNode) - 1;
            FireRefreshRequest();
        }
        else
        {
            var documentNodeType = documentNode.NodeType;
            if (documentNodeType == DocumentNodeTypeEnum.Item)
            {
                // The last argument is the inverse of the appearance lock, so a locked setting
                // applies the viewpoint without its appearance.
                var result = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
                    "Viewpoints ApplyActionForNode",
                    (cancelToken) => Scene.vimRoot.ViewpointsManager.ApplyViewPointAsync(
                        cancelToken,
                        documentNode as ViewpointNode,
                        false,
                        !Settings.LockViewpointsAppearance.Value));
                if (!result.IsOk && !result.IsUserCancel)
                {
                    Debug.LogError(string.Format("ApplyActionForNode result {0}", result.res));
                }
            }
        }
    }

    /// <summary>
    /// Renaming is blocked during a search.
    /// </summary>
    private void NodeWasDoubleClickedHandler(INode node)
    {
        if (IsSearchActive)
        {
            return;
        }

        ActivateRenameState(node);
    }

    /// <summary>
    /// Handles the expand arrow. It clears any search, selects the node, and on the pinned copy
    /// also performs the jump click. Catalogs and the root are toggled open or closed.
    /// </summary>
    private void NodeWillBeExpandedHandler(INode node)
    {
        var documentNode = node as documents.DocumentNode;
        if (documentNode == null)
        {
            return;
        }

        if (IsSearchActive)
        {
            searchInputElement.Clear();
        }

        FirstSelectedNode = documentNode;

        // jump to selected viewpoint
        if (InvisibleExpandedNode == documentNode)
        {
            // The jump click sets a top index of the catalog minus one. The decrement below moves
            // it one row further up, unless it is -1.
            NodeWasClickedHandler(node, PointerEventData.InputButton.Left);
            if (_indexOfEelementThatWillBePlacedInTopNextRefresh != -1)
            {
                _indexOfEelementThatWillBePlacedInTopNextRefresh--;
            }
        }
        var documentNodeType = documentNode.NodeType;

        if (documentNodeType == DocumentNodeTypeEnum.Catalog || documentNodeType == DocumentNodeTypeEnum.Root)
            ToggleCatalog(documentNode);
    }

    private void ActivateRenameState(INode node)
    {
        var view = GetView(node) as DocumentNodeView;
        if (view == null)
        {
            return;
        }

        view.ActivateRenameMode();
    }

    #region search filter

    private bool _isSearchRefreshActive;

    /// <summary>
    /// Delay in seconds between arming the search timer and running the search.
    /// </summary>
    const float searchResfreshInterval = 0.4f;
    private float searchResfreshTimer;

    /// <summary>
    /// Only a real change re-arms the timer. While it is armed, later keystrokes do not restart it,
    /// so the search runs 0.4 s after the first keystroke of a burst.
    /// </summary>
    private bool IsSearchRefreshActive
    {
        get
        {
            return _isSearchRefreshActive;
        }
        set
        {
            if (_isSearchRefreshActive == value)
            {
                return;
            }

            _isSearchRefreshActive = value;
            this.searchResfreshTimer = searchResfreshInterval;
        }
    }

    /// <summary>
    /// An empty box refreshes at once, so clearing the search restores the tree without delay.
    /// </summary>
    private void FireRefreshSearch()
    {
        // when filter is empty - make instant refreshing
        if (!searchInputElement.IsNullOrEmpty)
        {
            this.IsSearchRefreshActive = true;
            return;
        }
        RefreshSearch();
    }

    private void CheckSearchRefresh()
    {
        if (!this.IsSearchRefreshActive)
        {
            return;
        }
        // Counts down by frame time; when it drops below zero the search runs.
        this.searchResfreshTimer -= Time.deltaTime;

        if (this.searchResfreshTimer < 0)
        {
            this.RefreshSearch();
        }
    }

    /// <summary>
    /// Disarms the timer and runs the search. When the box was cleared, the tree is expanded to the
    /// selected node so it stays visible after leaving search mode.
    /// </summary>
    private void RefreshSearch()
    {
        this.IsSearchRefreshActive = false;
        if (searchInputElement.IsNullOrEmpty && FirstSelectedNode != null)
        {
            ExpandTreeToNode(FirstSelectedNode);
        }
        // Assigning runs FindNodes only when the text differs from the cached request.
        this.SearchRequest = searchInputElement.Value;
        // Flags one repaint for ProcessSearch on the next frame.
        isSearchInProgressLastFrame = true;
        FireRefreshRequest();
    }

    private bool isSearchInProgressLastFrame = false;

    /// <summary>
    /// While a search is active, a refresh is requested in the frame after RefreshSearch. Further
    /// frames follow only while IsSearchInProgress stays true. FindNodes finishes synchronously, so
    /// this is normally one repaint that also hides the spinner.
    /// </summary>
    private void ProcessSearch()
    {
        if (!IsSearchActive)
        {
            return;
        }

        // refresh after spinner hiding
        if (!isSearchInProgressLastFrame)
        {
            return;
        }
        isSearchInProgressLastFrame = IsSearchInProgress;

        FireRefreshRequest();
    }

    /// <summary>
    /// Set by FindNodes for the duration of a search and read by the spinner and ProcessSearch.
    /// </summary>
    private bool IsSearchInProgress { get; set; }

    private List<documents.DocumentNode> searchResult = new List<documents.DocumentNode>();

    private IList<documents.DocumentNode> SearchResult
    {
        get { return searchResult; }
    }

    /// <summary>
    /// Any non-empty text counts as an active search, even before the debounced search has run.
    /// </summary>
    public bool IsSearchActive
    {
        get { return !searchInputElement.IsNullOrEmpty; }
    }

    public void ResetSearch()
    {
        searchInputElement.Clear();
    }

    /// <summary>
    /// Reference equality against the cached results.
    /// </summary>
    public bool DoesNodePresentInSearchResult(documents.DocumentNode node)
    {
        return searchResult.Exists(a => a == node);
    }

    // cached search request
    private string SearchRequest
    {
        get { return _searchRequst; }
        set
        {
            if (this._searchRequst == value)
            {
                return;
            }
            this._searchRequst = value;
            FindNodes(this._searchRequst);
        }
    }

    /// <summary>
    /// Rebuilds SearchResult as a pre-order list, in tree order, of nodes whose title contains the
    /// request, ignoring case and culture. Collapsed catalogs are searched too; filtered subtrees
    /// are not. An empty request leaves the list empty.
    /// </summary>
    private void FindNodes(string request)
    {
        searchResult.Clear();
        IsSearchInProgress = false;
        if (string.IsNullOrEmpty(request))
        {
            return;
        }
        IsSearchInProgress = true;
        CheckNode(RootModel, request);
        IsSearchInProgress = false;
    }

    /// <summary>
    /// Recursive step of FindNodes. The root's own title is also tested.
    /// </summary>
    private void CheckNode(documents.DocumentNode root, string request)
    {
        // don't care about filtered items (including all the subsequent elements)
        if (IsNodeFiltered(root))
        {
            return;
        }

        if (root.Title.IndexOf(request, StringComparison.InvariantCultureIgnoreCase) >= 0)
        {
            searchResult.Add(root);
        }

        if (root.ChildrenCount == 0)
        {
            return;
        }

        for (var i = 0; i < root.ChildrenCount; i++)
        {
            var child = root.GetChild(i) as documents.DocumentNode;
            if (child == null)
            {
                continue;
            }
            CheckNode(child, request);
        }
    }

    private string _searchRequst;

    #endregion

    #region drag-and-drop

    /// <summary>
    /// Returns a row view only while the pointer is over the viewport. The hovered list is scanned
    /// from its end, and the first object carrying a DocumentNodeView wins. If none is found, the
    /// view of the last painted row is used.
    /// </summary>
    private DocumentNodeView GetHoveredNodeView(PointerEventData eventData)
    {
        if (!eventData.hovered.Contains(Viewport.gameObject))
            return null;
        for (int i = eventData.hovered.Count - 1; i >= 0; i--)
        {
            var item = eventData.hovered[i].GetComponent<DocumentNodeView>();
            if (item != null)
                return item;
        }
        return GetView(lastRepaintedNode) as DocumentNodeView;
    }

    /// addresses to the nearest nod e in the chain of nodes for direct parent assingment
    private documents.DocumentNode aboveDroppedOnNode;

    /// contol is small, acts almost like a cursor at the bottom end of the visible catalog, don't aware of it childeren
    /// whatch 'insert empty line' in the tree view
    private documents.DocumentNode belowDroppedOnNode;

    /// for the beginning, only for selected items, no error holding, cancel on error?
    private void HighlightDropPosition(PointerEventData eventData)
    {
        // Works out where a drop would land and stores it in the two marker fields, which
        // RepaintNode draws. A catalog row is split at 30% and 60% of its height into above,
        // inside and below zones. A viewpoint row is split at 50% into above and below.
        ResetDropPosition();

        var view = GetHoveredNodeView(eventData);
        if (view == null)
            return;

        var node = view.Node as documents.DocumentNode;
        if (node == null)
        {
            return;
        }

        var dataCatalogue = node is ViewpointCatalogNode;
        Vector2 localPointerContactPoint = Vector2.zero;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
                  view.rect,
                  eventData.position,
                  UnityHelpers.UICamera,
                  out localPointerContactPoint);
        // Negating the local point makes y grow downward from the rect's origin, so it is compared
        // against fractions of the height.
        localPointerContactPoint *= -1;
        // Example: for a catalog row 24 units high, y below 7.2 means above and y over 14.4 means
        // below; anything between means inside.
        var isPositionedAbove = dataCatalogue ? localPointerContactPoint.y < view.rect.sizeDelta.y * 0.3f : localPointerContactPoint.y < view.rect.sizeDelta.y * 0.5f;
        var isPositionedBelow = dataCatalogue ? localPointerContactPoint.y > view.rect.sizeDelta.y * 0.6f : localPointerContactPoint.y >= view.rect.sizeDelta.y * 0.5f;

        // Above a node, the marker goes under the nearest previous unfiltered sibling, or under
        // the parent if there is none. If that node is expanded, the marker goes above the hovered
        // node instead.
        if (isPositionedAbove)
        {
            if (node.Parent == null)
            {
                aboveDroppedOnNode = node;
                // do not add elements above the root
            }
            else
            {
                // Starting one before the node, the loop walks back past filtered siblings. If it
                // runs out it yields null, and the parent is used.
                var id = node.Parent.IndexOf(node) - 1;
                documents.DocumentNode potentialParent = null;
                do
                {
                    potentialParent = id < 0 ? null : node.Parent.GetChild(id) as documents.DocumentNode;
                    id--;
                }
                while (potentialParent != null && IsNodeFiltered(potentialParent));

                belowDroppedOnNode = potentialParent ?? node.Parent as documents.DocumentNode;
                if (IsNodeOpened(belowDroppedOnNode))
                {
                    belowDroppedOnNode = null;
                    aboveDroppedOnNode = node;
                }
            }
        }
        else if (isPositionedBelow)
        {
            // Below an expanded catalog, the marker goes above its first real child. Below
            // anything else, it goes under the row itself.
            if (IsNodeOpened(node))
            {
                var id = 0; //skip fake catalog
                var child = node.GetChild(id) as documents.DocumentNode;
                if (child is FakeCatalogNode || IsNodeFiltered(child))
                {
                    child = node.GetChild(++id) as documents.DocumentNode;
                }
                if (child != null)
                {
                    aboveDroppedOnNode = child;
                }
            }
            else
            {
                belowDroppedOnNode = node;
            }
        }
        else
        {
            // Inside zone: an expanded node with a real child gets the marker above that child.
            // Otherwise both markers sit on the node to show insertion into it.
            var id = 0; //skip fake catalog
            var child = node.GetChild(id) as documents.DocumentNode;
            if (child is FakeCatalogNode || IsNodeFiltered(child))
            {
                child = node.GetChild(++id) as documents.DocumentNode;
            }

            if (IsNodeOpened(node) && child != null)
            {
                aboveDroppedOnNode = child;
            }
            else
            {
                aboveDroppedOnNode = node;
                belowDroppedOnNode = node;
            }
        }
        FireRefreshRequest();
    }

    /// processes scrolling, while elements are dragged
    private void ScrollWhileDragging()
    {
        // Auto-scroll runs only during a drag with the pointer inside the viewport's width.
        if (!isDraggingMode)
        {
            return;
        }

		var localPointerDownPoint = Vector2.zero;
		if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport, Input.mousePosition, UnityHelpers.UICamera, out localPointerDownPoint))
		{
			return;
		}
		var clientRect = Viewport.rect;
		if (localPointerDownPoint.x < 0 || localPointerDownPoint.x > clientRect.width)
		{
			return;
		}

		// A pointer within 24 units of the top or bottom edge scrolls by 24 units per frame. For
		// example, in a 400-unit viewport with the pinned holder active and 24 high, y below 48
		// scrolls up and y above 376 scrolls down.
		const float scrollGapSize = 24;
		var minGapPosition = expandedNodeHolder.gameObject.activeInHierarchy ? expandedNodeHolder.sizeDelta.y + scrollGapSize : scrollGapSize;
		var maxGapPosition = clientRect.height - scrollGapSize;

		// Negated so y counts downward from the viewport top, matching the zone limits.
		localPointerDownPoint.y *= -1;
		if (localPointerDownPoint.y > minGapPosition && localPointerDownPoint.y < maxGapPosition)
		{
			return;
		}
		const float offsetIncrement = 24;
		if (localPointerDownPoint.y < minGapPosition)
		{
			TopOffset -= offsetIncrement;
		}
		else if (localPointerDownPoint.y > maxGapPosition)
		{
			TopOffset += offsetIncrement;
		}

		FireRefreshRequest();
	}

	/// for possible revert actions, etc
	public bool ResetDropPosition()
    {
        // Returns true when a marker was set, so callers repaint only when something was visibly
        // highlighted.
        var isUpdtRequired = aboveDroppedOnNode != null || belowDroppedOnNode != null;
        aboveDroppedOnNode = null;
        belowDroppedOnNode = null;
        return isUpdtRequired;
    }

    /// <summary>
    /// Moves every selected node to the slot under the pointer. The slot is chosen with the same
    /// zones as HighlightDropPosition. With no row under the pointer the root is the target, and
    /// the inside branch applies.
    /// </summary>
    public void OnDrop(PointerEventData eventData)
    {
        if (!isDraggingMode)
        {
            return;
        }

        var view = GetHoveredNodeView(eventData);
        // moving elements out of the topmost one should put it to the correct position
        var node = view != null ? view.Node as documents.DocumentNode : RootModel;
        // Nothing happens without a hovered row and without a root.
        if (node == null)
        {
            return;
        }

        // The catalog test picks the 30/60 split used for catalogs instead of the 50/50 split used
        // for viewpoints.
        var isNodeCatalog = node is ViewpointCatalogNode;
        var localPointerContactPoint = Vector2.zero;
        if (view != null)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                      view.rect,
                      eventData.position,
                      UnityHelpers.UICamera,
                      out localPointerContactPoint);
            localPointerContactPoint *= -1;
        }
        // With no view both flags are false, which sends the drop into the inside branch.
        var isPositionedAbove = view == null ? false : (isNodeCatalog ? localPointerContactPoint.y < view.rect.sizeDelta.y * 0.3f : localPointerContactPoint.y < view.rect.sizeDelta.y * 0.5f);
        var isPositionedBelow = view == null ? false : (isNodeCatalog ? localPointerContactPoint.y > view.rect.sizeDelta.y * 0.6f : localPointerContactPoint.y >= view.rect.sizeDelta.y * 0.5f);

        // Default target: a catalog receives the nodes itself, anything else hands them to its
        // parent.
        ViewpointCatalogNode newParent = !isNodeCatalog ? node.Parent as ViewpointCatalogNode : node as ViewpointCatalogNode;
        // -1 is passed to AddChild when a catalog is the target with no position taken from a
        // child.
        var newIndex = -1;
        if (isPositionedAbove)
        {
            // add element above hovered node
            newParent = node.Parent as ViewpointCatalogNode;
            // Above a row: the nodes go in at that row's index in its parent, so they land before
            // it.
            newIndex = newParent.IndexOf(node);
        }
        else if (isPositionedBelow)
        {
            // Below an expanded catalog: the nodes go in before its first real child. If the
            // catalog has none, they go before the catalog in its parent.
            if (IsNodeOpened(node))
            {
                // insert item at the topmost position after the fake catalog
                var id = 0; //skip fake catalog
                var child = node.GetChild(id) as documents.DocumentNode;
                if (child is FakeCatalogNode)
                {
                    child = node.GetChild(++id) as documents.DocumentNode;
                }
                if (child != null)
                {
                    newParent = node as ViewpointCatalogNode;
                    newIndex = id;
                }
                else
                {
                    newParent = node.Parent as ViewpointCatalogNode;
                    newIndex = newParent.IndexOf(node);
                }
            }
            else
            {
                // Below a collapsed or non-catalog row: the nodes go in right after it in its
                // parent.
                newParent = node.Parent as ViewpointCatalogNode;
                newIndex = newParent.IndexOf(node) + 1;
            }
        }
        else //! center
        {
            // Inside zone: the root and a catalog take the nodes themselves; a viewpoint passes
            // them to its parent, right after itself.
            if (node.NodeType == DocumentNodeTypeEnum.Root)
            {
                newParent = node as ViewpointCatalogNode;
                newIndex = -1;
            }
            else if (node.NodeType == DocumentNodeTypeEnum.Catalog)
            {
                // insert item at the topmost position after the fake catalog
                var id = 0; //skip fake catalog
                var child = node.GetChild(id) as documents.DocumentNode;
                if (child is FakeCatalogNode)
                {
                    child = node.GetChild(++id) as documents.DocumentNode;
                }
                // insert inside of extended catalog
                if (child != null)
                {
                    newParent = node as ViewpointCatalogNode;
                    newIndex = id;
                }
                else
                {
                    newParent = node as ViewpointCatalogNode;
                    newIndex = -1;
                }
            }
            else
            // insert item after extended catalog
            {
                newParent = node.Parent as ViewpointCatalogNode;
                newIndex = newParent.IndexOf(node) + 1;
            }
        }
        // Each selected node is moved in selection order.
        foreach (var child in SelectedNodes)
        {
            if (child != null)
            {
                var oldParent = child.Parent as CatalogNode;
                if (oldParent != newParent)
                {
                    // A node is skipped with a warning when the target reports it as a relative,
                    // the case the warning describes as making a node its own parent.
                    if (newParent.IsThatARelative(child))
                    {
                        Debug.LogWarningFormat("can't set node as parent for self: {0}", child.Id);
                        continue;
                    }

                    // An exact, culture-invariant title clash in the target gets the node renamed
                    // to its title plus ".copy" through the manager before the move. Only the
                    // first clash is handled, and the new name is not checked again.
                    for (int i = 0; i < newParent.ChildrenCount; i++)
                    {
                        documents.DocumentNode ccc = newParent.GetChild(i) as documents.DocumentNode;
                        if (ccc != null && string.Equals(ccc.Title, child.Title, StringComparison.InvariantCulture))
                        {
                            string newTitle = string.Format("{0}.copy", child.Title);
                            TitleWasChangedHandler(child, newTitle);
                            break;
                        }
                    }

                    oldParent.RemoveChild(child);
                    newParent.AddChild(child, newIndex);
                    // The target is marked expanded so the moved nodes are visible after the drop.
                    openedCatalogsCache.Add(newParent);

                    var id = newParent.Id;
                    // The node's stored path is updated to the new parent's id.
                    DocumentsManager.ChangePath(child, id);
                }
                else
                {
                    // Within the same parent, removing the node first shifts later indices down by
                    // one. For [a,b,c,d], moving a to index 3 inserts it at 2, giving [b,c,a,d].
                    // Moving d to index 1 inserts at 1, and newIndex becomes 2, so the next
                    // selected node lands after it.
                    var oldIndex = newParent.IndexOf(child);
                    if (oldIndex != newIndex)
                    {
                        newParent.RemoveChild(child);
                        newParent.AddChild(child, newIndex < oldIndex ? newIndex : newIndex - 1);
                        if (newIndex < oldIndex)
                            newIndex++;
                    }
                }
            }
        }
        // reassing catalogs order just in case, prior to timestamp stuff impl.
        newParent.ReasignOrder(FakeCatalogBuilder);
        // Markers are cleared before the repaint so the drop highlight goes away.
        ResetDropPosition();
        FireRefreshRequest();
    }

    /// <summary>
    /// Passed to ReasignOrder as the builder for fake catalogs. It returns null when no scene is
    /// loaded.
    /// </summary>
    private documents.DocumentNode FakeCatalogBuilder(CatalogNode parent)
    {
        if (Scene.vimRoot == null)
        {
            return null;
        }
        return Scene.vimRoot.ViewpointsManager.CreateNewFakeCatalog(parent);
    }

    /// <summary>
    /// On touch devices without a mouse, the selection and floating copies are prepared at the
    /// potential-drag stage instead of in OnBeginDrag. Only left-button drags are set up.
    /// </summary>
    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        // workaround for pref with Android tablets, requires dragging to be handled at DragBegin event
        if (TouchInput.TouchablePlatform && !Input.mousePresent)
        {
            this.AddNodeToSeleceted(lastPointedNode);
            this.InitializeDragablesForSelectedNodes(eventData);
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // The drag flag is raised before selection, so click handlers ignore this press.
        isDraggingMode = true;
        if (!TouchInput.TouchablePlatform || Input.mousePresent)
        {
            this.AddNodeToSeleceted(lastPointedNode);
            this.InitializeDragablesForSelectedNodes(eventData);
        }
    }

    /// <summary>
    /// Moves the floating copies, updates the drop markers and consumes the event.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (!isDraggingMode)
        {
            return;
        }
        this.RepaintDragables(eventData);
        this.HighlightDropPosition(eventData);
        eventData.Use();
    }

    /// <summary>
    /// Clears drag mode and all drag visuals. A repaint happens only if something was actually
    /// reset.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        isDraggingMode = false;
        if (this.ResetDragData())
        {
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Press events are ignored during a drag. Otherwise they go to the demultiplexer, and a left
    /// press records the node that a later drag will start from.
    /// </summary>
    private void OnPointerDownWasOccurredHandler(INode node, PointerEventData eventData)
    {
        if (isDraggingMode)
            return;
        dragDemultiplexer.OnPointerDown(eventData);
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            this.lastPointedNode = node as documents.DocumentNode;
        }
    }

    /// <summary>
    /// A left release clears the recorded drag source.
    /// </summary>
    private void OnPointerUpWasOccurredHandler(INode node, PointerEventData eventData)
    {
        if (isDraggingMode)
            return;
        dragDemultiplexer.OnPointerUp(eventData);
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            this.lastPointedNode = null;
        }
    }

    /// <summary>
    /// Selection for a starting drag. Unlike a click it never removes a node: Ctrl or Command adds
    /// it only if it is missing, and Shift selects the range from the anchor.
    /// </summary>
    private void AddNodeToSeleceted(documents.DocumentNode node)
    {
        var keyboardModifiers = InputHelper.Instance.KeyboardModifiers;
        if (keyboardModifiers.Has(EventModifiers.Control) || keyboardModifiers.Has(EventModifiers.Command))
        {
            // add node to the range
            if (!IsNodeSelected(node))
                AddOrRemoveNodeFromSelected(node);
        }
        else if (keyboardModifiers.Has(EventModifiers.Shift))
        {
            // select a range
            var range = GetNodes(FirstSelectedNode, node);
            SelectRange(range);
        }
        else
        {
            // A plain press on an already selected row keeps the whole multi-selection, so all
            // selected rows are dragged together.
            if (!IsNodeSelected(node))
                FirstSelectedNode = node;
        }
    }

    /// <summary>
    /// Cancels any drag: it clears the markers, drag mode, the recorded source, the demultiplexer
    /// output and all floating copies. It returns true when any of these held something.
    /// </summary>
    public bool ResetDragData()
    {
        var r = ResetDropPosition();

        r |= isDraggingMode;
        isDraggingMode = false;
        this.lastPointedNode = null;
        dragDemultiplexer.Output = DragDemultiplexer.OutputEnum.None;

        // The OR is evaluated for every term, so each reset step always runs.
        r |= ReleaseAllDragables();
        return r;
    }

    private DragDemultiplexer dragDemultiplexer;

    private bool isDraggingMode;

    #endregion

    #region node selection

    #region dragables

    [SerializeField]
    DragableView dragableViewPrefab;

    // position of dragables in buffer rectangle determined in controller's viewport, so there is no need to sync vertical scrolling etc.
    private Dictionary<documents.DocumentNode, DragableView> node2dragableViewCache = new Dictionary<documents.DocumentNode, DragableView>();
    /// <summary>
    /// Pointer position local to each floating copy at drag start. RepaintDragables uses it as the
    /// grab offset.
    /// </summary>
    private Dictionary<documents.DocumentNode, Vector2> node2InitialViewPositionCache = new Dictionary<documents.DocumentNode, Vector2>();

    /// <summary>
    /// Toggles membership. List.Remove returns false when the node is absent, and in that case the
    /// node is appended.
    /// </summary>
    private void AddOrRemoveNodeFromSelected(documents.DocumentNode value)
    {
        if (value == null)
        {
            return;
        }
        if (!SelectedNodes.Remove(value))
        {
            SelectedNodes.Add(value);
        }

        FireRefreshRequest();
    }

    /// <summary>
    /// Replaces the selection with the range in walk order. GetNodes puts `from` first unless it is
    /// a fake catalog, so the old anchor normally stays first.
    /// </summary>
    private void SelectRange(ICollection<INode> range)
    {
        if (range == null)
        {
            return;
        }

        SelectedNodes.Clear();
        foreach (var node in range)
        {
            SelectedNodes.Add(node as documents.DocumentNode);
        }
        FireRefreshRequest();
    }

    /// <summary>
    /// For each selected node with a rendered row, spawns a floating copy at the row's world
    /// position and size, and records where the pointer touched it.
    /// </summary>
    private void InitializeDragablesForSelectedNodes(PointerEventData eventData)
    {
        foreach (var node in SelectedNodes)
        {
            var treenodeview = GetView(node);
            if (treenodeview == null)
                continue;
            // Rows without a rendered view get no floating copy.
            var draged = treenodeview.transform as RectTransform;
            var target = SpawnDragable(node).transform as RectTransform;
            target.position = draged.position;
            target.sizeDelta = draged.sizeDelta;

            Vector2 localPointerDownPoint = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                      target,
                      eventData.position,
                      UnityHelpers.UICamera,
                      out localPointerDownPoint);
            node2InitialViewPositionCache.Add(node, localPointerDownPoint);

        }
    }

    /// <summary>
    /// Shifts each copy by the pointer's local position minus its recorded grab point, so the
    /// grabbed spot stays under the pointer. For example, with a grab at (10,-5) and the pointer
    /// now at local (30,-5), the copy moves 20 units right.
    /// </summary>
    private void RepaintDragables(PointerEventData eventData)
    {
        foreach (KeyValuePair<documents.DocumentNode, DragableView> node2DargableView in node2dragableViewCache)
        {
            var node = node2DargableView.Key;
            var dragableView = node2DargableView.Value;
            Vector2 deltaVector;
            if (node2InitialViewPositionCache.TryGetValue(node, out deltaVector))
            {
                var canvas = dragableView.transform as RectTransform;
                Vector2 localPointerMoveMntPoint = Vector2.zero;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                          canvas,
                          eventData.position,
                          UnityHelpers.UICamera,
                          out localPointerMoveMntPoint);
                canvas.anchoredPosition += localPointerMoveMntPoint - deltaVector;
            }
        }
    }

    /// <summary>
    /// Returns the cached floating copy for a node, or null when the node is null or has none.
    /// </summary>
    private DragableView GetDraggableView(documents.DocumentNode node)
    {
        if (node == null)
        {
            return null;
        }

        DragableView result;

        if (!node2dragableViewCache.TryGetValue(node, out result))
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Reuses a cached floating copy or spawns one from the prefab, named after the node title, and
    /// caches it.
    /// </summary>
    private DragableView SpawnDragable(documents.DocumentNode node)
    {
        var result = GetDraggableView(node);
        // The using block disposes the ActionDisposer on either return path; the delegate given to
        // it re-parents the result under dragablesHolder without keeping world position.
        using (new ActionDisposer(delegate
        {
            if (result == null)
            {
                return;
            }
            result.transform.SetParent(dragablesHolder, false);
        }))
        {
            if (result != null)
            {
                return result;
            }

            result = dragableViewPrefab.Spawn();
            result.name = string.Format("{0}.dragable", node.Title);

            node2dragableViewCache.Add(node, result);
            return result;
        }
    }

    /// <summary>
    /// Releases one node's floating copy and forgets both its view and its grab offset.
    /// </summary>
    private void ReleaseDragable(documents.DocumentNode node)
    {
        var result = GetDraggableView(node);
        if (result == null)
        {
            return;
        }

        result.Release();
        node2dragableViewCache.Remove(node);
        node2InitialViewPositionCache.Remove(node);
    }

    /// <summary>
    /// Releases every floating copy and clears both caches. It returns whether any copies existed.
    /// </summary>
    public bool ReleaseAllDragables()
    {
        var r = node2dragableViewCache.Count > 0;
        foreach (var node2DargableView in node2dragableViewCache)
        {
            node2DargableView.Value.Release();

        }
        node2dragableViewCache.Clear();
        node2InitialViewPositionCache.Clear();
        return r;
    }

    #endregion

    #region selectable

    public IList<documents.DocumentNode> SelectedNodes
    {
        get { return _selectedNodes; }
    }

    /// <summary>
    /// Getter: the first selected node, or null when nothing is selected.
    /// </summary>
    public documents.DocumentNode FirstSelectedNode
    {
        get
        {
            return SelectedNodes.Count > 0 ? SelectedNodes[0] : null;
        }
        private set
        {
            // Setting the node that is already the only selection does nothing.
            if (SelectedNodes.Count == 1 && SelectedNodes[0] == value)
            {
                return;
            }

            // A single selection is replaced in place. Otherwise the list is cleared and the value
            // added, and null clears the whole selection.
            if (SelectedNodes.Count == 1 && value != null)
            {
                SelectedNodes[0] = value;
            }
            else
            {
                SelectedNodes.Clear();
                if (value != null)
                {
                    SelectedNodes.Add(value);
                }
            }
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Anything that is not a document node counts as unselected.
    /// </summary>
    public override bool IsNodeSelected(INode node)
    {
        var documentNode = node as documents.DocumentNode;
        if (documentNode == null)
        {
            return false;
        }

        return SelectedNodes.Contains(documentNode);
    }

    private documents.DocumentNode lastPointedNode;

    #endregion

    #endregion

    /// model of root item, due to it don't have a view, we could use its children and its model as well
    public documents.DocumentNode RootModel
    {
        get { return _root; }
        // A new root clears every expanded catalog and expands only the root, so its children
        // show. The scroll is then reset and the view rebuilt. Assigning the same root object
        // keeps the current state.
        private set
        {
            if (_root == value)
            {
                return;
            }

            _root = value;
            openedCatalogsCache.Clear();
            if (_root != null)
            {
                openedCatalogsCache.Add(_root);
            }

            ResetScroll();
            ResetViewAndRefresh();
        }
    }
}
