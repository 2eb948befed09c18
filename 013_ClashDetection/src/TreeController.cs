/*
 * Base for collection controllers that show a tree of INode items. It keeps one TreeNodeView per
 * node in model2viewCache, builds or reuses views in Spawn, and releases them one at a time, all
 * at once, or when they were not rendered in the current frame. Subclasses supply tree indexing,
 * selection, range lookup and view handlers. Keyboard input goes through a trigger list, built on
 * the first key press, to virtual handlers that do nothing unless overridden.
 */
using System.Collections.Generic;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;

public abstract class TreeController : CollectionController
{

    protected int _indexOfEelementThatWillBePlacedInTopNextRefresh;
    protected int _indexOfEelementThatWillBePlacedInCenterNextRefresh;

    [Header("Keyboard navigation")] [SerializeField]
    protected KeyCode leftKey = KeyCode.LeftArrow;

    [SerializeField] protected KeyCode rightKey = KeyCode.RightArrow;

    [SerializeField]
    protected KeyCode activateKey = KeyCode.Return;

    [SerializeField]
    protected KeyCode altActivateKey = KeyCode.KeypadEnter;

    private List<KeyValuePair<INode, TreeNodeView>> obsoleteNodes =
        new List<KeyValuePair<INode, TreeNodeView>>();

    protected Dictionary<INode, TreeNodeView> model2viewCache =
        new Dictionary<INode, TreeNodeView>();

    protected abstract int GetNodeIndexInTree(INode node);

    public abstract bool IsNodeSelected(INode node);

    protected virtual int GetNodeIndexInUnfoldedTree(INode node)
    {
        // Counts one for the node itself, then adds the child's position plus one at each ancestor
        // level. Example: a node at index 2 under a parent that is index 0 under a parentless root
        // gives 1 + 3 + 1 = 5. A node that its parent does not list yields -1.
        int index = 1; //begin with self
        for (INode parent = node.Parent; parent != null; parent = node.Parent)
        {
            int i = parent.IndexOf(node);
            if (i == -1) //invalid case
            {
                return -1;
            }

            index += i + 1;
            node = parent;
        }

        return index;
    }

    protected abstract ICollection<INode> GetNodes(INode node1, INode node2);

    protected abstract void InitializeHandlers(TreeNodeView view);

    protected override int IndexOfElementThatWillBePlacedInTopNextRefresh
    {
        get { return _indexOfEelementThatWillBePlacedInTopNextRefresh; }
    }

    protected override int IndexOfElementThatWillBePlacedInCenterNextRefresh
    {
        get { return _indexOfEelementThatWillBePlacedInCenterNextRefresh; }
    }

    protected override void ResetTopAndCenteredIndexes()
    {
        // -1 in both fields marks that no element is requested for the top or the center position.
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = -1;
        _indexOfEelementThatWillBePlacedInTopNextRefresh = -1;
    }

    protected override void ReleaseObsoleteNodes()
    {
        // Views are gathered first and removed afterward, because the dictionary cannot be changed
        // while it is being enumerated. obsoleteNodes is a reused buffer that is cleared after
        // each pass.
        foreach (KeyValuePair<INode, TreeNodeView> pair in model2viewCache)
        {
            // A view whose last render frame is older than the current frame count is treated as
            // not drawn and released.
            if (pair.Value.WasRenderedInFrame < Time.renderedFrameCount)
            {
                obsoleteNodes.Add(pair);
            }
        }

        if (obsoleteNodes.Count != 0)
        {
            foreach (KeyValuePair<INode, TreeNodeView> obsoleteNode in obsoleteNodes)
            {
                obsoleteNode.Value.Release();
                model2viewCache.Remove(obsoleteNode.Key);
            }

            obsoleteNodes.Clear();
        }
    }

    protected void ReleaseNode(INode node)
    {
        if (node == null)
        {
            return;
        }

        TreeNodeView view;
        if (!model2viewCache.TryGetValue(node, out view))
        {
            return;
        }

        view.Release();
        model2viewCache.Remove(node);
    }

    protected override void ReleaseNodes()
    {
        foreach (KeyValuePair<INode, TreeNodeView> pair in model2viewCache)
        {
            pair.Value.Release();
        }

        model2viewCache.Clear();
    }

    public TreeNodeView GetView(INode node)
    {
        if (node == null)
        {
            return null;
        }

        TreeNodeView view;
        if (model2viewCache.TryGetValue(node, out view))
        {
            return view;
        }

        return null;
    }

    protected TreeNodeView Spawn(INode node, int viewId, Transform container)
    {
        // A cached view is reused for the node; viewId matters only when a new view has to be
        // built.
        TreeNodeView view = GetView(node);
        // The disposer's action reparents whichever view was found or built under container,
        // keeping its local layout (worldPositionStays false).
        using (new aux.ActionDisposer(() =>
               {
                   if (view == null)
                   {
                       return;
                   }

                   view.transform.SetParent(container, false);
               }))
        {
            if (view != null)
            {
                return view;
            }

            view = nodeViewBuilder.Build(viewId) as TreeNodeView;
            // If the builder returns nothing, or something other than a TreeNodeView, nothing is
            // cached and null is returned.
            if (view == null)
            {
                return null;
            }

            view.Controller = this;
            // Add throws on a duplicate key. The cache lookup above ensures a node is added only
            // when it has no view yet.
            model2viewCache.Add(node, view);

            InitializeHandlers(view);
            return view;
        }
    }

    protected TreeNodeView Spawn(INode node, int viewId)
    {
        return Spawn(node, viewId, ContentHolder);
    }

    protected override void OnKeyPressedHandler(IReusableData inputData)
    {
        if (keyboardNavTriggers == null)
        {
            // The triggers use the key fields as they are at the first press. Later changes to
            // those fields are not picked up, because the list is never rebuilt.
            InitKeyboardNavTriggers();
        }

        Strategy.Consume(inputData, keyboardNavTriggers);
    }

    List<TriggerData> keyboardNavTriggers;

    private void InitKeyboardNavTriggers()
    {
        List<TriggerData> triggers = new List<TriggerData>();
        triggers.Add(new TriggerData("Up Key", UpKeyPressedHandler, upKey));
        triggers.Add(new TriggerData("Down Key", DownKeyPressedHandler, downKey));
        triggers.Add(new TriggerData("Left Key", LeftKeyPressedHandler, leftKey));
        triggers.Add(new TriggerData("Right Key", RightKeyPressedHandler, rightKey));
        // Either activateKey or altActivateKey triggers activation.
        triggers.Add(new TriggerData("Activate Key", ActivateKeyPressHandler,
            new[]
            {
                new HotKeyConfig(activateKey), new HotKeyConfig(altActivateKey)
            }));

        keyboardNavTriggers = triggers;
    }

    /// <summary>
    /// Arrow presses reported by the base class go to the same handlers as the keyboard triggers.
    /// </summary>
    protected override void OnUpDownArrowPressedHandler(bool down, IReusableData inputData)
    {
        if (down)
        {
            DownKeyPressedHandler();
        }
        else
        {
            UpKeyPressedHandler();
        }
    }

    protected virtual void UpKeyPressedHandler()
    {
    }

    protected virtual void DownKeyPressedHandler()
    {
    }

    protected virtual void RightKeyPressedHandler()
    {
    }

    protected virtual void LeftKeyPressedHandler()
    {
    }

    protected virtual void CenterKeyPressedHandler()
    {
    }

    protected virtual void ActivateKeyPressHandler()
    {
    }
}
