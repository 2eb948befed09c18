/*
 * A Unity panel for the object-properties window. It holds references to its sub-views and
 * re-raises clicks on three buttons as events. It implements the panel interface by delegating to
 * panelElement. ApplyConnection sets the panel's offsets and width from an IConnection and passes
 * that connection to a nested evented property. That property, together with last-interacted mode,
 * decides whether the exit button shows. SetVisible toggles the canvas and list builder, while
 * FixedUpdate mirrors the main content canvas into a flag whose true value triggers a
 * pixel-perfect refresh.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using ui6;
using aux;
using input2;
using amazon;
using AppProfiler;

using ui6.windows.tree;
using ui6.windows;

/// <summary>
/// Окно для работы с характеристиками объектов.
/// </summary>
public class PropertiesViewer : MonoBehaviour, IPanel3D_UI {

	/// <summary>
	/// All three connection classes return the same values: width 400, top offset 48, bottom offset
	/// 33, and every flag false.
	/// </summary>
	public class DefaultConnection : IConnection {
		public int width => 400;
		public int offsetTop => 48;
		public int offsetBot => 33;
		public bool hideLastInteractedButton => false;
		public bool isManagerCustomPropertiesDisabled => false;
		public bool disableFindObjectsButton => false;
	}
	public class IssueTrackerConnection : IConnection {
		public int width => 400;
		public int offsetTop => 48;
		public int offsetBot => 33;
		public bool hideLastInteractedButton => false;
		public bool isManagerCustomPropertiesDisabled => false;
		public bool disableFindObjectsButton => false;
	}
	public class SelectedByIssueConnection : IConnection {
		public int width => 400;
		public int offsetTop => 48;
		public int offsetBot => 33;
		public bool hideLastInteractedButton => false;
		public bool isManagerCustomPropertiesDisabled => false;
		public bool disableFindObjectsButton => false;
	}
	/// <summary>
	/// ApplyConnection reads width, offsetTop and offsetBot. The nested button property reads
	/// hideLastInteractedButton.
	/// </summary>
	public interface IConnection {
		int width { get; }
		int offsetTop { get; }
		int offsetBot { get; }
		bool hideLastInteractedButton { get; }
		bool isManagerCustomPropertiesDisabled { get; }
		bool disableFindObjectsButton { get; }
	}

	/// <summary>
	/// Combines two inputs into Value: it is true only when last-interacted mode is enabled and the
	/// connection does not hide the button. For example, mode on with a hiding connection gives
	/// false. Both setters recompute only when their input actually changes.
	/// </summary>
	private class IsLastInteractedButtonEnabled : EventedProperty<bool> {
		private bool hideLastInteractedButton;
		private bool isEnabled;
		public void SetIsEnabled(bool value) {
			if(isEnabled != value) {
				isEnabled = value;
				Refresh();
			}
		}
		public void ApplyConnection(IConnection connection) {
			// A null connection counts as not hiding the button.
			var appliedValue = connection != null && connection.hideLastInteractedButton;
			if(hideLastInteractedButton != appliedValue) {
				hideLastInteractedButton = appliedValue;
				Refresh();
            }
        }
		private void Refresh() {
			Value = !hideLastInteractedButton && isEnabled;
        }
    }
    public WindowId Id => WindowId.Properties;
    public event System.Action OnClickNowhere;
	public event System.Action OnClickExitLastInteracted;
    public event System.Action OnClickShowLastInteracted;

	public bool IsVisible => canvas.enabled;
	/// <summary>
	/// Set from panelElement.mainContentCanvas.enabled on every FixedUpdate. Its handler acts only
	/// on true.
	/// </summary>
	private EventedProperty<bool> canvasShowed = new EventedProperty<bool>();
	private IsLastInteractedButtonEnabled isLastInteractedButtonEnabled = new IsLastInteractedButtonEnabled();
    public CustomHeightListBuilder5 listBuilder;
	[SerializeField] Canvas canvas;

	public PropertiesElementCategory prefabCategory;
	public PropertiesElementProps prefabProps;
	public AppProfiler.Dropdown CategoryDropDown, SearchSetDropdown, PresetContextmenu, PropRightClickMenu;

	[SerializeField] Button ClickNowhereArea;
	public Sprite SharedIcon;
	/// <summary>
	/// Кнопка вызова контекстного меню.
	/// </summary>
	public DropdownElement PresetContextMenuMainBtn;
	public RectTransform PropertiesParentRT;
	public MultiStateButton6 SelectAllBtn;
	public IntervalsHighlight intervalHighlight;
	public ScrollRect scrollRect;

	[SerializeField]
	private Button ExitLastInteractedMode;
	[SerializeField]
	private Text LastInteractedText;
	[SerializeField]
	private GameObject NoItemsSelectedObj;
	public RightClickArea DefaultModeRightClickArea, NothingSelectedModeRightClickArea;


	[Header("Favorite Category")]
	public PropertiesElementCategory FavoriteCategoryViewer;
	public Text CurrentPresetLabel;
	public Text favoriteCategoryName;
	public LayoutElement favoriteCategoryNameElement;
	public Image IconIsCurrentPresetShared;
	public AppProfiler.Dropdown PresetsDropdown;
	public DropdownButton PresetBtn;
	public DropdownButton PresetContextMenuBtn;

	[Header("Common Props Layer")]
	public GameObject CommonPropsMsgBox;
	public Text CommonPropsText;
	public Button CommonPropsExitBtn;

	[Header("Toolbar")]
	public Button AddToFavoriteBtn;
	public DropdownButton SearchSetBtn,
		ContextMenuBtn;

	[Header("Multiselection")]
	public GameObject MultiselectionLayer;
	public Text MultiselectionLabel;
	public Button ShowCommonPropertiesBtn,
	              AddCustomPropertyBtn,
	              ImportFromXLSBtn,
		          ShowLastInteractedBtn;

    public GameObject LastInteractedLayer;
	[SerializeField]
	private Text LastInteractedBtnText;

	[Header("Find Section")]
	public GameObject FindLayer;
	public SimpleFilterViewImpl5 SimpleFilterView;
	public Text FindedObjectCountLabel;
	public Button FindedSelectPrevBtn, FindedSelectNextBtn;

	private IConnection currentConnection;
    /// <summary>
    /// Wires the three buttons to the public events. The two evented properties then drive the
    /// canvas refresh and the exit button's active state.
    /// </summary>
    private void Awake() {
        ClickNowhereArea.onClick.AddListener(() => OnClickNowhere?.Invoke());
		ExitLastInteractedMode.onClick.AddListener(() => OnClickExitLastInteracted?.Invoke());
		ShowLastInteractedBtn.onClick.AddListener(() => OnClickShowLastInteracted?.Invoke());
		prefabCategory.CreatePool(10);
        prefabProps.CreatePool(10);

        // Only a true value runs the pixel-perfect refresh; hiding does nothing here.
        canvasShowed.SetHandlerAndRefresh(value => {
			if( value )
				HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
		});
		// The exit-last-interacted button's active state follows the combined value.
		isLastInteractedButtonEnabled.SetHandlerAndRefresh(value => ExitLastInteractedMode.gameObject.SetActive(value));
	}

	/// <summary>
	/// The previous canvas state is captured first, so the refresh hack runs only on a
	/// visible-to-hidden transition, not when the panel is hidden twice. The list builder's
	/// activity follows visibility, and it is marked dirty each time the panel is shown.
	/// </summary>
	public void SetVisible(bool value) {
        var prevState = canvas.enabled;
        canvas.enabled = value;
        if(prevState && !value)
            panelElement.RefreshCanvasHack();
        listBuilder.IsActive = value;
		if(value) listBuilder.SetDirty();
	}

    /// <summary>
    /// Polls the main content canvas, so canvasShowed reacts to changes made outside this class.
    /// </summary>
    private void FixedUpdate() {
        canvasShowed.Value = panelElement.mainContentCanvas.enabled;
    }

    public void SetLastInteractedMode(bool value) {
		isLastInteractedButtonEnabled.SetIsEnabled(value);
    }

	/// <summary>
	/// count fills {0} and the name fills {1}. For example, 3 and "Wall" give "3 items Selected.
	/// Showing last interacted: Wall" when the template is unchanged by localization. The button
	/// shows the name alone.
	/// </summary>
	public void SetLastInteractedText(string lastInteractedName, int count) {
		string displayName = string.Format(UserText.GetLocalizedString("{0} items Selected. Showing last interacted: {1}"), count, lastInteractedName);
		LastInteractedBtnText.text = lastInteractedName;
        LastInteractedText.text = displayName;
    }

    public void SetIsNoItemsSelectedEnabled(bool value) {
        NoItemsSelectedObj.SetActive(value);
    }

	/// <summary>
	/// With the default values, offsetMax.y becomes -48 and offsetMin.y becomes 33, insetting the
	/// panel 48 from the top and 33 from the bottom, and sizeDelta.x sets the width to 400. A null
	/// connection leaves the layout as it was, but it is still stored and passed on, so the button
	/// is no longer hidden by the connection.
	/// </summary>
	public void ApplyConnection(IConnection connection) {
		if(connection != null) {
			RectTransform.offsetMax = new Vector2(RectTransform.offsetMax.x, -connection.offsetTop);
			RectTransform.offsetMin = new Vector2(RectTransform.offsetMin.x, connection.offsetBot);
			RectTransform.sizeDelta = new Vector2(connection.width, RectTransform.sizeDelta.y);
		}
		currentConnection = connection;
		isLastInteractedButtonEnabled.ApplyConnection(connection);
    }

    #region Panel3D_UI
    public WindowsNode Node { get; set; }

    /// <summary>
    /// Both events subscribe straight to panelElement, so handlers are attached there and not
    /// stored in this class.
    /// </summary>
    public event Action OnExpand {
        add => panelElement.OnExpand += value;
        remove => panelElement.OnExpand -= value;
    }
    public event Action OnClose {
        add => panelElement.OnClose += value;
        remove => panelElement.OnClose -= value;
    }
    
    public ui6.windows.Panel3D_UI_Simple panelElement;

    /// <summary>
    /// This is panelElement.rt, so ApplyConnection resizes the inner panel's transform, not this
    /// component's own.
    /// </summary>
    public RectTransform RectTransform => panelElement.rt;
    public RectTransform DragableArea => panelElement.dragableArea;
    public Vector2 MinimumSize => panelElement.minimumSize;
    public Vector2 PreferredSize => panelElement.preferredSize;
    public string DevTitle => "Properties";

    public void HandleNodeSizeChanged(Vector2 nodeEstimateSize) {
        panelElement.HandleNodeSizeChanged(nodeEstimateSize);
    }

    /// <summary>
    /// The drag-collapse indication is handled entirely by panelElement.
    /// </summary>
    public void ShowAffectedByDrag(bool willBeCollapsedByDrag) {
        
        panelElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    }
    #endregion
}
