/*
 * Adds a node id and click event to list rows: every click focuses the collection, left clicks
 * raise OnWasClicked with NodeId, and Release drops all subscribers.
 */
using UnityEngine.EventSystems;

public abstract class ListNodeView : NodeView
{
	protected int NodeId { get; set; }

	public event System.Action<int> OnWasClicked;

	protected void FireWasClicked(PointerEventData eventData)
	{
		FocusCollection();
		if (this.OnWasClicked != null && eventData.button == PointerEventData.InputButton.Left)
		{
			OnWasClicked(NodeId);
		}
	}

	public abstract bool Refresh(int nodeId);

	protected override void Start()
	{
		base.Start();
		clickArea.onPointerClickWasOccurred += FireWasClicked;
	}

	public override void Release()
	{
		base.Release();
		OnWasClicked = null;
	}
}
