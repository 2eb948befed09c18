/*
 * A tree row view for catalog nodes that adds an expand toggle and a folder button to the document
 * row, raising OnExpandElementWasClicked with the current node when either is used. Refresh(INode)
 * sets the toggle from the tree controller's open state, and the drop-marker refresh tints the
 * title and shows the hover frame when something is dragged into the node.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using documents;

public sealed class CatalogViewpointNodeView : DocumentNodeView
{
	[Header("Catalog")]
	[SerializeField]
	Button expandElement;
	[SerializeField]
	SpriteToggle5 expandToggle;
	[SerializeField]
	DoubleClickButton folderElement;
	[SerializeField]
	Text titleTextElement;
	[SerializeField]
	Image hoveredFolderElement;
	public event Action<INode> OnExpandElementWasClicked;
	void FireExpandElementWasClicked()
	{
		FocusCollection();
		// Focus is taken before the event fires, so handlers see this view's collection already
		// focused.
		OnExpandElementWasClicked?.Invoke(Node);
	}
	public override bool Refresh(INode node)
	{
		if (!base.Refresh(node))
		{
			return false;
		}
		var catalogNode = node as CatalogNode;
		if (catalogNode == null)
		{
			// A node that is not a CatalogNode still counts as refreshed; only the expand toggle
			// is left as it was.
			return true;
		}
		RefreshCatalogElement(catalogNode);
		return true;
	}
	public override void Refresh(bool isDropMarkerAboveNode, bool isDropMarkerBelowNode)
	{
		base.Refresh(isDropMarkerAboveNode, isDropMarkerBelowNode);

		const bool isFocused = false;
		// Both markers set at once means a drop into this node; the base class hides both line
		// markers in that case.
		var isDroppedOver = isDropMarkerAboveNode && isDropMarkerBelowNode;
		titleTextElement.color = isDroppedOver? dropInColor : normalColor;
		hoveredFolderElement.enabled = isDroppedOver && !isFocused;
	}
	void RefreshCatalogElement(CatalogNode node)
	{
		var controller = Controller as ViewpointsTreeController;
		// With no ViewpointsTreeController attached the node is shown collapsed.
		var toBeExpanded = controller && controller.IsNodeOpened(node);
		if (toBeExpanded)
			expandToggle.On();
		else
			expandToggle.Off();
	}
	[SerializeField]
	Color normalColor = Color.black;
	[SerializeField]
	Color dropInColor = Color.blue;

	protected override void Start()
	{
		base.Start();
		expandElement.onClick.AddListener(FireExpandElementWasClicked);
		folderElement.OnPointerClickWasOccurred += FireWasClicked;
		// A single click on the folder selects the row, and a double click expands it the same way
		// as the expand button.
		folderElement.onDoubleClick.AddListener(FireExpandElementWasClicked);
	}
	public override void Release()
	{
		base.Release();
		// Clearing subscribers stops handlers attached for an earlier node from receiving later
		// expand clicks.
		OnExpandElementWasClicked = null;
	}
}
