/*
 * Maintains a layout tree of WindowsNode objects: layout nodes split space horizontally or
 * vertically among their children, and leaves hold a window, a border view or the 3D view. Across
 * a node's axis every child gets the same extent. Along the axis, growth goes to one child, and
 * shrinking takes first from the child containing the 3D view, then from the others. Removing or
 * hiding a node gives its space to a neighbour and takes an adjacent border along, and removal
 * also collapses parents left with one or no children. Saved state is a NodeData tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui6.windows.tree.serialization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ui6.windows.tree
{
    public class WindowsTree : MonoBehaviour
    {
        /// <summary>
        /// Its rect size is what RefreshRootSize pushes into the root node.
        /// </summary>
        [SerializeField]
        private RectTransform rootHolder;

        [SerializeField]
        private WindowsNode rootNode;

        /// <summary>
        /// Node showing the 3D view. It may not host children, it serves as the fixed anchor when
        /// choosing which child to resize, and it is replaced by the node loaded for a View3D leaf
        /// in ApplyDataFromSave.
        /// </summary>
        [SerializeField]
        public WindowsNode view3dNode;

        /// <summary>
        /// Every node this class adds is instantiated from this prefab in AddNodeAt and then given
        /// a layout, a window or a border view.
        /// </summary>
        [SerializeField]
        private WindowsNode emptyNodePrefab;

        /// <summary>
        /// Instantiated once per border node, whether the border comes from saved data or from
        /// AddBorderNodeAt.
        /// </summary>
        [SerializeField]
        private NodeBorderView borderViewPrefab;

        public WindowsNode RootNode => rootNode;

        /// <summary>
        /// Raised after the 3D node gets a new width or height, and when loading replaces the 3D
        /// node; SetSizeForNode raises it once for width and once for height.
        /// </summary>
        public event Action OnView3dSizeChanged;

        /// <summary>
        /// Optional; every use is null-conditional, so the tree works without a logger.
        /// </summary>
        private ILayoutLogger treeLogger;

        private void Start()
        {
            // The tree starts as a horizontal root whose only child is the 3D node; loaded data
            // later adds nodes beside it.
            view3dNode.SetParent(rootNode);

            rootNode.SetLayout(NodeLayout.Horizontal);
        }

        public void SetLogger(ILayoutLogger logger)
        {
            treeLogger = logger;
        }

        /// <summary>
        /// Rebuilds the tree below the existing root from saved data. Windows are not created here:
        /// each saved window leaf becomes a request naming its id, node and visibility, which the
        /// caller must fulfil. The 3D node reference is compared before and after so that listeners
        /// hear about a replacement.
        /// </summary>
        public List<ApplyWindowToNodeRequest> ApplyDataFromSave(NodeData rootNodeData)
        {
            var view3DNodeBefore = view3dNode;

            var applyWindowRequests = new List<ApplyWindowToNodeRequest>();
            ApplyDataToNodeRecursive(rootNode, rootNodeData, ref applyWindowRequests);

            if (view3dNode != view3DNodeBefore)
            {
                OnView3dSizeChanged?.Invoke();
            }

            return applyWindowRequests;
        }

        /// <summary>
        /// Builds one saved node into node, depth first. Leaves become a border, the 3D node or a
        /// window request, while layout nodes get new children inserted at their saved positions
        /// and recurse into them. Size and visibility are applied only after the subtree exists.
        /// </summary>
        private void ApplyDataToNodeRecursive(WindowsNode node, NodeData nodeData, ref List<ApplyWindowToNodeRequest> applyWindowRequests)
        {
            if (nodeData.layout == NodeLayout.None)
            {
                if (nodeData.isBorder)
                {
                    var borderView = Object.Instantiate(borderViewPrefab);
                    node.SetAsBorder(borderView);
                }
                else if (nodeData.windowId == WindowId.View3D)
                {
                    // The previous 3D node is destroyed and this node takes its role, so data
                    // without a View3D leaf keeps the old 3D node in place.
                    RemoveNodeInternal(view3dNode);
                    view3dNode = node;
                }
                else
                {
                    applyWindowRequests.Add(new ApplyWindowToNodeRequest
                    {
                        id = nodeData.windowId,
                        node = node,
                        visible = nodeData.visible,
                    });
                }
            }
            else if (nodeData.children != null)
            {
                // The result is ignored: if the layout cannot be set, because the node cannot host
                // children or already has a layout with other than one child, the children are
                // still added.
                TrySetNodeLayout(node, nodeData.layout);
                for (int i = 0, size = nodeData.children.Count; i < size; i++)
                {
                    var childData = nodeData.children[i];
                    // Inserting at i places saved children before any nodes the target already
                    // had, such as the 3D node the root gets in Start.
                    var childNode = AddNodeAt(node, i);
                    ApplyDataToNodeRecursive(childNode, childData, ref applyWindowRequests);
                }
            }
            else
            {
                // A saved layout node must have children; a malformed entry is dropped entirely
                // and gets no size or visibility.
                Debug.LogError("Cannot apply node data - has layout but no children");
                RemoveNodeInternal(node);
                return;
            }

            // For a layout node this runs after its children were sized, so SetSizeForNode only
            // passes on the difference from its current estimated size.
            SetSizeForNode(node, new Vector2(nodeData.sizeX, nodeData.sizeY));

            node.SetVisible(nodeData.visible);
        }

        public NodeData GetDataForSave()
        {
            return GetNodeDataForSave(rootNode);
        }

        /// <summary>
        /// Serialises node and its subtree. Leaves get null children. Any node without a window,
        /// which includes layout nodes, borders and the 3D node, is written with WindowId.View3D,
        /// but on load only a non-border leaf acts on that id. Sizes are truncated to int, so 120.7
        /// becomes 120.
        /// </summary>
        public NodeData GetNodeDataForSave(WindowsNode node)
        {
            var size = node.GetEstimateSize(false);

            List<NodeData> children = null;
            // A layout node with no children is saved with null children, which
            // ApplyDataToNodeRecursive rejects and removes.
            if (node.Children.Count > 0)
            {
                children = new List<NodeData>();

                foreach (var childNode in node.Children)
                {
                    var childData = GetNodeDataForSave(childNode);
                    children.Add(childData);
                }
            }

            var window = node.Window;
            return new NodeData
            {
                children = children,

                sizeX = (int)size.x,
                sizeY = (int)size.y,
                layout = node.Layout,
                visible = node.Visible,
                windowId = window?.Id ?? WindowId.View3D,
                isBorder = node.IsBorder,
            };
        }

        /// <summary>
        /// Sizes the root to the holder rect, and the change cascades through SetSizeForNode to the
        /// children.
        /// </summary>
        public void RefreshRootSize()
        {
            var rootHolderSize = rootHolder.rect.size;
            SetSizeForNode(rootNode, rootHolderSize);
        }

        /// <summary>
        /// Adds the window node, then at most one border beside it, sized from the same window
        /// size.
        /// </summary>
        public void AddWindowWithBorderNodesAt(WindowsNode parentNode, int windowNodeIndex, IPanel3D_UI window, Vector2 windowNodeSize)
        {
            var windowNode = AddWindowNodeAt(parentNode, windowNodeIndex, window, windowNodeSize);
            TryAddBorderNodeFor(windowNode, windowNodeSize);
        }

        /// <summary>
        /// Re-shows a hidden node. HideNode removes the node's adjacent border, so a border is
        /// re-created here when a visible neighbour calls for one.
        /// </summary>
        public void TryShowNodeWithItsBorder(WindowsNode node, Vector2 size)
        {
            node.SetVisible(true);
            TryAddBorderNodeFor(node, size);
        }

        /// <summary>
        /// Inserts at most one border next to node: before it when a visible non-border sibling
        /// lies earlier and the nearest visible sibling before it is not already a border,
        /// otherwise after it on the same test. Returns the new border or null. Example: children
        /// [A, N] with A a visible window become [A, border, N], while [A, border, N] gets nothing
        /// added.
        /// </summary>
        private WindowsNode TryAddBorderNodeFor(WindowsNode node, Vector2 nodeSize)
        {
            var parentNode = node.Parent;
            var nodeIndex = parentNode.Children.IndexOf(node);

            CheckNodeShouldHaveBorders(
                parentNode,
                nodeIndex,
                out var shouldHaveBorderBeforeNode,
                out var shouldHaveBorderAfterNode);

            var borderNodeIndex = -1;
            if (shouldHaveBorderBeforeNode)
            {
                var prevNeighbour = TryGetPrevVisibleSibling(node, false);
                if (prevNeighbour != null && !prevNeighbour.IsBorder)
                {
                    // Inserting at the node's own index pushes the node one place right, so the
                    // border sits between it and its predecessor.
                    borderNodeIndex = nodeIndex;
                }
            }

            if (shouldHaveBorderAfterNode && borderNodeIndex < 0)
            {
                var nextNeighbour = TryGetNextVisibleSibling(node, false);
                if (nextNeighbour != null && !nextNeighbour.IsBorder)
                {
                    borderNodeIndex = nodeIndex + 1;
                }
            }

            if (borderNodeIndex >= 0)
            {
                var borderNode = AddBorderNodeAt(parentNode, borderNodeIndex, nodeSize);
                return borderNode;
            }

            return null;
        }

        public WindowsNode AddLayoutNodeAt(WindowsNode parentNode, int index, NodeLayout layout)
        {
            var node = AddNodeAt(parentNode, index);
            node.SetLayout(layout);
            return node;
        }

        private WindowsNode AddBorderNodeAt(WindowsNode parentNode, int index, Vector2 relatedWindowSize)
        {
            var node = AddNodeAt(parentNode, index);

            // The border's size is derived from the window size, the parent's layout and
            // WindowsSpawner.BorderSize.
            var borderSize = NodeExtensions.SetValueAlongLayout(relatedWindowSize, parentNode.Layout, WindowsSpawner.BorderSize);
            SetSizeForNode(node, borderSize);

            var borderView = Object.Instantiate(borderViewPrefab);
            node.SetAsBorder(borderView);

            return node;
        }

        private WindowsNode AddWindowNodeAt(WindowsNode parentNode, int index, IPanel3D_UI window, Vector2 size)
        {
            var node = AddNodeAt(parentNode, index);
            SetSizeForNode(node, size);

            node.SetWindow(window);

            // The link is set both ways, node to window and window back to node.
            window.Node = node;

            return node;
        }

        /// <summary>
        /// Every node creation passes through here so that the logger tracks it; the new node is
        /// inserted into parentNode's children at index.
        /// </summary>
        private WindowsNode AddNodeAt(WindowsNode parentNode, int index)
        {
            var node = Instantiate(emptyNodePrefab);
            node.SetParent(parentNode, index);

            treeLogger?.TrackNodeAdded(node);
            return node;
        }

        /// <summary>
        /// Destroys a node without giving its space to anyone; callers that must keep the layout
        /// filled use RemoveNodeWithSize. Detaching comes first because Unity defers Destroy to the
        /// end of the frame, and callers inspect the parent's children right after this returns.
        /// </summary>
        private void RemoveNodeInternal(WindowsNode node)
        {
            treeLogger?.TrackNodeRemoved(node);
            node.SetParent(null);
            Destroy(node.gameObject);
        }

        /// <summary>
        /// Frees the node's whole estimated size, which then goes to a sibling, and removes an
        /// adjacent border with it.
        /// </summary>
        public void RemoveNode(WindowsNode node)
        {
            var size = node.GetEstimateSize(true);
            RemoveNodeWithSizeAndBorder(node, size);
        }

        /// <summary>
        /// Hides node rather than destroying it and gives the caller-supplied freeSpace to the
        /// sibling at the neighbouring index: the previous one if node is last, otherwise the next.
        /// Example: with three children, hiding index 2 targets 1, and hiding index 0 also targets
        /// 1. If no visible children remain, the parent is hidden too with the same freeSpace.
        /// </summary>
        public void HideNode(WindowsNode node, Vector2 freeSpace)
        {
            var attachedBorderNode = TryGetBorderToRemoveWith(node);

            var parentNode = node.Parent;
            var nodeIndex = parentNode.Children.IndexOf(node);

            var neighbourIndex = parentNode.Children.Count - 1;
            if (nodeIndex == neighbourIndex)
            {
                nodeIndex -= 1;
            }
            else
            {
                nodeIndex += 1;
            }

            node.SetVisible(false);

            if (parentNode.GetVisibleChildrenCount() == 0)
            {
                HideNode(parentNode, freeSpace);
            }
            else
            {
                var childToExpand = GetChildToExpandInSpaceOfRemoved(parentNode, nodeIndex);
                ExpandSideAlongParentLayout(childToExpand, freeSpace);
            }

            // The border goes last and is truly removed, with its own size passed on to a
            // neighbour.
            if (attachedBorderNode != null)
            {
                var borderSize = attachedBorderNode.GetEstimateSize(true);
                RemoveNodeWithSize(attachedBorderNode, borderSize);
            }
        }

        private void RemoveNodeWithSizeAndBorder(WindowsNode node, Vector2 size)
        {
            // This lookup must happen before removal, because it walks the parent's children using
            // node as the position marker.
            var attachedBorderNode = TryGetBorderToRemoveWith(node);

            RemoveNodeWithSize(node, size);

            if (attachedBorderNode != null)
            {
                var borderSize = attachedBorderNode.GetEstimateSize(true);
                RemoveNodeWithSize(attachedBorderNode, borderSize);
            }
        }

        private void RemoveNodeWithSize(WindowsNode node, Vector2 size)
        {
            var parentNode = node.Parent;
            // The index is captured before removal and later decides which remaining sibling
            // expands, normally the one that slides into that position.
            var index = parentNode.Children.IndexOf(node);

            RemoveNodeInternal(node);
            RefreshNodeAfterChildRemoved(parentNode, index, size);
        }

        /// <summary>
        /// Repairs node after the child at removedChildIndex was removed. An emptied node is
        /// removed in turn, cascading upward with the same freeSpace. A node left with one child is
        /// collapsed, and one whose children are all hidden is hidden. Otherwise a nearby visible
        /// non-border child absorbs freeSpace.
        /// </summary>
        private void RefreshNodeAfterChildRemoved(WindowsNode node, int removedChildIndex, Vector2 freeSpace)
        {
            if (node.Children.Count == 0)
            {
                node.SetVisible(true);
                RemoveNodeWithSizeAndBorder(node, freeSpace);
            }
            else if (node.Children.Count == 1)
            {
                RestructureSingleChildNode(node, freeSpace);
            }
            else if (node.GetVisibleChildrenCount() == 0)
            {
                HideNode(node, freeSpace);
            }
            else
            {
                var childToExpand = GetChildToExpandInSpaceOfRemoved(node, removedChildIndex);
                ExpandSideAlongParentLayout(childToExpand, freeSpace);
            }
        }

        private void RestructureSingleChildNode(WindowsNode node, Vector2 freeSpace)
        {
            if (node == RootNode)
            {
                RestructureSingleChildRootNode(freeSpace);
            }
            else
            {
                // Before collapsing, the intermediate node takes the visibility of its remaining
                // child.
                node.SetVisible(node.Children[0].Visible);
                RemoveExcessiveIntermediateNodesForSingleChildNode(node, freeSpace);
            }
        }

        /// <summary>
        /// The root cannot be removed. So when its only child is a layout node, the grandchildren
        /// move into the root, the root takes that child's layout and the emptied child is
        /// destroyed. A leaf child is simply grown along the root's layout.
        /// </summary>
        private void RestructureSingleChildRootNode(Vector2 freeSpace)
        {
            var parent = RootNode;
            var singleChild = parent.Children[0];
            var layout = parent.Layout;

            if (singleChild.Children.Count > 0)
            {
                // Iterates a copy because SetParent moves each child out of singleChild.Children
                // during the loop.
                foreach (var child in new List<WindowsNode>(singleChild.Children))
                {
                    child.SetParent(parent);
                }

                parent.SetLayout(singleChild.Layout);

                RemoveNodeInternal(singleChild);
                // Growing the root along its former layout hands freeSpace to one of its new
                // children through SetWidthForNode or SetHeightForNode.
                ExpandSideAlongLayout(parent, layout, freeSpace);
            }
            else
            {
                ExpandSideAlongParentLayout(singleChild, freeSpace);
            }
        }

        /// <summary>
        /// Collapses node, which has one child, into node's parent. If that child shares the
        /// parent's layout and has children, they are spliced into the parent at node's position;
        /// otherwise the child itself takes node's place. The moved nodes are grown by freeSpace
        /// along node's former layout.
        /// </summary>
        private void RemoveExcessiveIntermediateNodesForSingleChildNode(WindowsNode node, Vector2 freeSpace)
        {
            var singleChild = node.Children[0];
            var layout = node.Layout;
            var parent = node.Parent;
            var index = parent.Children.IndexOf(node);

            if (singleChild.Layout == parent.Layout && singleChild.Children.Count > 0)
            {
                // Iterating backwards while inserting at the same index keeps the order: children
                // [X, Y] at index 2 become Y at 2, then X at 2, so X and Y end up before node.
                for (int i = singleChild.Children.Count - 1; i >= 0; i--)
                {
                    var child = singleChild.Children[i];
                    child.SetParent(parent, index);
                    ExpandSideAlongLayout(child, layout, freeSpace);
                }

                // A visible single child lets both intermediate nodes go without further
                // redistribution. A hidden one is removed with its size, which empties node, so
                // RefreshNodeAfterChildRemoved removes node as well.
                if (singleChild.Visible)
                {
                    RemoveNodeInternal(singleChild);
                    RemoveNodeInternal(node);
                }
                else
                {
                    RemoveNodeWithSize(singleChild, freeSpace);
                }
            }
            else
            {
                singleChild.SetParent(parent, index);
                // A visible child makes node redundant. A hidden child leaves node to be removed
                // with its size and border, so the parent is repaired as after any removal.
                if (singleChild.Visible)
                {
                    RemoveNodeInternal(node);
                }
                else
                {
                    RemoveNodeWithSizeAndBorder(node, freeSpace);
                }

                ExpandSideAlongLayout(singleChild, layout, freeSpace);
            }
        }

        /// <summary>
        /// Returns the border that should disappear with removingNode: the nearest visible sibling
        /// before it if that is a border, else the nearest visible sibling after it if that is a
        /// border, else null. A border never takes another border along.
        /// </summary>
        private WindowsNode TryGetBorderToRemoveWith(WindowsNode removingNode)
        {
            if (removingNode.IsBorder)
            {
                return null;
            }

            WindowsNode attachedBorderNode = null;

            var prevNeighbour = TryGetPrevVisibleSibling(removingNode, false);
            if (prevNeighbour != null && prevNeighbour.IsBorder)
            {
                attachedBorderNode = prevNeighbour;
            }

            if (attachedBorderNode == null)
            {
                var nextNeighbour = TryGetNextVisibleSibling(removingNode, false);
                if (nextNeighbour != null && nextNeighbour.IsBorder)
                {
                    attachedBorderNode = nextNeighbour;
                }
            }

            return attachedBorderNode;
        }

        /// <summary>
        /// Scans the parent's children from the start and keeps the last visible sibling met before
        /// node, so it returns the nearest one or null. node must have a parent.
        /// </summary>
        public WindowsNode TryGetPrevVisibleSibling(WindowsNode node, bool skipBorders = false)
        {
            WindowsNode prevNode = null;

            foreach (var sibling in node.Parent.Children)
            {
                if (sibling == node) break;
                if (!sibling.Visible) continue;

                if (skipBorders && sibling.IsBorder) continue;

                prevNode = sibling;
            }

            return prevNode;
        }

        /// <summary>
        /// Returns the first visible sibling after node, skipping borders when asked, or null when
        /// node is last or only hidden siblings follow.
        /// </summary>
        public WindowsNode TryGetNextVisibleSibling(WindowsNode node, bool skipBorders = false)
        {
            WindowsNode nextNode = null;
            bool foundNode = false;

            foreach (var sibling in node.Parent.Children)
            {
                if (foundNode)
                {
                    if (!sibling.Visible) continue;
                    if (skipBorders && sibling.IsBorder) continue;

                    nextNode = sibling;
                    break;
                }

                if (sibling == node)
                {
                    foundNode = true;
                }
            }

            return nextNode;
        }

        //
        // setting sizes
        //

        public void SetSizeForNode(WindowsNode node, Vector2 size)
        {
            // Width and height are set independently, width first, and each may raise
            // OnView3dSizeChanged.
            SetWidthForNode(node, size.x);
            SetHeightForNode(node, size.y);
        }

        /// <summary>
        /// Applies width to node. A vertical node gives every child the same width. A horizontal
        /// node compares the width with its estimated width: growth goes entirely to the child from
        /// GetChildToExpandBySetSize, and shrinkage comes from the 3D child first, then from the
        /// other children starting at the right, or at the left when changeFromLeft is set. A leaf
        /// stores the width and notifies its window.
        /// </summary>
        public void SetWidthForNode(WindowsNode node, float width, bool changeFromLeft = false)
        {
            var children = node.Children;
            if (children.Count > 0)
            {
                if (node.Layout == NodeLayout.Vertical)
                {
                    foreach (var child in children)
                    {
                        SetWidthForNode(child, width, changeFromLeft);
                    }
                }
                else
                {
                    // Example: a horizontal node estimated at 800 and set to 700 gives deltaWidth
                    // -100, so 100 is requested from its children; set to 900 instead, one child
                    // grows by 100.
                    var currentSize = node.GetEstimateSize(true);
                    var deltaWidth = width - currentSize.x;
                    if (deltaWidth > 0)
                    {
                        var childToExpand = GetChildToExpandBySetSize(node, changeFromLeft);
                        var childCurrentSize = childToExpand.GetEstimateSize(true);
                        SetWidthForNode(childToExpand, childCurrentSize.x + deltaWidth, changeFromLeft);
                    }
                    else if (deltaWidth < 0)
                    {
                        var freeRequest = -deltaWidth;
                        freeRequest = TryFreeSpaceAlongLayoutByShrinkingView3DChild(node, freeRequest);
                        // Passing Count starts the shrink at the last child and walks left;
                        // passing 0 walks from the first child to the last.
                        freeRequest = TryFreeSpaceAlongLayoutByShrinkingChildren(node, freeRequest, changeFromLeft ? 0 : children.Count);

                        if (freeRequest > 0)
                        {
                            Debug.LogErrorFormat("Failed to free enough width in {0}", node);
                        }
                    }
                }
            }
            else
            {
                node.SetWidthIfNoLayout(width);
                // The window receives the node's estimated size after the change, not the
                // requested width.
                node.Window?.HandleNodeSizeChanged(node.GetEstimateSize(true));
            }

            if (node == view3dNode)
            {
                OnView3dSizeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Mirror of SetWidthForNode with the axes swapped: a horizontal node copies the height to
        /// every child, a vertical node distributes the difference, and changeFromTop makes
        /// shrinking start at the top instead of the bottom.
        /// </summary>
        public void SetHeightForNode(WindowsNode node, float height, bool changeFromTop = false)
        {
            var children = node.Children;
            if (children.Count > 0)
            {
                if (node.Layout == NodeLayout.Horizontal)
                {
                    foreach (var child in children)
                    {
                        SetHeightForNode(child, height, changeFromTop);
                    }
                }
                else
                {
                    var currentSize = node.GetEstimateSize(true);
                    var deltaHeight = height - currentSize.y;
                    if (deltaHeight > 0)
                    {
                        var childToExpand = GetChildToExpandBySetSize(node, changeFromTop);
                        var childCurrentSize = childToExpand.GetEstimateSize(true);
                        SetHeightForNode(childToExpand, childCurrentSize.y + deltaHeight, changeFromTop);
                    }
                    else if (deltaHeight < 0)
                    {
                        var freeRequest = -deltaHeight;
                        freeRequest = TryFreeSpaceAlongLayoutByShrinkingView3DChild(node, freeRequest);
                        freeRequest = TryFreeSpaceAlongLayoutByShrinkingChildren(node, freeRequest, changeFromTop ? 0 : children.Count);

                        if (freeRequest > 0)
                        {
                            Debug.LogErrorFormat("Failed to free enough height in {0}", node);
                        }
                    }
                }
            }
            else
            {
                node.SetHeightIfNoLayout(height);
                node.Window?.HandleNodeSizeChanged(node.GetEstimateSize(true));
            }

            if (node == view3dNode)
            {
                OnView3dSizeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Chooses the child that absorbs growth: the child holding the 3D node if any, else the
        /// first or last visible child depending on changeFromTopLeft, else the first or last child
        /// regardless of visibility. Both callers pass nodes that have children, so First or Last
        /// always has an element.
        /// </summary>
        private WindowsNode GetChildToExpandBySetSize(WindowsNode node, bool changeFromTopLeft)
        {
            // consider view3D space as border, no movements at all
            var childToExpand = node.Children.FirstOrDefault(x => HasOrContainsView3DNode(x));

            if (childToExpand == null)
            {
                childToExpand = changeFromTopLeft ? node.Children.FirstOrDefault(x => x.Visible) : node.Children.LastOrDefault(x => x.Visible);
            }

            if (childToExpand == null)
            {
                childToExpand = changeFromTopLeft ? node.Children.First() : node.Children.Last();
            }

            return childToExpand;
        }

        /// <summary>
        /// A parent must be able to host children; a rejected move is only logged.
        /// </summary>
        public void TrySetParentForNode(WindowsNode node, WindowsNode parentNode, int index = -1)
        {
            if (CheckNodeSupportsChildren(parentNode))
            {
                node.SetParent(parentNode, index);
            }
            else
            {
                Debug.LogErrorFormat("Failed to set parent {0} for node {1}", parentNode, node);
            }
        }

        /// <summary>
        /// A layout can only be set on a node that can host children and has either no layout yet
        /// or exactly one child; otherwise nothing changes and false is returned.
        /// </summary>
        public bool TrySetNodeLayout(WindowsNode node, NodeLayout layout)
        {
            if (CheckNodeSupportsChildren(node) &&
                (node.Layout == NodeLayout.None || node.Children.Count == 1))
            {
                node.SetLayout(layout);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only an empty leaf may receive a window; any other node is logged and left unchanged.
        /// </summary>
        public void TrySetWindowToNode(WindowsNode node, IPanel3D_UI window)
        {
            if (node.Layout == NodeLayout.None && node.Children.Count == 0)
            {
                node.SetWindow(window);
            }
            else
            {
                Debug.LogErrorFormat("Failed to set window {0} for node {1}", window, node);
            }
        }


        //
        // freeing space
        //

        public float TryFreeSpaceAlongLayoutByShrinkingView3DChild(WindowsNode node, float spaceToFree)
        {
            // Shrinks only the first child that is or contains the 3D node along node's layout and
            // returns what is still to be freed; without such a child the request passes through
            // unchanged.
            var view3dChild = node.Children.FirstOrDefault(x => HasOrContainsView3DNode(x));
            if (view3dChild == null)
            {
                return spaceToFree;
            }

            return TryFreeSpaceByParentLayout(view3dChild, spaceToFree);
        }

        /// <summary>
        /// Shrinks children of node to free spaceToFree along its layout and returns the amount it
        /// could not free. Children from childIndex to the end go first, then those before
        /// childIndex back to the start; childIndex equal to Count walks from the last child to the
        /// first. Example: four children with childIndex 2 are shrunk in the order 2, 3, 1, 0.
        /// </summary>
        public float TryFreeSpaceAlongLayoutByShrinkingChildren(WindowsNode node, float spaceToFree, int childIndex)
        {
            if (node.Children.Count == 0)
            {
                return spaceToFree;
            }

            if (node.Children.Count == 1)
            {
                spaceToFree = TryShrinkChildren(node, spaceToFree, 0, 0);
            }
            else if (childIndex < node.Children.Count)
            {
                spaceToFree = TryShrinkChildrenFromIndexToEnd(node, spaceToFree, childIndex);
                if (spaceToFree > 0)
                {
                    // With childIndex 0 the forward pass has already covered every child.
                    if (childIndex > 0)
                    {
                        spaceToFree = TryShrinkChildrenFromIndexToStart(node, spaceToFree, childIndex);
                    }
                }
            }
            else
            {
                spaceToFree = TryShrinkChildrenFromIndexToStart(node, spaceToFree, childIndex);
            }

            return spaceToFree;
        }

        private float TryShrinkChildrenFromIndexToStart(WindowsNode node, float spaceToFree, int childIndex)
        {
            return TryShrinkChildren(node, spaceToFree, childIndex - 1, 0);
        }

        private float TryShrinkChildrenFromIndexToEnd(WindowsNode node, float spaceToFree, int childIndex)
        {
            return TryShrinkChildren(node, spaceToFree, childIndex, node.Children.Count - 1);
        }

        /// <summary>
        /// Shrinks the children from startIndex to endIndex inclusive, forwards or backwards
        /// depending on which index is larger, each taking from what is left of the request.
        /// Out-of-range indices are logged and the request is returned untouched.
        /// </summary>
        private float TryShrinkChildren(WindowsNode node, float spaceToFree, int startIndex, int endIndex)
        {
            if (startIndex < 0 || startIndex >= node.Children.Count ||
                endIndex < 0 || endIndex >= node.Children.Count)
            {
                Debug.LogError("Cannot shrink children - invalid index");
                return spaceToFree;
            }

            if (startIndex <= endIndex)
            {
                for (int i = startIndex; i <= endIndex; i++)
                {
                    var child = node.Children[i];
                    spaceToFree = TryFreeSpaceByParentLayout(child, spaceToFree);
                }
            }
            else
            {
                for (int i = startIndex; i >= endIndex; i--)
                {
                    var child = node.Children[i];
                    spaceToFree = TryFreeSpaceByParentLayout(child, spaceToFree);
                }
            }

            return spaceToFree;
        }

        /// <summary>
        /// Shrinks one node along its parent's axis and returns the request minus what was actually
        /// taken. The root, children of layout-less parents and hidden nodes free nothing. The new
        /// extent comes from GetRemainingSpace, given the current space, the minimum along the
        /// layout and the request, and the drop from the old extent counts as freed.
        /// </summary>
        private float TryFreeSpaceByParentLayout(WindowsNode node, float spaceToFree)
        {
            var nodeParent = node.Parent;
            if (nodeParent == null || nodeParent.Layout == NodeLayout.None || !node.Visible)
            {
                return spaceToFree;
            }

            var currentSpaceAlongLayout = node.GetSpaceAlongLayout(nodeParent.Layout, true);
            var minimalSpaceAlongLayout = node.GetResourceAlongLayout(nodeParent.Layout, true);
            var remainingSpaceAlongLayout = currentSpaceAlongLayout.GetRemainingSpace(minimalSpaceAlongLayout, spaceToFree);

            if (nodeParent.Layout == NodeLayout.Horizontal)
            {
                SetWidthForNode(node, remainingSpaceAlongLayout);
            }
            else if (nodeParent.Layout == NodeLayout.Vertical)
            {
                SetHeightForNode(node, remainingSpaceAlongLayout);
            }

            var wasFreed = currentSpaceAlongLayout - remainingSpaceAlongLayout;
            spaceToFree -= wasFreed;

            return spaceToFree;
        }

        /// <summary>
        /// Picks the sibling that grows into freed space. That is the child holding the 3D node if
        /// present; otherwise the scan starts at the child at fallbackIndex, clamped into range,
        /// and moves forward, then backward, to the first visible non-border child. Returns null
        /// when the pick is hidden or a border, so nothing moves. Example: children [hidden A,
        /// border, C] with fallbackIndex 1 give C.
        /// </summary>
        private WindowsNode GetChildToExpandInSpaceOfRemoved(WindowsNode parentNode, int fallbackIndex)
        {
            // consider view3D space as border, no movements at all
            var childToExpand = parentNode.Children.FirstOrDefault(x => HasOrContainsView3DNode(x));
            if (childToExpand == null)
            {
                var endIndex = parentNode.Children.Count - 1;

                if (fallbackIndex < 0)
                {
                    fallbackIndex = 0;
                }
                else if (fallbackIndex > endIndex)
                {
                    fallbackIndex = endIndex;
                }

                childToExpand = parentNode.Children[fallbackIndex];

                if (!childToExpand.Visible || childToExpand.IsBorder)
                {
                    for (int i = fallbackIndex + 1; i <= endIndex; i++)
                    {
                        var node = parentNode.Children[i];
                        if (node.Visible && !node.IsBorder)
                        {
                            childToExpand = node;
                            break;
                        }
                    }
                }

                if (!childToExpand.Visible || childToExpand.IsBorder)
                {
                    for (int i = fallbackIndex - 1; i >= 0; i--)
                    {
                        var node = parentNode.Children[i];
                        if (node.Visible && !node.IsBorder)
                        {
                            childToExpand = node;
                            break;
                        }
                    }
                }
            }

            if (childToExpand != null)
            {
                if (!childToExpand.Visible || childToExpand.IsBorder)
                {
                    childToExpand = null; // no valid children - no movements
                }
            }

            return childToExpand;
        }

        /// <summary>
        /// Grows node along layout by the matching component of freeSpace, x for horizontal and y
        /// for vertical. A null node or a None layout does nothing.
        /// </summary>
        private void ExpandSideAlongLayout(WindowsNode node, NodeLayout layout, Vector2 freeSpace)
        {
            if (node != null)
            {
                var nodeSize = node.GetEstimateSize(true);

                if (layout == NodeLayout.Horizontal)
                {
                    SetWidthForNode(node, nodeSize.x + freeSpace.x);
                }
                else if (layout == NodeLayout.Vertical)
                {
                    SetHeightForNode(node, nodeSize.y + freeSpace.y);
                }
            }
        }

        /// <summary>
        /// Uses the layout of node's parent; a null node or a node without a parent is ignored.
        /// </summary>
        private void ExpandSideAlongParentLayout(WindowsNode node, Vector2 freeSpace)
        {
            var parentLayout = node?.Parent?.Layout;
            if (parentLayout != null)
            {
                ExpandSideAlongLayout(node, parentLayout.Value, freeSpace);
            }
        }


        //
        // find other windows
        //

        public WindowsNode TryGetVisibleNonBorderNeighbourInBorderDirection(WindowsNode node, Border border)
        {
            // When node is visible and border.CheckMatchesLayout accepts the parent's layout, this
            // looks for the nearest visible non-border sibling on that side. Otherwise, or if
            // there is none, it retries from the parent, so the search climbs until it finds one
            // or passes the root. The result may be a layout node rather than a leaf.
            var parent = node.Parent;
            if (parent == null)
            {
                return null;
            }

            WindowsNode child = null;

            if (node.Visible && border.CheckMatchesLayout(parent.Layout))
            {
                if (border == Border.Left || border == Border.Top)
                {
                    child = TryGetPrevVisibleSibling(node, true);
                }
                else if (border == Border.Right || border == Border.Bottom)
                {
                    child = TryGetNextVisibleSibling(node, true);
                }
            }

            if (child == null)
            {
                child = TryGetVisibleNonBorderNeighbourInBorderDirection(parent, border);
            }

            return child;
        }

        /// <summary>
        /// Searches for a neighbour holding the 3D node: left then right for horizontal, bottom
        /// then top for vertical, and None returns null. isInTopLeft reports a left hit in the
        /// horizontal case. In the vertical case it becomes true once the bottom search fails, even
        /// when the top search also returns null.
        /// </summary>
        public WindowsNode TryFind3dNeighbourBySpecificLayout(WindowsNode node, NodeLayout layout, out bool isInTopLeft)
        {
            WindowsNode view3dNode = null;
            isInTopLeft = false;

            if (layout == NodeLayout.Horizontal)
            {
                view3dNode = TryFind3dNeighbourInBorderDirection(node, Border.Left);
                if (view3dNode == null)
                {
                    view3dNode = TryFind3dNeighbourInBorderDirection(node, Border.Right);
                }
                else
                {
                    isInTopLeft = true;
                }
            }
            else if (layout == NodeLayout.Vertical)
            {
                view3dNode = TryFind3dNeighbourInBorderDirection(node, Border.Bottom);
                if (view3dNode == null)
                {
                    isInTopLeft = true;
                    view3dNode = TryFind3dNeighbourInBorderDirection(node, Border.Top);
                }
            }

            return view3dNode;
        }

        /// <summary>
        /// Steps from neighbour to neighbour toward border until one is or contains the 3D node,
        /// and returns null when the walk runs out.
        /// </summary>
        public WindowsNode TryFind3dNeighbourInBorderDirection(WindowsNode node, Border border)
        {
            while (node != null)
            {
                node = TryGetVisibleNonBorderNeighbourInBorderDirection(node, border);
                if (node != null && HasOrContainsView3DNode(node))
                {
                    break;
                }
            }

            return node;
        }

        /// <summary>
        /// Shrinks successive neighbours toward border until the request is met or no neighbour
        /// remains, and returns the unmet part. Example: needing 150 where the first neighbour
        /// frees 100 and the next frees 50 ends at 0 after two steps.
        /// </summary>
        public float TryFreeSpaceUsingNeighbours(WindowsNode node, float spaceToFree, Border border)
        {
            var neighbour = TryGetVisibleNonBorderNeighbourInBorderDirection(node, border);

            while (neighbour != null && spaceToFree > 0)
            {
                spaceToFree = TryFreeSpaceByParentLayout(neighbour, spaceToFree);
                neighbour = TryGetVisibleNonBorderNeighbourInBorderDirection(neighbour, border);
            }

            return spaceToFree;
        }


        //
        // utils
        //

        public bool CheckNodeSupportsChildren(WindowsNode node)
        {
            // A node can host children only if it is not the 3D node, not a border and holds no
            // window.
            return node != view3dNode && !node.IsBorder && node.Window == null;
        }

        /// <summary>
        /// Searches node's whole subtree recursively, so each call costs time in proportion to the
        /// subtree's size.
        /// </summary>
        public bool HasOrContainsView3DNode(WindowsNode node)
        {
            return node == view3dNode || node.Children.Any(x => HasOrContainsView3DNode(x));
        }

        /// <summary>
        /// The before flag is set when any visible non-border sibling has a lower index, and the
        /// after flag when one has a higher index. A negative index, as IndexOf returns for a node
        /// not in the list, leaves both false.
        /// </summary>
        private void CheckNodeShouldHaveBorders(WindowsNode parentNode, int checkedNodeIndex, out bool shouldHaveBorderBeforeNode, out bool shouldHaveBorderAfterNode)
        {
            shouldHaveBorderBeforeNode = false;
            shouldHaveBorderAfterNode = false;

            var size = parentNode.Children.Count;
            var index = checkedNodeIndex;

            if (index >= 0)
            {
                for (int i = 0; i < size; i++)
                {
                    if (i == index) continue;

                    var child = parentNode.Children[i];
                    if (!child.Visible || child.IsBorder) continue;

                    if (i < index)
                    {
                        shouldHaveBorderBeforeNode = true;
                    }
                    else
                    {
                        shouldHaveBorderAfterNode = true;
                    }
                }
            }
        }

        /// <summary>
        /// Produced by ApplyDataFromSave for each saved window leaf; the caller places the window
        /// with that id into node and applies visible.
        /// </summary>
        public struct ApplyWindowToNodeRequest
        {
            public WindowId id;
            public bool visible;
            public WindowsNode node;
        }
    }
}
