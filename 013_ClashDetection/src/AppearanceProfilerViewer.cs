/*
 * Holds the appearance profiler window's serialized UI references and its 3D panel integration.
 * Visibility is the canvas's enabled flag; SetVisible also toggles the list builder and notifies
 * the controller, so the three stay in step. The panel interface members, including the OnExpand
 * and OnClose events, forward to layoutElement, and test-selection requests from the controller
 * are re-raised as OnTestSelection.
 */
using System;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;

public class AppearanceProfilerViewer : MonoBehaviour, IPanel3D_UI
{
	[SerializeField]
	private Canvas canvas;

	[SerializeField]
	private AppearanceProfilerController controller;

	public AppProfiler.DropdownButton buttonAddRule;

	public AppProfiler.Dropdown DropdownAddNewOperation;

	public AppProfiler.Dropdown DropdownOptions;

	public AppProfiler.Dropdown DropdownActionType;

	public AppProfiler.Dropdown DropdownTransparencyPicker;

	public ScrollRect ScrollRect;

	public AppProfiler.PropertyConditionFlagsComponent DropdownOptionsPropCondFlagComponent;

	public AppearanceProfilerToggleGroup FilterGroup;

	public ui6.CustomHeightListBuilder5 listBuilder;

	public AppearanceProfilerElementVisualOperation OperationBodyPrefab;

	public GameObject PhasesBar;

	public Button PhasesDropdownBtn;

	public AppProfiler.Dropdown PhasesDropdown;

	public Text PhasesCurrentLabel;

	[SerializeField]
	private LayoutElement bottomElement;

	[Header("Toolbar")]
	public AppProfiler.DropdownButton ButtonSaveAppearanceSet;

	public Button ButtonClearAll;

	public AppProfiler.Dropdown DropdownSaveAppearanceSet;

	[Header("Bottom bar")]
	public Button ButtonCancel;

	public Button ButtonApply;

	public Button ButtonReapply;

	[Header("Panels 3D")]
	public Panel3D_UI_Simple layoutElement;

	public static AppearanceProfilerViewer Instance => aux.Singleton<AppearanceProfilerViewer>.Instance;

	public WindowId Id => WindowId.AppearanceProfiler;

	public bool IsVisible => canvas.enabled;

	public WindowsNode Node { get; set; }

	public RectTransform RectTransform => layoutElement.rt;

	public RectTransform DragableArea => layoutElement.dragableArea;

	public Vector2 MinimumSize => layoutElement.minimumSize;

	public Vector2 PreferredSize => layoutElement.preferredSize;

	public string DevTitle => "Appearance Profiler";

	public event Action<ralveto.Project.Props5.Search.Condition> OnTestSelection;

	public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
	{
		layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
	}

	public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
	{
		layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
	}

	/// <summary>
	/// The accessors add and remove handlers directly on layoutElement, so this class stores no
	/// handlers of its own for these events.
	/// </summary>
	public event Action OnExpand
	{
		add
		{
			layoutElement.OnExpand += value;
		}
		remove
		{
			layoutElement.OnExpand -= value;
		}
	}

	public event Action OnClose
	{
		add
		{
			layoutElement.OnClose += value;
		}
		remove
		{
			layoutElement.OnClose -= value;
		}
	}

	private void Awake()
	{
		// Subscribed once in Awake regardless of visibility, so test selections are relayed
		// whenever the controller raises them.
		controller.OnTestSelection += Controller_OnTestSelection;
		// Tablets get a taller bottom bar minimum, 49 instead of 40.
		bottomElement.minHeight = ((!GlobalObservers.Is_Tablet.Value) ? 40 : 49);
	}

	private void Controller_OnTestSelection(ralveto.Project.Props5.Search.Condition cond)
	{
		this.OnTestSelection?.Invoke(cond);
	}

	public void SetVisible(bool value)
	{
		canvas.enabled = value;
		listBuilder.IsActive = value;
		controller.SetVisible(value);
	}
}
