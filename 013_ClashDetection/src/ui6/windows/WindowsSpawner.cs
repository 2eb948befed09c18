/*
 * Places, shows, hides, grows and removes windows in a WindowsTree of layout nodes, making room
 * for each request before any size changes. Space comes first from the 3D view node, then from
 * sibling windows, then from neighbouring nodes. Any part that could not be freed is cut from the
 * requested size. After a change that borrowed from neighbours, sizes are stretched up the parent
 * chain so children fill their layout node. An optional logger records each API call.
 */
using System.Collections.Generic;
using UnityEngine;
using ui6.windows.tree;

namespace ui6.windows {
    public class WindowsSpawner : IWindowsTreeAPI
    {
        /// <summary>
        /// Added to the requested length along the parent's layout when making room and subtracted
        /// again afterwards, so the room freed covers both the node and its border.
        /// </summary>
        public static readonly float BorderSize = 8;

        /// <summary>
        /// Smallest length a node should receive; freeing less only logs an error and the layout
        /// still goes ahead.
        /// </summary>
        public static readonly float CollapsedSize = 64;

        private ILayoutLogger treeLogger;

        private WindowsTree tree;

        public WindowsSpawner(WindowsTree tree)
        {
            this.tree = tree;
        }

        public void SetLogger(ILayoutLogger logger)
        {
            treeLogger = logger;
        }

        void IWindowsTreeAPI.ShowNodeFor(IPanel3D_UI window)
        {
            var node = window.Node;
            // Starts from the node's estimate and raises each axis to the window's preferred size.
            // Example: an estimate of (200, 300) with a preferred size of (250, 250) gives (250,
            // 300).
            var size = node.GetEstimateSize(false);
            if (size.x < window.PreferredSize.x) {
                size = new Vector2(window.PreferredSize.x, size.y);
            }
            if (size.y < window.PreferredSize.y) {
                size = new Vector2(size.x, window.PreferredSize.y);
            }
            // Walks upward while nodes are hidden, so the top of the stack is the highest hidden
            // ancestor. The node itself must be hidden, and that ancestor must have a parent.
            Stack<WindowsNode> hiddenNodesFromBottomToTop = new Stack<WindowsNode>();
            WindowsNode parentNode = node;
            while (parentNode != null && !parentNode.Visible) {
                hiddenNodesFromBottomToTop.Push(parentNode);
                parentNode = parentNode.Parent;
            }
            WindowsNode firstHiddenNodeInStack = hiddenNodesFromBottomToTop.Pop();
            WindowsNode nodeForShowing = firstHiddenNodeInStack;
            int parentIndex = firstHiddenNodeInStack.Parent.Children.IndexOf(nodeForShowing);
            bool isNeedRefreshParents;
            // Room is made in the visible parent at the slot of the highest hidden node, which is
            // then shown with its border. The hidden nodes below it are made visible from the top
            // down, and the final size is applied to the window's own node.
            size = TryOrganizeEnoughSpaceForNode(firstHiddenNodeInStack.Parent, parentIndex, size, out isNeedRefreshParents);
            tree.TryShowNodeWithItsBorder(firstHiddenNodeInStack, size);
            while (hiddenNodesFromBottomToTop.Count > 0) {
                firstHiddenNodeInStack = hiddenNodesFromBottomToTop.Pop();
                firstHiddenNodeInStack.SetVisible(true);
            }
            tree.SetSizeForNode(node, size);
            if (isNeedRefreshParents) {
                TryRefreshParentSizeRecursive(nodeForShowing.Parent);
            }

            treeLogger?.LogShowNodeAPI(node, size);
        }

        void IWindowsTreeAPI.HideNodeFor(IPanel3D_UI window)
        {
            WindowsNode node = window.Node;
            var expectedSize = node.GetEstimateSize(true);
            tree.HideNode(node, expectedSize);

            treeLogger?.LogHideNodeAPI(node, expectedSize);
        }

        void IWindowsTreeAPI.AddNodeFor(IPanel3D_UI window)
        {
            int insertIndex;
            // New windows go next to the 3D view node. The preferred size may be cut down to the
            // room that could actually be freed.
            var parentNode = GetParentForNewNode(out insertIndex);
            bool isNeedRefreshParents;
            Vector2 size = window.PreferredSize;
            size = TryOrganizeEnoughSpaceForNode(parentNode, insertIndex, size, out isNeedRefreshParents);
            tree.AddWindowWithBorderNodesAt(parentNode, insertIndex, window, size);
            if (isNeedRefreshParents) {
                TryRefreshParentSizeRecursive(parentNode);
            }

            treeLogger?.LogAddNodeAPI(window.Node, size);
        }

