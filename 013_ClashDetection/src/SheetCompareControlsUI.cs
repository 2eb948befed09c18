/*
 * Unity component for the sheet compare panel. It shows labels for the current and compared
 * sheets, a colors slider, toggles for a colors mode and a single-sheet mode, a collapse toggle,
 * and close and align buttons. Most clicks are not applied directly: they become events, and the
 * owner later pushes the resulting settings back through RefreshCompareSettings. Collapse is the
 * exception and changes the view at once. ToggleView is the one place that stores colorsMode and
 * collapsed and derives the visibility of the layout pieces from them. Hotkeys reach the panel
 * through the input2 consumer interface, and only while the container is active.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using markup;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SheetCompareControlsUI : MonoBehaviour, input2.IToggleConsumer
{
    [SerializeField]
    public RectTransform areaRect;

    [SerializeField]
    private GameObject container;
    [SerializeField]
    private Button close;
    [SerializeField]
    private Button align;
    [SerializeField]
    private ButtonToggle5 colorsModeToggle;
    [SerializeField]
    private ButtonToggle5 singleModeToggle;
    [SerializeField]
    private ButtonToggle5 collapseToggle;
    [SerializeField]
    private SheerCompareVersioinUI sheetCurrent;
    [SerializeField]
    private SheerCompareVersioinUI sheetCompare;
    [SerializeField]
    private Slider slider;
    [SerializeField]
    private Button colorsSwitcher;
    [SerializeField]
    private Button singleSwitcher;

    [Header("layout")]
    [SerializeField]
    private GameObject modesBar;
    [SerializeField]
    private GameObject slidersAndSwitch;
    [SerializeField]
    private GameObject singleModeSwitch;
    [SerializeField]
    private GameObject additionalLayoutPanel1;
    [SerializeField]
    private GameObject additionalLayoutPanel2;

    /// <summary>
    /// Runtime-only state, written only by ToggleView. colorsMode starts as true, so a collapse
    /// before any settings arrive is counted as a compare-mode collapse.
    /// </summary>
    [NonSerialized]
    private bool collapsed;
    [NonSerialized]
    private bool colorsMode = true;

    private List<TriggerData> triggers;

    /// <summary>
    /// A constant 328, whatever the current mode or collapse state.
    /// </summary>
    public float SizeFromLeftRequired => 328;

    public event Action OnSetColorsMode;
    public event Action OnSetSingleMode;
    public event Action OnSheetCurrentClick;
    public event Action OnSheetCompareClick;
    public event Action<SheetCompare.Colors> OnColorsChange;
    public event Action OnSwitchColors;
    public event Action OnSwitchSingle;
    public event Action OnAlign;
    public event Action OnClose;

    private void Awake()
    {
        sheetCurrent.Init(false);
        sheetCompare.Init(true);

        // Removing the listener first ensures the slider never holds it twice.
        slider.onValueChanged.RemoveListener(HandleSliderChanged);
        slider.onValueChanged.AddListener(HandleSliderChanged);

        colorsModeToggle.clickCallback += ColorsModeToggle_clickCallback;
        singleModeToggle.clickCallback += SingleModeToggle_clickCallback;

        // The version labels' clicks are forwarded as parameterless events. Which label was
        // clicked is told only by which event fires.
        sheetCurrent.OnClick += () => OnSheetCurrentClick?.Invoke();
        sheetCompare.OnClick += () => OnSheetCompareClick?.Invoke();

        singleSwitcher.onClick.AddListener(SwitchSingle);
        colorsSwitcher.onClick.AddListener(SwitchColors);
        
        collapseToggle.clickCallback += CollapseToggle_clickCallback;
        
        close.onClick.AddListener(() => OnClose?.Invoke());
        align.onClick.AddListener(() => OnAlign?.Invoke());

        InitHotkeys();
    }

    public bool Visible
    {
        get => container.activeSelf;
        set => container.SetActive(value);
    }

    public void SetNameAndVersion(bool currentSheet, string sheetName, string versionNumber, ICde cde)
    {
        // true targets the current-sheet label and false the compare-sheet label.
        var ui = currentSheet ? sheetCurrent : sheetCompare;
        ui.SetNameAndVersion(sheetName, versionNumber, cde);
    }

    /// <summary>
    /// Colors take precedence: if both values are set, only colors are applied. If neither is set,
    /// an error is logged and the UI is left unchanged.
    /// </summary>
    public void RefreshCompareSettings(SheetCompare.ModeSettings settings)
    {
        if (settings.colors.HasValue)
        {
            SetColorsMode(settings.colors.Value);
        }
        else if (settings.single.HasValue)
        {
            // firstSelected is true only for FIRST_SHEET. Any other single value selects the
            // compare sheet.
            SetSingleMode(settings.single.Value == SheetCompare.MODE_SINGLE.FIRST_SHEET);
        }
        else
        {
            Debug.LogError("Exception: SetCompareSettings null");
        }
    }

    /// <summary>
    /// In colors mode neither version label is toggled on. The current collapse state is kept.
    /// </summary>
    private void SetColorsMode(SheetCompare.Colors colors)
    {
        sheetCurrent.Toggle(false);
        sheetCompare.Toggle(false);
        SetColors(colors);
        // The S switch button is enabled only when the helper reports that these colors can be
        // switched.
        SetColorSwitchInteractable(SheetCompare.Helper.CanSwitch(colors));
        ToggleView(true, collapsed);
    }

    private void SetSingleMode(bool firstSelected)
    {
        sheetCurrent.Toggle(firstSelected);
        sheetCompare.Toggle(!firstSelected);
        ToggleView(false, collapsed);
    }

    /// <summary>
    /// A stat is recorded only when collapsing, not when expanding. The view then flips collapsed
    /// and keeps the mode.
    /// </summary>
    private void CollapseToggle_clickCallback()
    {
        if (!collapsed)
        {
            if (colorsMode)
            {
                Statistics.AddStat(vim.StatActionType.AddVersionMenuMinimizeModeCompare);
            }
            else
            {
                Statistics.AddStat(vim.StatActionType.AddVersionMenuMinimizeModeSingle);
            }
        }
        ToggleView(colorsMode, !collapsed);
    }

    private void SingleModeToggle_clickCallback()
    {
        // Acts only when IsOn is false at callback time, so clicking the mode that is already on
        // does nothing. The toggle's look changes only when settings come back through
        // RefreshCompareSettings.
        if (!singleModeToggle.IsOn)
        {
            Statistics.AddStat(vim.StatActionType.AddVersionMenuSingleModeSelected);
            OnSetSingleMode?.Invoke();
        }
    }

    private void SwitchSingle()
    {
        OnSwitchSingle?.Invoke();
    }

    private void ColorsModeToggle_clickCallback()
    {
        if (!colorsModeToggle.IsOn)
        {
            Statistics.AddStat(vim.StatActionType.AddVersionMenuCompareModeSelected);
            OnSetColorsMode?.Invoke();
        }
    }

    private void SwitchColors()
    {
        OnSwitchColors?.Invoke();
    }

    /// <summary>
    /// For example, colors mode collapsed shows the slider and the two extra panels but hides the
    /// labels and modes bar. Single mode expanded shows the modes bar, the labels and the single
    /// switch.
    /// </summary>
    private void ToggleView(bool colorsMode, bool collapsed)
    {
        this.colorsMode = colorsMode;
        this.collapsed = collapsed;

        colorsModeToggle.SetState(colorsMode);
        singleModeToggle.SetState(!colorsMode);
        // The collapse toggle shows as on while expanded.
        collapseToggle.SetState(!collapsed);
        modesBar.SetActive(!collapsed);

        // This reduces to hiding the labels only in collapsed colors mode. Collapsed single mode
        // still shows them.
        var showVersions = colorsMode && !collapsed || !colorsMode;
        sheetCurrent.SetVisible(showVersions);
        sheetCompare.SetVisible(showVersions);

        slidersAndSwitch.SetActive(colorsMode);
        singleModeSwitch.SetActive(!colorsMode && !collapsed);

        var collapsedMode = colorsMode && collapsed;
        additionalLayoutPanel1.SetActive(collapsedMode);
        additionalLayoutPanel2.SetActive(collapsedMode);
    }

    private void SetColorSwitchInteractable(bool interactable)
    {
        colorsSwitcher.interactable = interactable;
    }

    private void SetColors(SheetCompare.Colors colors)
    {
        // The listener is detached around the assignment, so a value pushed in from settings does
        // not echo back out as OnColorsChange.
        slider.onValueChanged.RemoveListener(HandleSliderChanged);
        // The slider position is the enum's integer value.
        slider.value = (float)colors;
        slider.onValueChanged.AddListener(HandleSliderChanged);
    }

    private void HandleSliderChanged(float arg0)
    {
        // The value is rounded to the nearest integer, for example 1.6 to 2, and then converted
        // with A_100_100_B as the second argument.
        var colors = EnumUtil.FromInt(Mathf.RoundToInt(arg0), SheetCompare.Colors.A_100_100_B);
        OnColorsChange?.Invoke(colors);
    }

    /// <summary>
    /// All three triggers share the S key. The third applies only in collapsed single mode, the
    /// state in which ToggleView hides singleModeSwitch.
    /// </summary>
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        triggers.Add(TriggerData.TryGenerateWithTooltip(colorsSwitcher, new HotKeyConfig(KeyCode.S)));
        triggers.Add(TriggerData.TryGenerateWithTooltip(singleSwitcher, new HotKeyConfig(KeyCode.S)));
        triggers.Add(new TriggerData("switch for collapsed single mode", SwitchSingle, () => collapsed && !colorsMode, KeyCode.S));
    }

    /// <summary>
    /// The panel consumes input only while its container is active.
    /// </summary>
    bool IToggleConsumer.IsActive => Visible;

    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Sheet Compare Controls");
        TriggerData.Fill(log, triggers);
    }
}
