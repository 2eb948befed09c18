/*
 * Screen component that holds the stamp manager's serialized scene references and acts as the view
 * for every mode. It implements the regular, delete, select, export and add-default UI interfaces,
 * mostly through explicit members that return its own fields. It also relays Unity's frame
 * callbacks: Update calls a single replaceable handler, and LateUpdate raises OnLateUpdate.
 */
using System;
using System.Collections.Generic;
using aux;
using RTL;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;
using UnityEngine.Events;

public class ManageStampsUI : Screen5, IManageStampRegularUI, IManageStampDeleteUI, IManageStampSelectUI, IManageStampExportUI, IManageStampAddDefaultUI
{
	public enum ReturnMode { NOT_SET, STAMPS_2D, STAMPS_3D, SHEETS_ISSUE_TRACKER, SCENE_ISSUE_TRACKER }
	/// <summary>
	/// Modes report one of these through ListElementsMode; the regular and minimized modes report
	/// REGULAR.
	/// </summary>
	public enum ViewMode { REGULAR, DELETE, EXPORT }

	/// <summary>
	/// Both info-panel members go through the shared singleton rather than a serialized field.
	/// infoPanelExists reports whether that instance has been created.
	/// </summary>
	public ManageStampsInfoPanel infoPanel => Singleton<ManageStampsInfoPanel>.Instance;
	public bool infoPanelExists => Singleton<ManageStampsInfoPanel>.IsInstantiated();

	// --------------------- IManageStampModeViewUI START
	
	[Header("Regular Toolbar")]
	[SerializeField] public GameObject toolbarCommon;
	[SerializeField] public Button backBtn;
	[SerializeField] public Button createNewStampType;
	[SerializeField] public Button createNewCategory;
	[SerializeField] public Button importButton;
	[SerializeField] public ButtonToggle5 exportBtn;
	[SerializeField] public ButtonToggle5 deleteBtn;
	[SerializeField] public StampsImporterBase _importer;
	/// <summary>
	/// The regular and add-default interfaces each declare this method. Both explicit
	/// implementations share InnerToggleCommonToolbarVisible, which only activates or deactivates
	/// toolbarCommon.
	/// </summary>
	void IManageStampRegularUI.ToggleCommonToolbarVisible(bool visible)
	{
		InnerToggleCommonToolbarVisible(visible);
	}

	[Header("ApplyMode Toolbar")]
	[SerializeField] public GameObject toolbarApplyMode;
	[SerializeField] public Button applyMode;
	[SerializeField] public Button cancelMode;
	GameObject IManageStampSelectUI.toolbarApplyMode => toolbarApplyMode;
	Button IManageStampSelectUI.applyMode => applyMode;
	Button IManageStampSelectUI.cancelMode => cancelMode;

	[Header("Select Panel")]
	[SerializeField] public GameObject selectPanel;
	[SerializeField] public Text selectedText1;
	[SerializeField] public Text selectedText2;

	GameObject IManageStampSelectUI.selectPanel => selectPanel;
	Text IManageStampSelectUI.selectedText1 => selectedText1;
	Text IManageStampSelectUI.selectedText2 => selectedText2;
	
	void IManageStampAddDefaultUI.ToggleCommonToolbarVisible(bool visible)
	{
		InnerToggleCommonToolbarVisible(visible);
	}
	
	[Header("Add Default templates Panel")]
	[SerializeField] public AddDefaultStampPanels noStampsPanel;

	AddDefaultStampPanels IManageStampAddDefaultUI.noStampsPanel => noStampsPanel;

	// --------------------- IManageStampModeViewUI END
	
	
	
	[Header("List Builder")] [SerializeField]
	public StampsOnlyListBuilder listBuilder;
	
	[SerializeField] public StampTypeView stampPrefab;
	[SerializeField] public StampCategoryView categoryPrefab;
	
	[Header("Drag and drop")]
	[SerializeField] public RectTransform scrollViewport;
	[SerializeField] public DragDemultiplexer dragDemultiplexer;
	[SerializeField] public RectTransform dragablesHolder;
	[SerializeField] public DragableView dragableViewPrefab;

	[Space]
	[SerializeField] public DisableRegularIssuesCheckbox disableRegularIssuesCheckbox;
	[Space]
	[SerializeField] public BrokenStampMessage brokenStampMessage;
	
	private Action HandleFrameUpdate;

	/// <summary>
	/// Only one frame handler is held. Each call replaces the previous handler, and passing null
	/// stops Update from calling anything.
	/// </summary>
	public void SetFrameUpdateHandler(Action HandleFrameUpdate)
	{
		this.HandleFrameUpdate = HandleFrameUpdate;
	}

	/// <summary>
	/// Raised from LateUpdate each frame, after all Update calls, for any number of subscribers.
	/// </summary>
	public event Action OnLateUpdate;

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
	{
	}

	private void InnerToggleCommonToolbarVisible(bool visible)
	{
		toolbarCommon.SetActive(visible);
	}

	void Update()
	{
		HandleFrameUpdate?.Invoke();
	}

	void LateUpdate()
	{
		OnLateUpdate?.Invoke();
	}
}
