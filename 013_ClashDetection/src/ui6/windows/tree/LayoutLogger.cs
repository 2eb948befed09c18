/*
 * Writes layout-debug messages to the Unity console for window-tree operations, and after most of
 * them checks the tree for broken layout. Each node gets a stable numeric id and a readable
 * caption, both kept in a dictionary. The constructor registers itself with the tree and records
 * the root and 3D-view nodes. Later add, remove and content-change notifications keep the
 * dictionary in step. Each logging method names nodes through that dictionary, and the check
 * forces a UI layout rebuild from the root before walking the nodes recursively, so the sizes it
 * compares are freshly computed.
 */
using System.Collections.Generic;
using ui6.windows.tree.serialization;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.windows.tree
{
    public class LayoutLogger : ILayoutLogger
    {
        /// <summary>
        /// The id stays fixed while the node is in the dictionary; the caption is the full
        /// formatted label and is rebuilt when the node's content changes.
        /// </summary>
        private struct NodeRecord
        {
            public int id;
            public string caption;
        }
        
        private const string UntrackedNodeCaption = "[UNTRACKED]";

        /// <summary>
        /// Next id to hand out. It starts at 0 and only increases, so the constructor gives the
        /// root 0 and the 3D view 1, and ids of removed nodes are not reused.
        /// </summary>
        private int newNodeId;
        
        private WindowsTree tree;

        private Dictionary<WindowsNode, NodeRecord> trackedNodes = new Dictionary<WindowsNode, NodeRecord>();

        public LayoutLogger(WindowsTree tree)
        {
            this.tree = tree;
            tree.SetLogger(this);
            
            TrackNodeAdded(tree.RootNode);
            TrackNodeAdded(tree.view3dNode);
        }
        
        #region ILayoutLogger
        
        public void TrackNodeAdded(WindowsNode node)
        {
            // Dictionary.Add throws if the node is already tracked, so a node must be reported as
            // added only once before it is removed.
            var record = CreateRecordForNode(node, null);
            trackedNodes.Add(node, record);
        }

        public void TrackNodeRemoved(WindowsNode node)
        {
            trackedNodes.Remove(node);
        }

        public void TrackNodeContentChanged(WindowsNode node)
        {
            // The old id is kept so log lines for one node still match after its layout, window or
            // border changes; only the caption is rebuilt.
            if (trackedNodes.TryGetValue(node, out var oldRecord))
            {
                trackedNodes[node] = CreateRecordForNode(node, oldRecord.id);
            }
            else
            {
                // An untracked node is still recorded, with a fresh id, so later log lines can
                // name it.
                Debug.LogError("[DEBUG_LAYOUT] WindowsNode content changed and was not tracked properly");
                TrackNodeAdded(node);
            }
        }

        public void LogBorderDragDone(WindowsNode borderNode, WindowsNode changeSizeNode,
            Border changeSizeBorder, float oldSize, float newSize)
        {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] BorderDragDone by border {0} - affected node {1} by border {2} (size: from {3} to {4})",
                TryGetNodeCaption(borderNode),
                TryGetNodeCaption(changeSizeNode),
                changeSizeBorder, oldSize, newSize);
            
            // Runs after the drag has changed sizes, so the check sees the new layout.
            CheckTreeForErrors();
        }

        public void LogBeginSnapInsertDraggingWindow(WindowsNode oldNode)
        {
            var oldParentNode = oldNode.Parent;
            var window = oldNode.Window;
            
            Debug.LogWarningFormat("[DEBUG_LAYOUT] Begin SnapInsertDraggingWindow - {0} from {1} (size: {2}) in {3}",
                window.DevTitle, 
                TryGetNodeCaption(oldNode),
                oldNode.GetEstimateSize(),
                TryGetNodeCaption(oldParentNode));
            
            CheckTreeForErrors();
        }

        public void LogEndSnapInsertDraggingWindow(WindowsNode node, Vector2 size)
        {
            var window = node.Window;
            var parentNode = node.Parent;
            
            Debug.LogWarningFormat("[DEBUG_LAYOUT] End SnapInsertDraggingWindow - {0} to {1} (size: {2}) in {3}",
                window.DevTitle, 
                TryGetNodeCaption(node),
                size,
                TryGetNodeCaption(parentNode));
            
            CheckTreeForErrors();
        }

        public void LogShowNodeAPI(WindowsNode node, Vector2 size)
        {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] ShowNode API {0} - size {1}", TryGetNodeCaption(node), size);
            CheckTreeForErrors();
        }

        public void LogHideNodeAPI(WindowsNode node, Vector2 size)
        {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] HideNode API {0} - size {1}", TryGetNodeCaption(node), size);
            CheckTreeForErrors();
        }

        public void LogAddNodeAPI(WindowsNode node, Vector2 size)
        {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] AddNode API {0} - size {1}", TryGetNodeCaption(node), size);
            CheckTreeForErrors();
        }

        public void LogExpandNodeAPI(WindowsNode node, Vector2 oldSize, Vector2 newSize)
        {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] ExpandNode API {0} - from {1} to {2}", TryGetNodeCaption(node), oldSize, newSize);
            CheckTreeForErrors();
        }
        
        public void LogBeginRemoveNodeAPI(WindowsNode node)
        {
            // No check here; the tree is checked once the removal finishes, in
            // LogEndRemoveNodeAPI.
            Debug.LogWarningFormat("[DEBUG_LAYOUT] Begin RemoveNode API {0} - size {1}", TryGetNodeCaption(node), node.GetEstimateSize());
        }

        public void LogEndRemoveNodeAPI()
        {
            Debug.LogWarning("[DEBUG_LAYOUT] End RemoveNode API");
            CheckTreeForErrors();
        }

        public void LogLayoutStorageEvent(string eventName, string data)
        {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] Layout storage: {0} - data: {1}", eventName, data);
        }

        #endregion
        
        /// <summary>
        /// The caption uses the first case that applies: window title, then container layout, then
        /// the 3D view, then border. A node matching none gets an empty label such as "Node: 4 - ".
        /// The first node created after the root and 3D view, if it has a horizontal layout,
        /// becomes "Node: 2 - Layout: Horizontal".
        /// </summary>
        private NodeRecord CreateRecordForNode(WindowsNode node, int? existingId)
        {
            int nodeId;
            if (existingId == null)
            {
                nodeId = newNodeId++;
            }
            else
            {
                nodeId = existingId.Value;
            }

            string caption = string.Empty;
            if (node.Window != null)
            {
                caption = $"Window: {node.Window.DevTitle}";
            }
            else if (node.Layout != NodeLayout.None)
            {
                caption = $"Layout: {node.Layout}";
            }
            else if (node == tree.view3dNode)
            {
                caption = "View 3D";
            }
            else if (node.IsBorder)
            {
                caption = "Border";
            }

            string result = $"Node: {nodeId} - {caption}";
            return new NodeRecord {id = nodeId, caption = result};
        }

        /// <summary>
        /// The dictionary lookup throws on a null node, so callers must pass a real node. Nodes
        /// never passed to TrackNodeAdded, or already removed, show as [UNTRACKED].
        /// </summary>
        private string TryGetNodeCaption(WindowsNode node)
        {
            if (trackedNodes.TryGetValue(node, out var record))
            {
                return record.caption;
            }

            return UntrackedNodeCaption;
        }

        private void CheckTreeForErrors()
        {
            // Rebuilds first so RectTransform sizes reflect the current preferred sizes; without
            // this the comparison below could read sizes from before the change.
            LayoutRebuilder.ForceRebuildLayoutImmediate(tree.RootNode.RectTransform);
            CheckNodeForErrorsRecursive(tree.RootNode);
        }

        private void CheckNodeForErrorsRecursive(WindowsNode node)
        {
            // A child must not share its parent's layout; for example, a horizontal node directly
            // inside another horizontal node is reported.
            if (node.Parent != null && node.Parent.Layout == node.Layout)
            {
                Debug.LogErrorFormat("[DEBUG_LAYOUT] {0} has broken: incorrect layout inheritance",
                    TryGetNodeCaption(node));
            }

            // Hidden subtrees are not descended into, so errors under a hidden node are not
            // reported.
            if (node.Visible)
            {
                if (node.Children.Count > 0)
                {
                    foreach (var child in node.Children)
                    {
                        CheckNodeForErrorsRecursive(child);
                    }
                }
                else
                {
                    if (node != tree.view3dNode) // View3d stretches with screen, so it's ok that sizes don't match
                    {
                        // Only visible leaves are compared, by exact float equality between the
                        // LayoutElement's preferred size and the rebuilt rect size.
                        var rectSize = node.RectTransform.rect.size;
                        if (node.PreferredWidth != rectSize.x ||
                            node.PreferredHeight != rectSize.y)
                        {
                            Debug.LogErrorFormat(
                                "[DEBUG_LAYOUT] {0} has broken: preferred - {1}x{2}, actual - {3}x{4}",
                                TryGetNodeCaption(node), node.PreferredWidth, node.PreferredHeight,
                                rectSize.x, rectSize.y);
                        }
                    }
                }
            }
            else
            {
                // Hidden nodes are only checked for being borders.
                if (node.IsBorder)
                {
                    Debug.LogErrorFormat("[DEBUG_LAYOUT] {0} has broken: borders should never be hidden",
                        TryGetNodeCaption(node));
                }
            }
        }
    }
}