        void IWindowsTreeAPI.RemoveNode(WindowsNode node)
        {
            treeLogger?.LogBeginRemoveNodeAPI(node);

            // The window is detached from the node before the node itself is removed.
            if (node.Window != null) {
                tree.TrySetWindowToNode(node, null);
            }
            tree.RemoveNode(node);
            
            treeLogger?.LogEndRemoveNodeAPI();

        }

        void IWindowsTreeAPI.ExpandNode(WindowsNode node, Vector2 preferredSize)
        {
            var parent = node.Parent;
            var size = node.GetEstimateSize(true);
            float incrementX;
            float incrementY;
            // Each axis grows toward the preferred size but never shrinks. Example: current (300,
            // 200) and preferred (500, 150) give a target of (500, 200) and increments of (200,
            // 0). If only 120 of the 200 can be freed, the remaining 80 is taken off and the node
            // gets (420, 200).
            var sizeInflated = preferredSize; 
            if (sizeInflated.x < size.x) {
                sizeInflated.x = size.x;
            }
            if (sizeInflated.y < size.y) {
                sizeInflated.y = size.y;
            }
            var increment = sizeInflated - size;
            incrementX = increment.x;
            incrementY = increment.y;
            incrementX = TryFreeSpaceByNeighboursStartingWith3d(node, NodeLayout.Horizontal, incrementX);
            incrementY = TryFreeSpaceByNeighboursStartingWith3d(node, NodeLayout.Vertical, incrementY);
            if (incrementX > 0 || incrementY > 0) {
                sizeInflated -= new Vector2(incrementX, incrementY);
            }
            tree.SetSizeForNode(node, sizeInflated);
            TryRefreshParentSizeRecursive(parent);

            treeLogger?.LogExpandNodeAPI(node, size, sizeInflated);
        }
        
        private Vector2 TryOrganizeEnoughSpaceForNode(WindowsNode parentNode,
            int index,
            Vector2 requestedSize,
            out bool isNeedRefreshParents)
        {
            isNeedRefreshParents = false;
            Vector2 result = requestedSize;
            // Length needed along the parent's layout, border included. Example in a horizontal
            // parent: a width of 300 needs 308. If the 3D child frees 200, the siblings 50 and the
            // neighbours 30, then 28 remain and the node is given 308 - 28 - 8 = 272.
            float spaceRequested = NodeExtensions.GetValueAlongLayout(result, parentNode.Layout) + BorderSize;
            
            float spaceRequired = spaceRequested;
            spaceRequired = tree.TryFreeSpaceAlongLayoutByShrinkingView3DChild(parentNode, spaceRequired);

            // An index past the end is clamped to the child count.
            int siblingIndex = index > parentNode.Children.Count ? parentNode.Children.Count : index;
            spaceRequired = tree.TryFreeSpaceAlongLayoutByShrinkingChildren(parentNode, spaceRequired, siblingIndex);
            
            if (spaceRequired > 0) {
                isNeedRefreshParents = true;
                spaceRequired = TryFreeSpaceByNeighboursAndLayout(parentNode, spaceRequired, parentNode.Layout);
            }

            float spaceFreedForNode = spaceRequested - spaceRequired - BorderSize; 
            if (spaceFreedForNode < CollapsedSize) {
                Debug.LogError("Unable to free minimum collapsed space for node");
            }

            result = TryFitSizeIntoFreeSpaceAlongLayout(result, parentNode.Layout, spaceFreedForNode, false);
            
            // Across the parent's layout, the limit is the parent's current extent. Directly under
            // the root, the size is fitted to that extent with growth allowed. Deeper in the tree,
            // any excess is requested from the parent's neighbours along the grandparent's layout,
            // and the size is fitted to what was obtained. When there is no excess, the remaining
            // value is the negative gap, so the free space works out to exactly the parent's
            // extent.
            var crossedLayout = NodeExtensions.GetOpposite(parentNode.Layout);
            float reqValueParentEstimate = NodeExtensions.GetValueAlongLayout(parentNode.GetEstimateSize(true), crossedLayout); 
            var parentParent =  parentNode.Parent;
            if (parentParent == null) {
                result = TryFitSizeIntoFreeSpaceAlongLayout(result, crossedLayout, reqValueParentEstimate, true);
            }
            else {
                float requestedCrossedLayoutValue = NodeExtensions.GetValueAlongLayout(result, crossedLayout);
                float spaceIncrementCrossedLayout = requestedCrossedLayoutValue - reqValueParentEstimate;
                if (spaceIncrementCrossedLayout > 0) {
                    isNeedRefreshParents = true;
                    spaceIncrementCrossedLayout = TryFreeSpaceByNeighboursStartingWith3d(
                        parentNode,
                        parentParent.Layout,
                        spaceIncrementCrossedLayout
                    );
                }
                var freeSpaceCrossLayout = requestedCrossedLayoutValue - spaceIncrementCrossedLayout;
                result = TryFitSizeIntoFreeSpaceAlongLayout(result, parentParent.Layout, freeSpaceCrossLayout, true);
            }
            return result;
        }
        
