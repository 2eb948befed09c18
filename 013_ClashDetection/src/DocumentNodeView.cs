/*
 * A base tree row for document nodes that shows the node title in an editable input field, a
 * selection frame and above/below drop markers. Refresh(INode) stores the node and, only while the
 * row is on screen, copies the title into the input field and the Unity object name. Each visible
 * frame Update derives the view mode from the input field's focus, and leaving the field raises
 * OnTitleWasChanged with the node and the new text. Release clears subscribers and resets the mode
 * so the row starts in Normal mode again.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public abstract class DocumentNodeView : TreeNodeView
{
	[ContextMenu("Print node")]
	protected void PrintNodeToLog()
	{
		var node = Node as documents.DocumentNode;
		if (node == null)
		{
			return;
		}
		Debug.LogFormat("_____ node, '{0}':\n{1}", node.Title, node);
	}

	[Header("Document attributes")]
	[SerializeField]
	InputField titleElement;
	[SerializeField]
	RectTransform titleBackgroundElement;
	[SerializeField]
	RectTransform selectionFrameElement;
	[Header("Drag and drop")]
	[SerializeField]
	ColorToggle5 dropAboveFrameElement;
	[SerializeField]
	ColorToggle5 dropBelowFrameElement;
	public event Action<INode, string> OnTitleWasChanged;
	protected void FireTitleWasChanged(string title)
	{
		OnTitleWasChanged?.Invoke(Node, title);
	}

	protected override void Awake()
	{
		base.Awake();
	}
	protected override void Start()
	{
		base.Start();
		titleElement.onEndEdit.AddListener(EndEditTitleHandler);
	}
	protected virtual void Update()
	{
		// Rows off screen skip polling, so their mode only changes once they are visible again.
		if (!UIHelper.IsVisible(rect))
		{
			return;
		}
		// The setter redraws only when the mode actually changes, so polling every frame costs no
		// layout work.
		ViewMode = titleElement.isFocused ? ViewModeEnum.Rename : ViewModeEnum.Normal;
	}

	void EndEditTitleHandler(string newTitle)
	{
		// Deactivating before firing drops focus, so the next Update switches the row back to
		// Normal.
		titleElement.DeactivateInputField();
		FireTitleWasChanged(newTitle);
	}

	public override void Release()
	{
		base.Release();
		OnTitleWasChanged = null;
		// Setting the field directly skips RefreshViewMode; the visuals catch up at the next
		// Refresh(INode), which redraws the mode unconditionally.
		_viewMode = ViewModeEnum.Normal;
	}

	enum ViewModeEnum
	{
		Unknown,
		Normal,
		Rename
	}

	ViewModeEnum _viewMode;
	ViewModeEnum ViewMode { get { return _viewMode; } set { if (_viewMode == value) return; _viewMode = value; RefreshViewMode(); } }
	void RefreshViewMode()
	{
		titleBackgroundElement.gameObject.SetActive(ViewMode == ViewModeEnum.Rename);
		// While renaming, the row's click area stops taking raycasts, and the title background is
		// shown.
		clickArea.targetGraphic.raycastTarget = ViewMode == ViewModeEnum.Normal;
	}
	public override bool Refresh(INode node)
	{
		// The node is stored even when off screen; returning false tells overriding Refresh
		// methods to skip their own work.
		Node = node;
		if (!UIHelper.IsVisible(rect))
		{
			return false;
		}

		RefreshViewMode();

		var documentNode = node as documents.DocumentNode;
		if (documentNode == null)
		{
			return true;
		}
		var title = documentNode.Title;

		titleElement.text = title;
		UnityObjectName = title;
		return true;
	}
	public override void Refresh(float y, int siblingIndex, int contentOffsetX, bool isHighlighted)
	{
		base.Refresh(y, siblingIndex, contentOffsetX, isHighlighted);
	}

	public void Refresh(bool isFocused)
	{
		selectionFrameElement.gameObject.SetActive(isFocused);
	}
	public virtual void Refresh(bool isDropMarkerAboveNode, bool isDropMarkerBelowNode)
	{
		var dropAboveFrameRect = dropAboveFrameElement.transform as RectTransform;
		var dropBelowFrameRect = dropBelowFrameElement.transform as RectTransform;
		var aboveCopy = dropAboveFrameRect.sizeDelta;
		var belowCopy = dropBelowFrameRect.sizeDelta;
		// A marker is thick (2) and on only when it alone is set; for example above=true,
		// below=false gives above 2 and on, below 1 and off, while both true leaves both at 1 and
		// off.
		aboveCopy.y = isDropMarkerAboveNode && !isDropMarkerBelowNode ? 2 : 1;
		belowCopy.y = isDropMarkerBelowNode && !isDropMarkerAboveNode ? 2 : 1;
		dropAboveFrameRect.sizeDelta = aboveCopy;
		dropBelowFrameRect.sizeDelta = belowCopy;
		dropAboveFrameElement.SetState(isDropMarkerAboveNode && !isDropMarkerBelowNode);
		dropBelowFrameElement.SetState(isDropMarkerBelowNode && !isDropMarkerAboveNode);
	}
	public void ActivateRenameMode()
	{
		titleElement.ActivateInputField();
	}
}
