/*
 * Base view for one tree node. It relays pointer down, pointer up, click and double click from its
 * click area as events carrying the node it shows, and subclasses implement Refresh to display a
 * node. Pointer down and click first focus the owning collection, and double clicks are passed on
 * only for the left button. Release clears the controller and every event subscriber, so handlers
 * added for an earlier node do not stay attached.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public abstract class TreeNodeView : NodeView
{
    public INode Node { get; protected set; }

    public abstract bool Refresh(INode node);

    public event System.Action<INode, PointerEventData> OnPointerDownWasOccurred;
    public event System.Action<INode, PointerEventData> OnPointerUpWasOccurred;
    public event System.Action<INode, PointerEventData.InputButton> OnWasClicked;
    public event System.Action<INode> OnWasDoubleClicked;

    protected void FireOnPointerDownWasOccurred(PointerEventData data)
    {
        FocusCollection();

        if (OnPointerDownWasOccurred != null)
        {
            OnPointerDownWasOccurred(Node, data);
        }
    }

    protected void FireOnPointerUpWasOccurred(PointerEventData data)
    {
        if (OnPointerUpWasOccurred != null)
        {
            OnPointerUpWasOccurred(Node, data);
        }
    }

    protected void FireWasClicked(PointerEventData data)
    {
        FocusCollection();

        if (OnWasClicked != null)
        {
            OnWasClicked(Node, data.button);
        }
    }

    protected void FireWasDoubleClicked(PointerEventData data)
    {
        if (OnWasDoubleClicked != null && data.button == PointerEventData.InputButton.Left)
        {
            OnWasDoubleClicked(Node);
        }
    }

    protected override void Start()
    {
        base.Start();
        // These hooks are attached in Start, after base.Start, and Release does not remove them.
        clickArea.onPointerDownWasOccurred += FireOnPointerDownWasOccurred;
        clickArea.onPointerUpWasOccurred += FireOnPointerUpWasOccurred;
        clickArea.onPointerClickWasOccurred += FireWasClicked;
        clickArea.onPointerDoubleClickWasOccurred += FireWasDoubleClicked;
    }

    public override void Release()
    {
        base.Release();
        Controller = null;
        OnPointerDownWasOccurred = null;
        OnPointerUpWasOccurred = null;
        OnWasClicked = null;
        OnWasDoubleClicked = null;
    }
}
