/*
 * Unity view for the Selection Inspector window. It holds references to the window's widgets and
 * turns UI and lifecycle callbacks into C# events for other code to handle. Awake relays the panel
 * layout's expand and close callbacks and the edit-preset and click-nowhere buttons to events.
 * LateUpdate, application quit and pause are forwarded the same way. Size and drag properties come
 * from layoutElement, visibility lives on the canvas and is mirrored to ColumnBuilder, and
 * HandleNodeSizeChanged adapts the toolbar to the width it is given.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorViewer : MonoBehaviour, ui6.windows.IPanel3D_UI
{
	public event Action OnEditPresetClicked;
	public event Action OnClickNowhere;

	[SerializeField] Canvas canvas = null;

	private void Awake()
    {
		// The ?. calls make each relay a no-op while nothing is subscribed.
		this.layoutElement.OnExpand += () => OnExpand?.Invoke();
		this.layoutElement.OnClose += () => OnClose?.Invoke();

		editPresetBtn.onClick.AddListener(() => OnEditPresetClicked?.Invoke());
		clickNowhereArea.onClick.AddListener(() => OnClickNowhere?.Invoke());
    }

	public SelInspector.ColumnBuilder ColumnBuilder;
	public ui6.MultiStateButton6 UnselectAllBtn;
	public AppProfiler.DropdownButton ContextMenuBtn;
	public GameObject UnselectAllObject;
	public SSet.LinkedScrolls LinkedScrolls;
	public AppProfiler.Dropdown selectPresetDropdown;
	public AppProfiler.DropdownButton selectPresetButton;

	public Text selectedPresetLabel;

	public Button ExportToCSVBtn;
	public Button CreateStampBtn;
	public Button CreateMultipleStampsBtn;
	[SerializeField] private Button editPresetBtn;

	public AppProfiler.Dropdown ContextMenuDropdown;
	public AppProfiler.Dropdown contextMenuTransparency;

    public ui.screens.SceneAndScheduler.SceneAndSchedulerGhost DraggedGhost;
    public Transform DropColumnLine;
    public RectTransform ScrollsAreaRT;
	public SelInspector.ToolbarPresetDropdown ToolbarPresetDropdownArea;

	[SerializeField] Button clickNowhereArea;
	[SerializeField] LayoutElement buttonLayoutElement;

	#region Panel property
	public ui6.windows.WindowId Id => ui6.windows.WindowId.SelectionInspector;

    public ui6.windows.tree.WindowsNode Node { get; set; }

	public RectTransform RectTransform => this.layoutElement.rt;

    public RectTransform DragableArea => this.layoutElement.dragableArea;

	public Vector2 MinimumSize => this.layoutElement.minimumSize;

	public Vector2 PreferredSize => this.layoutElement.preferredSize;

	public string DevTitle => "Selection Inspector";

	/// <summary>
	/// Visibility is read back from the canvas enabled flag that SetVisible writes.
	/// </summary>
	public bool IsVisible => this.canvas.enabled;
	public void SetVisible(bool value)
	{
		this.canvas.enabled = value;

		ColumnBuilder.SetIsVisible(value);
	}

	public event Action OnExpand;

    public event Action OnClose;

	#endregion

	public SelectionInspectorScrollViewer mainScrollView;
	public SelectionInspectorScrollViewer addScrollView;
    public SelectionInspectorScrollViewer deselectScrollView;
    public Text ItemsSelectedText;

    void OnApplicationQuit() => Event_OnApplicationQuit?.Invoke();
    void OnApplicationPause(bool pause) => Event_OnApplicationPause?.Invoke(pause);

    public event Action Event_OnLateUpdate;
    public event Action Event_OnApplicationQuit;
    public event Action<bool> Event_OnApplicationPause;

    private void LateUpdate() => Event_OnLateUpdate?.Invoke();

    #region Favorite Preset
    [Header("Favorite Preset")]
    public GameObject IconIsCurrentPresetShared;
    #endregion

    #region Panels3D
    [Header("Panels3D")]
    public ui6.windows.Panel3D_UI_Simple layoutElement;

	public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
	{
        // The layout element is resized first, then the toolbar is adjusted to the same estimated
        // width.
        this.layoutElement.HandleNodeSizeChanged(nodeEstimateSize);

		// Below 400 the buttons get flexibleWidth 0.7 and both stamp buttons are hidden. From 400
		// to under 455 they get 1 and only CreateStampBtn shows. At 455 or more they get 1.5 and
		// both show. For example, a width of 420 gives 1 and shows one stamp button.
		float secondSize = 400f;
		float thirdSize = 455f;

        if (nodeEstimateSize.x < secondSize)
			buttonLayoutElement.flexibleWidth = 0.7f;
		else if (nodeEstimateSize.x < thirdSize)
			buttonLayoutElement.flexibleWidth = 1f;
		else
			buttonLayoutElement.flexibleWidth = 1.5f;

		this.CreateStampBtn.gameObject.SetActive(nodeEstimateSize.x >= secondSize);
		this.CreateMultipleStampsBtn.gameObject.SetActive(nodeEstimateSize.x >= thirdSize);
	}

    public void ShowAffectedByDrag(bool willBeCollapsedByDrag) => this.layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    #endregion
}
