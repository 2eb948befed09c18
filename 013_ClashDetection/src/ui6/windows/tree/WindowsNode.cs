/*
 * Represents one node of the window layout tree as a Unity UI object, keeping its own Parent and
 * Children lists in step with the RectTransform hierarchy. Container nodes get a horizontal or
 * vertical layout group and size themselves from their children. Leaf nodes carry a window, a
 * border view or nothing, and size through an enabled LayoutElement's preferred sizes. Size,
 * position and shrinkable-space queries recurse over the child lists instead of reading rendered
 * rects. A static logger shared by all nodes is told when a node's layout, window or border
 * changes, so its captions stay current.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.windows.tree
{
    public class WindowsNode : MonoBehaviour
    {
        #region Preinitialized components
        
        [SerializeField]
        private RectTransform rt;
        public RectTransform RectTransform => rt;
        
        [SerializeField]
        private LayoutElement layoutElement;

        #endregion

        public List<WindowsNode> Children { get; private  set; } = new List<WindowsNode>();
        public bool Visible { get; private set; } = true;
        public bool IsBorder => BorderView != null;
        public WindowsNode Parent { get; private set; }

        public NodeLayout Layout { get; private set; }
        public IPanel3D_UI Window { get; private set; }
        public NodeBorderView BorderView { get; private set; }

        /// <summary>
        /// Returns -1 when the LayoutElement is disabled, which SetLayout does for horizontal and
        /// vertical containers; GetEstimateSize relies on this to fall through to the children.
        /// </summary>
        public float PreferredWidth => layoutElement.enabled ? layoutElement.preferredWidth : -1;
        public float PreferredHeight => layoutElement.enabled ? layoutElement.preferredHeight : -1;
        
        /// <summary>
        /// Static, so one logger serves every node; a null logger turns off the change
        /// notifications.
        /// </summary>
        private static ILayoutLogger treeLogger;
        
        private HorizontalOrVerticalLayoutGroup layoutGroup;

        public static void SetLogger(ILayoutLogger logger)
        {
            treeLogger = logger;
        }

        #region Api

        /// <summary>
        /// Get count of children nodes that are visible
        /// </summary>
        /// <returns>Count of visible nodes</returns>
        public int GetVisibleChildrenCount()
        {
            int visibleCount = 0;
            foreach (var child in Children)
            {
                if (child.Visible)
                {
                    visibleCount++;
                }
            }

            return visibleCount;
        }
        
        /// <summary>
        /// Get space, occupied by node along certain layout.
        /// </summary>
        /// <param name="layout">Layout to get space along</param>
        /// <param name="checkVisibility">Should invisible nodes be treated as occuping no space</param>
        /// <returns>Space, occupied by a node</returns>
        public float GetSpaceAlongLayout(NodeLayout layout, bool checkVisibility = true)
        {
            Vector2 size = GetEstimateSize(checkVisibility);
            return size.GetValueAlongLayout(layout);
        }
        
        /// <summary>
        /// Returns 0 for a node whose layout is None, since only the two split layouts have an
        /// axis.
        /// </summary>
        public float GetResourceAlongLayout(NodeLayout layout, bool skipInvisibleChildren = true)
        {
            float resource = 0;
            if (layout == NodeLayout.Horizontal)
            {
                resource = GetWidthResource(skipInvisibleChildren);
            } else if (layout == NodeLayout.Vertical)
            {
                resource = GetHeightResource(skipInvisibleChildren); 
            }
            return resource;
        }

        /// <summary>
        /// The resource is the width a subtree can still give up before its leaves reach
        /// WindowsSpawner.CollapsedSize. Horizontal containers add their children's resources;
        /// vertical ones take the smallest, since their children share one width. With collapsed
        /// size C, a horizontal node over leaves of width 300 and 150 gives (300 − C) + (150 − C),
        /// while a vertical node over the same leaves gives 150 − C.
        /// </summary>
        public float GetWidthResource(bool skipInvisibleChildren = true)
        {
            if (Children.Count > 0)
            {
                // Starts at MaxValue for the minimum case; if every child is skipped as hidden,
                // that value is returned unchanged.
                float resource = Layout == NodeLayout.Horizontal ? 0 : float.MaxValue;
                foreach (var child in Children)
                {
                    if (!skipInvisibleChildren || child.Visible)
                    {
                        float childResource = child.GetWidthResource(skipInvisibleChildren);
                        if (Layout == NodeLayout.Horizontal)
                        {
                            resource += childResource;
                        }
                        else if (Layout == NodeLayout.Vertical)
                        {
                            if (childResource < resource)
                            {
                                resource = childResource; // Parent's child can't be bigger than parent itself
                            }
                        }
                    }
                }
                return resource;
            }

            // A hidden leaf, or one already below the collapsed size, has nothing to give; a leaf
            // exactly at the collapsed size yields 0.
            return Visible && PreferredWidth >= WindowsSpawner.CollapsedSize ? PreferredWidth - WindowsSpawner.CollapsedSize : 0;
        }

        /// <summary>
        /// Same rule as GetWidthResource with the axes swapped: vertical containers sum heights and
        /// horizontal ones take the minimum.
        /// </summary>
        public float GetHeightResource(bool skipInvisibleChildren = true)
        {
            if (Children.Count > 0)
            {
                float resource = Layout == NodeLayout.Vertical ? 0 : float.MaxValue;
                foreach (var child in Children)
                {
                    if (!skipInvisibleChildren || child.Visible)
                    {
                        float childResource = child.GetHeightResource(skipInvisibleChildren);
                        if (Layout == NodeLayout.Vertical)
                        {
                            resource += childResource;
                        }
                        else if (Layout == NodeLayout.Horizontal)
                        {
                            if (childResource < resource)
                            {
                                resource = childResource; // Parent's child can't be bigger than parent itself
                            }
                        }
                    }
                }
                return resource;
            }

            return Visible && PreferredHeight >= WindowsSpawner.CollapsedSize ? PreferredHeight - WindowsSpawner.CollapsedSize : 0;
        }
        
        /// <summary>
        /// Estimates a node's size from preferred sizes, not from the rendered rect.
        /// </summary>
        public Vector2 GetEstimateSize(bool checkVisibility = true)
        {
            float widthAlongLayout = 0f;
            float heightAlongLayout = 0f;
            
            if (checkVisibility && !Visible)
                return Vector2.zero;
            
            // Leaves with both preferred sizes positive report them directly; containers have a
            // disabled LayoutElement (so -1) and fall through to their children.
            if (PreferredWidth > 0 && PreferredHeight > 0)
                return new Vector2(PreferredWidth, PreferredHeight);
            
            // Horizontal children sum their widths and the tallest sets the height: children of
            // 200x100 and 300x150 give 500x150. Hidden children add zero when checkVisibility is
            // true.
            if (Layout == NodeLayout.Horizontal)
            {
                foreach (var child in Children)
                {
                    Vector2 rect = child.GetEstimateSize(checkVisibility);
                    widthAlongLayout += rect.x;
                    if (heightAlongLayout < rect.y)
                    {
                        heightAlongLayout = rect.y;
                    }
                }
                return new Vector2(widthAlongLayout, heightAlongLayout);
            }
            
            if (Layout == NodeLayout.Vertical)
            {
                foreach (var child in Children)
                {
                    Vector2 rect = child.GetEstimateSize(checkVisibility);
                    heightAlongLayout += rect.y;
                    if (widthAlongLayout < rect.x)
                    {
                        widthAlongLayout = rect.x;
                    }
                }
                return new Vector2(widthAlongLayout, heightAlongLayout);
            }

            // Only reach for Layout == NodeLayout.None
            return Vector2.zero;
        }

        /// <summary>
        /// Offset from the top-left of the outermost ancestor, summing sizes of visible siblings
        /// before each ancestor. The walk continues up to the outermost ancestor.
        /// </summary>
        public Vector2 GetEstimatePosition()
        {
            float widthOffsetAlongLayout = 0f;
            float heightOffsetAlongLayout = 0f;

            WindowsNode node = this;
            WindowsNode node2 = this.Parent;
            while (node2 != null)
            {
                foreach (var child in node2.Children)
                {
                    if (child.Visible)
                    {
                        // Stops at the current node so only earlier siblings add offset. If the
                        // node itself is hidden this break is never reached, and every visible
                        // sibling at that level is added.
                        if (child == node)
                        {
                            break;
                        }

                        Vector2 size = child.GetEstimateSize();
                        // Offset only grows along the container's axis; an ancestor with layout
                        // None adds nothing.
                        if (node2.Layout == NodeLayout.Horizontal)
                        {
                            widthOffsetAlongLayout += size.x;
                        } 
                        else if (node2.Layout == NodeLayout.Vertical)
                        {
                            heightOffsetAlongLayout += size.y;
                        }
                    }
                }

                node = node2;
                node2 = node.Parent;
            }
            
            return new Vector2(widthOffsetAlongLayout, heightOffsetAlongLayout);
        }

        /// <summary>
        /// Set width for the node, but only if it has no child layout
        /// </summary>
        /// <param name="width">Value to set node's width to</param>
        /// <returns>True is value was set</returns>
        public bool SetWidthIfNoLayout(float width)
        {
            // Containers take their size from their children, so only None-layout nodes accept a
            // preferred width; the return value reports whether it was applied.
            bool setWidth = Layout == NodeLayout.None;
            if (setWidth)
            {
                layoutElement.preferredWidth = width;
            }

            return setWidth;
        }
        
        /// <summary>
        /// Set height for the node, but only if it has no child layout
        /// </summary>
        /// <param name="height">Value to set node's height to</param>
        /// <returns>True is value was set</returns>
        public bool SetHeightIfNoLayout(float height)
        {
            bool setHeight = Layout == NodeLayout.None;
            if (setHeight)
            {
                layoutElement.preferredHeight = height;
            }

            return setHeight;
        }

        public void SetParent(WindowsNode newParent, int index = -1)
        {
            // Detaches from the old parent's list first, so the node never appears in two Children
            // lists. Passing null leaves the node out of any list, while its RectTransform parent
            // stays unchanged.
            TryClearOldParent();
            if (newParent != null)
            {
                Parent = newParent;
                // Passing false keeps the local position and scale instead of preserving world
                // values.
                rt.SetParent(newParent.rt, false);
                // Out-of-range indices, including the default -1, append the node; an index equal
                // to Count also inserts at the end.
                if (index < 0 || index > newParent.Children.Count)
                {
                    newParent.Children.Add(this);
                }
                else
                {
                    newParent.Children.Insert(index, this);
                }
                newParent.RefreshChildrenOrder();
            }
        }

        public void SetAsBorder(NodeBorderView view)
        {
            // Borders are sized through their LayoutElement, like leaves.
            layoutElement.enabled = true;
            BorderView = view;
            BorderView.transform.SetParent(rt, false);
            // Requires a parent to be set already: a border between side-by-side children in a
            // horizontal parent is drawn vertical, and vice versa.
            BorderView.IsVertical = Parent.Layout == NodeLayout.Horizontal;
            // Lets the logger relabel the node, for example as Border.
            treeLogger?.TrackNodeContentChanged(this);
        }

        public void SetLayout(NodeLayout layout)
        {
            if (layoutGroup != null)
            {
                // DestroyImmediate removes the old group now, because Destroy is deferred to the
                // end of the frame and the new group is added in this same call.
                DestroyImmediate(layoutGroup);
                layoutGroup = null;
            }
            // Containers switch off their LayoutElement, so PreferredWidth and PreferredHeight
            // read -1 and size comes from the children; only None turns it back on.
            layoutElement.enabled = false;
            
            if (layout == NodeLayout.Vertical)
            {
                layoutGroup = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            }
            else if (layout == NodeLayout.Horizontal)
            {
                layoutGroup = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            }
            else
            {
                layoutElement.enabled = true;
            }

            if (layoutGroup != null)
            {
                // The group sets child sizes from their preferred sizes without stretching them to
                // fill leftover space.
                layoutGroup.childControlWidth = true;
                layoutGroup.childControlHeight = true;
                layoutGroup.childForceExpandHeight = false;
                layoutGroup.childForceExpandWidth = false;
            }

            Layout = layout;
            treeLogger?.TrackNodeContentChanged(this);
        }

        public void SetVisible(bool visible)
        {
            Visible = visible;
            // Deactivating the GameObject also takes the node out of its parent layout group's
            // layout pass.
            rt.gameObject.SetActive(visible);
        }

        public void SetWindow(IPanel3D_UI newWindow)
        {
            if (Window != null)
            {
                // Removing a window clears that window's back-reference to this node.
                if(newWindow == null)
                {
                    Window.Node = null;
                }
                else
                {
                    Debug.LogError("Should not assign window when there is one");
                    Window = null;
                }
            }
            Window = newWindow;
            if (Window != null)
            {
                Window.RectTransform.SetParent(rt, false);
                // As the first sibling, the window is drawn before other children of the node,
                // such as a border view.
                Window.RectTransform.SetAsFirstSibling();
                
                // The window is told the node's estimated size right away, so it can match the
                // slot it was placed into.
                Window.HandleNodeSizeChanged(GetEstimateSize());
            }
            treeLogger?.TrackNodeContentChanged(this);
        }

        #endregion

        private void RefreshChildrenOrder()
        {
            int n = Children.Count;
            if (n > 0)
            {
                for (int i = 0; i < n - 1; i++)
                {
                    Children[i].rt.SetSiblingIndex(i);
                }
            }
        }

        private void TryClearOldParent()
        {
            if (Parent != null)
            {
                // Only the list is updated here; SetParent moves the RectTransform when a new
                // parent is given.
                Parent.Children.Remove(this);
                Parent = null;
            }
        }
    }
}