        private float TryFreeSpaceByNeighboursStartingWith3d(
            WindowsNode node,
            NodeLayout layout,
            float spaceToFree)
        {
            bool is3dView;
            // A 3D view neighbour, when found, is shrunk first as far as GetRemainingSpace allows.
            // The amount it shrank is deducted from the need before the other neighbours are
            // asked. Example: a 3D view reduced from 800 to 650 cuts a need of 200 down to 50.
            var view3dNode = tree.TryFind3dNeighbourBySpecificLayout(node, layout, out is3dView);
            if (view3dNode != null) {
                float space = view3dNode.GetSpaceAlongLayout(layout, true);
                float resource = view3dNode.GetResourceAlongLayout(layout, true);
                float newSpace = NodeExtensions.GetRemainingSpace(space, resource, spaceToFree);
                if (layout == NodeLayout.Horizontal) {
                    tree.SetWidthForNode(view3dNode, newSpace, is3dView);
                }
                else if (layout == NodeLayout.Vertical) {
                    tree.SetHeightForNode(view3dNode, newSpace, is3dView);
                }
                spaceToFree -= space - newSpace;
            }
            return TryFreeSpaceByNeighboursAndLayout(node, spaceToFree, layout);
        }

        private float TryFreeSpaceByNeighboursAndLayout(WindowsNode node, float spaceToFree, NodeLayout layout)
        {
            // The right or top neighbour is asked before the left or bottom one; a None layout
            // returns the amount unchanged.
            if(layout == NodeLayout.Horizontal) {
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Right);
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Left);
            }
            else if(layout == NodeLayout.Vertical) {
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Top);
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Bottom);
            }
            return spaceToFree;
        }

        private Vector2 TryFitSizeIntoFreeSpaceAlongLayout(Vector2 size, NodeLayout layout, float freeSpace, bool allowInflate)
        {
            if (layout == NodeLayout.Horizontal) {
                // Only the component along the given layout is refitted; the other component stays
                // as it was passed in.
                size = new Vector2(NodeExtensions.GetNodeSizeForWindow(size.x, freeSpace, allowInflate), size.y);
            }
            else if (layout == NodeLayout.Vertical) {
                size = new Vector2(size.x, NodeExtensions.GetNodeSizeForWindow(size.y, freeSpace, allowInflate));
            }
            return size;
        }

        private WindowsNode GetParentForNewNode(out int insertIndex)
        {
            var parentForNewNode = tree.view3dNode.Parent;
            insertIndex = parentForNewNode.Children.IndexOf(tree.view3dNode);
            // Under a vertical parent, the 3D view is wrapped in a new horizontal layout node
            // placed at the view's old index. That node is returned with index 0, so the new
            // window shares a row with the 3D view. Under any other layout, the parent and the
            // view's own index are returned.
            if (parentForNewNode.Layout == NodeLayout.Vertical) {
                var layoutNode = tree.AddLayoutNodeAt(
                        parentForNewNode,
                        insertIndex,
                        NodeLayout.Horizontal);
                tree.TrySetParentForNode(tree.view3dNode, layoutNode, -1);
                parentForNewNode = layoutNode;
                insertIndex = 0;
            }
            return parentForNewNode;
        }
        
        private void TryRefreshParentSizeRecursive(WindowsNode node)
        {
            // In a vertical node, children narrower than the node are widened to its width; in a
            // horizontal node, children shorter than the node are made taller. No child is shrunk.
            // The climb stops below the root, so the root's children are stretched only when the
            // root itself is passed in.
            var size = node.GetEstimateSize(true);
            if(node.Layout == NodeLayout.Vertical) {
                float width = size.x;
                foreach(var windowsNode in node.Children) {
                    if(windowsNode.GetEstimateSize(true).x < width) {
                        tree.SetWidthForNode(windowsNode, width, false);
                    }
                }
            }
            else if(node.Layout == NodeLayout.Horizontal) {
                float height = size.y ;
                foreach(var windowsNode in node.Children) {
                    if(windowsNode.GetEstimateSize(true).y < height) {
                        tree.SetHeightForNode(windowsNode, height, false);
                    }
                }
            }
            if(node.Parent != null && node.Parent != tree.RootNode) {
                TryRefreshParentSizeRecursive(node.Parent);
            }
        }
    }
}
