/*
 * Main view of the preset editor. It holds the scene references for both lists, the buttons, the
 * alerts and the drag ghost, and turns button clicks into plain C# events for a controller to
 * handle. The two CustomHeightListBuilder5 instances draw the lists handed over through
 * LinkPresetList and LinkPropList, and redraw them when marked dirty. Visibility is switched
 * through the canvas rather than the GameObject, and Awake sizes the Apply and Cancel buttons and
 * their bar for tablet or desktop.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;
using PropsHelper;
using aux;

public class PresetEditorViewer : MonoBehaviour
{
    public static PresetEditorViewer Instance { get { return Singleton<PresetEditorViewer>.Instance; } }

    /// <summary>
    /// Base row height, which preset rows use as their minimum.
    /// </summary>
    public static float ROW_HEIGHT { get { return HelperV5.UIElementHeight; } }

    /// <summary>
    /// 30 units on tablet and 24 otherwise; the bar holding these buttons is 49 or 41.
    /// </summary>
    private float buttonHeight { get { return GlobalObservers.Is_Tablet.Value ? 30 : 24; } }
    private float acceptAndCancelBtnsLayerHeight { get { return GlobalObservers.Is_Tablet.Value ? 49 : 41; } }

    public event Action OnApplyClicked;
    public event Action OnCancelClicked;
    public event Action OnCreateNewPresetClicked;
    public event Action OnContextMenuClicked;
    public event Action OnCloseBtnClicked;
    public event Action OnImportBtnClicked;
    public event Action OnCreateNewPropClicked;
    public event Action OnExportBtnClicked;

    public CustomHeightListBuilder5 presetListBuilder;
    public CustomHeightListBuilder5 propertiesListBuilder;
    [SerializeField] private Canvas canvas;
    public PresetEditorElementPreset presetPrefab;
    public PresetEditorElementProperty propertyPrefab;
    [SerializeField] private GameObject moreThanOneLayer;
    public GameObject noPremissionAlert;
    public GameObject CantEditDefaultPresetAlert;
    [SerializeField] private GameObject bottomLayer;
    [SerializeField] private LayoutElement bottomLayerLayout;

    [SerializeField] private Button btnApply;
    [SerializeField] private Button btnCancel;
    public Button btnCreateNewPreset;
    public Button btnImport;
    [SerializeField]    
    private Button btnCross;
    public Button btnExport;
    public DropdownButton btnContextMenu;
    public AppProfiler.Dropdown ContextDropdown;
    public PresetEditorAddPropBtn btnAddProp;

    [SerializeField]
    private SearchSetDropdownGhost ghost;

    public ScrollRect propertiesScroll;
    public PresetEditorScrollOnBorder scrollOnBorder;

    [Header("No any preset layout")]
    public GameObject NoPresetLayout;
    public Button NoPresetLayoutCreatePresetBtn;

    private void Awake()
    {
        presetListBuilder.IsActive = true;
        propertiesListBuilder.IsActive = true;

        btnCancel.onClick.AddListener(() => OnCancelClicked?.Invoke());
        btnApply.onClick.AddListener(() => OnApplyClicked?.Invoke());
        btnCreateNewPreset.onClick.AddListener(() => OnCreateNewPresetClicked?.Invoke());
        // The context menu raises its event just before the dropdown opens.
        btnContextMenu.BeforeOpening += () => OnContextMenuClicked?.Invoke();
        btnCross.onClick.AddListener(() => OnCloseBtnClicked?.Invoke());
        btnImport.onClick.AddListener(() => OnImportBtnClicked?.Invoke());
        btnExport.onClick.AddListener(() => OnExportBtnClicked?.Invoke());
        btnAddProp.OnClick += () => OnCreateNewPropClicked?.Invoke();
        // Created here from propertiesScroll; nothing in this class calls its Tick.
        scrollOnBorder = new PresetEditorScrollOnBorder(propertiesScroll);
        RefreshPlatformSizes();
    }

    /// <summary>
    /// Reads the tablet flag only once, from Awake, so later changes to the flag are not applied.
    /// </summary>
    private void RefreshPlatformSizes()
    {
        ChangeHeightOfElement(btnCancel.transform as RectTransform, buttonHeight);
        ChangeHeightOfElement(btnApply.transform as RectTransform, buttonHeight);
        bottomLayerLayout.minHeight = acceptAndCancelBtnsLayerHeight;
    }

    private void ChangeHeightOfElement(RectTransform target, float height)
    {
        target.sizeDelta = new Vector2(target.sizeDelta.x, height);
    }

    public bool IsActive { get { return canvas.enabled; } }

    /// <summary>
    /// Disables only the canvas, so the objects stay active and keep running their scripts while
    /// hidden.
    /// </summary>
    public void SetIsVisible(bool value)
    {
        canvas.enabled = value;
    }


    public void LinkPresetList(List<PresetEditorPresetPresenter> list)
    {
        // Wraps the list for the builder; after the list's contents change, SetPresetListDirty
        // asks the builder to redraw.
        var result = new ElementsHolderCustom<PresetEditorPresetPresenter>(list);
        presetListBuilder.LinkList(result);
    }

    public void SetPresetListDirty()
    {
        presetListBuilder.SetDirty();
    }

    public void LinkPropList(List<IProp> list)
    {
        var result = new ElementsHolderCustom<IProp>(list);
        propertiesListBuilder.LinkList(result);
    }

    public void SetPropertiesListDirty()
    {
        propertiesListBuilder.SetDirty();
    }

    public void SetSelectedCount(int i)
    {
        // With 2 or more presets selected, the multi-selection layer shows; the context menu needs
        // at least 1.
        moreThanOneLayer.SetActive(i > 1);
        btnContextMenu.interactable = i > 0;
    }

    public void SetHasPermissionToEdit(bool value, bool isCurPresetDefault)
    {
        // When editing is not allowed, exactly one alert shows: the default-preset alert if the
        // current preset is the default, otherwise the no-permission alert. The add-property
        // button is filtered out as well.
        noPremissionAlert.SetActive(!value && !isCurPresetDefault);
        CantEditDefaultPresetAlert.SetActive(!value && isCurPresetDefault);
        btnAddProp.isFiltered = !value;
    }

    public void SetIsEditingState(bool value)
    {
        bottomLayer.SetActive(value);
    }

    #region ghost
    public void ToggleGhost(bool value)
    {
        ghost.IsActive = value;
    }

    public void SetGhostSize(Vector2 size)
    {
        ghost.SetSize(size);
    }

    public void UpdateGhostPosition()
    {
        ghost.UpdatePositionByMouse();
    }
    #endregion

    public void BtnExportSetIsInteractable(bool value)
    {
        btnExport.interactable = value;
    }
}
