/*
 * Unity component holding the search-set panel's scene references: three linked scroll columns,
 * row viewer prefabs, the default and share toolbars, and share-mode and context-menu widgets. It
 * meets the IPanel3D_UI contract by forwarding sizes, the drag area and expand/close events to
 * layoutElement. Awake creates pools for the three row viewer prefabs, wires the empty-content
 * click and adapts the columns on tablets. Visibility is the canvas's enabled flag.
 */
using aux;
using System;
using AppProfiler;
using Dropdown = AppProfiler.Dropdown;
using SSet;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;

using IScrollHandler = UnityEngine.EventSystems.IScrollHandler;
using Vector2 = UnityEngine.Vector2;

public class SearchSetViewer : MonoBehaviour, IPanel3D_UI
{
    public static SearchSetViewer Instance => Singleton<SearchSetViewer>.Instance;

    SearchSetController controller => SearchSetController.Instance;
  
    [SerializeField]
    private Canvas canvas;

    /// <summary>
    /// One scroll view per column (checkbox, main, activate), matching the three row viewer prefabs
    /// below.
    /// </summary>
    public ScrollRect checkboxScroll;
    public ScrollRect mainScroll;
    public ScrollRect activateScroll;

    public SearchSetElementCheckbox checkboxPrefab;
    public SearchSetElementMain mainPrefab;
    public SearchSetElementActivate activatePrefab;

    public SearchSetDropdownGhost dropDownGhost;

    public LinkedScrolls linkedScrolls;

    public Dropdown contextMenu;
    public Dropdown DropdownTransparencyPicker;
    public DropdownElement selectedNameDropdownElement;
    public DropdownElement countSelectedDropdownElement;

    public GameObject CheckboxColumn;
    public GameObject SetsColumn;
    public GameObject ActivateColumn;
    public GameObject ToolbarDefault;
    public GameObject ToolbarShare;
    public GameObject CheckboxHeaderCol;
    public Button MainCheckboxBtn;

    public MultiStateButton6 MainCheckboxStyle;

    [SerializeField]
    private Button contentClickArea;

    public GameObject TopScrollBorder;
    public GameObject BottomScrollBorder;

    public ShareModInfoLayer shareModInfo;

    //Content & handlers
    public GameObject ContentHeaderObject;
    public RectTransform ContentBodyRT;

    public GUIGesturesHandler5 GestureHandler;

    [Header("Toolbar")]
    public Button createFoldeeButton;
    public DropdownButton openContextMenuButton;
    public Button shareButton;
    public Button importButton;
    public Button exportButton;
    public SimpleFilterViewImpl5 SimpliFilterView;

    [Header("Share")]
    public Button buttonBack;
    public Button buttonApply;
    public Button buttonCancel;
    public GameObject NoFoldersForShareLayer;
    public Text TextNoSharedFolderTitle;
    public Text TextNoSharedFolderBody;
    public Button ButtonShareModeCreateNewFolder;

    [Header("Panels3D")]
    public Panel3D_UI_Simple layoutElement;

    public event Action OnClickOnContentArea;
    public event Action<Vector2> OnSizeChanged;

    #region IPanel3D_UI

    public WindowId Id => WindowId.SearchSets;
    public WindowsNode Node { get; set; }

    public RectTransform RectTransform => layoutElement.rt;
    public RectTransform DragableArea => layoutElement.dragableArea;

    public Vector2 MinimumSize => layoutElement.minimumSize;
    public Vector2 PreferredSize => layoutElement.preferredSize;

    public string DevTitle => "Search Set";

    /// <summary>
    /// Subscribing here subscribes directly to layoutElement's event; OnClose below works the same
    /// way.
    /// </summary>
    public event Action OnExpand
    {
        add => layoutElement.OnExpand += value;
        remove => layoutElement.OnExpand -= value;
    }

    public event Action OnClose
    {
        add => layoutElement.OnClose += value;
        remove => layoutElement.OnClose -= value;
    }

    /// <summary>
    /// Passes the new size to the layout element first, then raises OnSizeChanged with the same
    /// size.
    /// </summary>
    public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
    {
        layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
        OnSizeChanged?.Invoke(nodeEstimateSize);
    }
    public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
    {
        layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    }

    #endregion

    public bool IsVisible => canvas.enabled;

    private void Awake()
    {
        // Creates a pool for each of the three row viewer prefabs, passing 5 to each.
        ObjectPoolExtensions.CreatePool(checkboxPrefab, 5);
        ObjectPoolExtensions.CreatePool(mainPrefab, 5);
        ObjectPoolExtensions.CreatePool(activatePrefab, 5);

        // Clicks on empty content are re-raised as OnClickOnContentArea.
        contentClickArea.onClick.AddListener(() => OnClickOnContentArea?.Invoke());

        //что бы не про из грировать верстку много раз
        MainCheckboxBtn.gameObject.SetActive(GlobalObservers.Is_Tablet.Value);

        // On tablets the checkbox columns are shown and import and export are hidden; elsewhere
        // these objects keep their scene state.
        if(GlobalObservers.Is_Tablet.Value)
        {
            CheckboxColumn.SetActive(true);
            CheckboxHeaderCol.SetActive(true);
            exportButton.gameObject.SetActive(false);
            importButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Changes only the width of the main column content and keeps its height.
    /// </summary>
    public void SetMainContentWidth(float w)
    {
        var c = this.mainScroll.content.sizeDelta;
        c.x = w;
        this.mainScroll.content.sizeDelta = c;
    }

    /// <summary>
    /// Toggles the canvas rather than the GameObject, so its scripts keep running while hidden;
    /// IsVisible reads the same flag.
    /// </summary>
    public void SetVisible(bool value)
    {
        canvas.enabled = value;
    }
}
