/*
 * Exposes the Find Items panel's scene parts through IPanel3D_UI. Size, drag area and expand/close
 * events are forwarded to the Panel3D_UI_Simple layout element, and visibility is the canvas
 * enabled flag. Showing or hiding also switches the condition list. A resize or drag feedback
 * collapses its open dropdowns. The prune and elements-only toggles are exposed as flags.
 */
using System;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;

public class FindItemsWindow : MonoBehaviour, IPanel3D_UI {
    [SerializeField]
	public Canvas canvas;
	[SerializeField]
	public Panel3D_UI_Simple layoutElement;
    [SerializeField]
	public GameObject loadingHolder;
	[SerializeField]
    public ui5.RawImageAnimation loadingAnim;
	
	[SerializeField]
	public FindItemsConditionList conditionList;
	[SerializeField]
	public FindItems.FindItemsGlobalFlagsDropdown flagsDropdown;
	[SerializeField]
	public ToggleButton6 pruneBelowResultTgl;
	[SerializeField]
	public ToggleButton6 elementsOnlyTgl;
	[SerializeField]
	public Button findFirstBtn;
	[SerializeField]
	public Button findNextBtn;
	[SerializeField]
	public Button findAllBtn;
	[SerializeField]
	public Button clearBtn;
    [SerializeField]
    public SaveAsSetDropdown saveAsSetDropdown;

#region IPanel3D_UI

    public WindowId Id => WindowId.FindItems;
    public RectTransform RectTransform => layoutElement.rt;
    public RectTransform DragableArea => layoutElement.dragableArea;
    public Vector2 MinimumSize => layoutElement.minimumSize;
    public Vector2 PreferredSize => layoutElement.preferredSize;
    public string DevTitle => "Find Items";
    public bool IsVisible => canvas.enabled;
    /// <summary>
    /// The condition list is switched together with the canvas so it follows the window's
    /// visibility.
    /// </summary>
    public void SetVisible(bool value) { 
		canvas.enabled = value;
		conditionList.SetActive(value);
	}
    public WindowsNode Node { 
		get; 
		set; }

	/// <summary>
	/// Reads the toggles' current observable values at call time.
	/// </summary>
	public bool IsPrune => pruneBelowResultTgl.IsOn.Value;
	public bool IsElementsOnly => elementsOnlyTgl.IsOn.Value;

    void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize) {
		layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
		// Open condition dropdowns are collapsed before the list relayouts for the new size.
		conditionList.CollapseDropdowns();
		// workarounds:
		conditionList.RefreshLayout(nodeEstimateSize); // properly maintain pinned items
	}
    void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag) {
		layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
		conditionList.CollapseDropdowns();
	}
    /// <summary>
    /// Subscribers are attached directly to the layout element's event, not stored here.
    /// </summary>
    public event Action OnExpand {
		add => layoutElement.OnExpand += value;
		remove => layoutElement.OnExpand -= value;
	}
	public event Action OnClose {
		add => layoutElement.OnClose += value;
		remove => layoutElement.OnClose -= value;
	}
#endregion

}
