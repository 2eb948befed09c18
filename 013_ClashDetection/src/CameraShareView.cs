/*
 * Holds the inspector references the camera share controller uses. It provides the window-panel
 * interface by passing layout, sizes, drag handling and the expand and close events through to
 * layoutElement.
 */
using System;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;

public class CameraShareView : MonoBehaviour , IPanel3D_UI
{
	public WindowsNode Node { get; set; }

	public Canvas Canvas;
	public CustomHeightListBuilder5 ListBuilder;
	public collaboration.CollaborationUserElement5View UserElementPrefab;
	public Text UsersOnlineCaption;
	public Button ButtonInviteAll;
	public SimpleFilterViewImpl5 FilterView;
	public GameObject NoUserCaptionContainer;
	public Text NoUserCaption;

	// WINDOWS
	[Header("Panels3D")]
	public Panel3D_UI_Simple layoutElement;

	/// <summary>
	/// All of these read layoutElement, so it must be assigned before the window system queries
	/// them.
	/// </summary>
	public RectTransform RectTransform => layoutElement.rt;
	public RectTransform DragableArea => layoutElement.dragableArea;
	public Vector2 MinimumSize => layoutElement.minimumSize;
	public Vector2 PreferredSize => layoutElement.preferredSize;

	public string DevTitle => "Camera share";
	public WindowId Id => WindowId.CameraShare;

	public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
	{
		layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
	}

	public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
	{
		layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
	}

	/// <summary>
	/// The add and remove accessors subscribe directly on layoutElement. This view keeps no handler
	/// list of its own.
	/// </summary>
	public event Action OnExpand
	{
		add { layoutElement.OnExpand += value; }
		remove { layoutElement.OnExpand -= value; }
	}

	public event Action OnClose
	{
		add { layoutElement.OnClose += value; }
		remove { layoutElement.OnClose -= value; }
	}
}
