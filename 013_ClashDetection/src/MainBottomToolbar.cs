/*
 * Drives the bottom toolbar: it decides which buttons are shown, lays them out, and wires each
 * button and hotkey to camera, visibility, clash, grid and markup actions. Whichever screen
 * currently owns the toolbar supplies an IConnection through ConnectHandler. That connection's
 * view3D and view2D flags, together with force-hide reasons and the markup editor's visibility,
 * feed UpdateVisibility. Evented properties built in Start combine scene-loaded, clash-operation
 * and connection flags to choose between the clash toolbar and the regular one; their changes only
 * mark the toolbar dirty, so LateUpdate applies them once per frame. Setting-backed toggles flip a
 * csettings value on click and redraw from that setting's OnChanged, and layout is recomputed two
 * frames after a DPI, resolution or language change.
 */
using iGUI;
using settings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using application.logic;
using ralveto;
using ui.common;
using UnityEngine.UI;
using embedded_viewer;
using amazon.lib;
using System.Collections;
using aux;
using documents;
using application;
using Daltalia.Localization;
using ui;
using input2;
using Vector3 = UnityEngine.Vector3;
using Menu.Scripts.Gyroscope;

public class MainBottomToolbar : MonoBehaviour
    , IToggleConsumer, IConsumer
{

    public const int height = 33;
    /// <summary>
    /// Overlay enabled while any registered popup is visible; it catches clicks that would
    /// otherwise fall through the toolbar into the 3D view.
    /// </summary>
    [SerializeField] private Element blocker;
    [SerializeField] public iGUIElement container;
    [SerializeField] public List<iGUIElement> gestureBlockers;
    /// <summary>
    /// Each entry pairs a button with a camera direction and one or two Ctrl hotkeys; Start wires
    /// the clicks and InitHotkeys wires the keys from the same list.
    /// </summary>
    [SerializeField] public List<FitButton2Vector> fitButtons;
    [SerializeField] Element homeToolbar;

    [SerializeField] ToggleButton walkTgl;
    [SerializeField] ToggleButton gyroTgl;
    [SerializeField, Space] Element newViewpoint;
    [Space]
    [SerializeField] iGUIPanel toolbar2d;

    [SerializeField] iGUIElement toolbar3d;

    [SerializeField] Element selectedElementsCount;

    [SerializeField] iGUIElement view2dContainer;
    [SerializeField] Element undoBtn;
    [SerializeField] Element redoBtn;
    [SerializeField] MultistateButton showAll;
    [SerializeField] Element isolateBtn;
    [SerializeField] Element isolateInTransparencyBtn;
    [SerializeField] Element hide;

    [SerializeField] ToggleButton clashSetAsIsbtn;
    [SerializeField] ToggleButton clashIsolateBtn;
    [SerializeField] ToggleButton clashIsolateInTransparencyBtn;
    [SerializeField] ToggleButton clashToggleTransparentOpaque;
    [SerializeField] ToggleButton clashToggleSection;
    [SerializeField] ToggleButton normalOrClashToggle;

    [SerializeField] ToggleButton toggleSection;
    [SerializeField] ToggleButton toggle3dSheet;
    [SerializeField] ToggleButton showGridsIn3D;
    [SerializeField] GridsOptionsDropDown gridsOptions;
    [SerializeField] LevelsDropDown levelsDropDown;
    [SerializeField] ToggleButton showIssueBubblesToggle3D;
    [SerializeField] ToggleButton showIssueBubblesToggle2D;
    [SerializeField] ToggleButton showIssueIdsToggle;

    [SerializeField] ToggleButton showOtherMarkupsIT_Toggle;
    [SerializeField] ToggleButton halftone2dModeToggle;
    [SerializeField] MarkupsToggle3Way pyre2dModeToggle3Way;
    [SerializeField] List<iGUIElement> cameraButtons;
    [SerializeField] iGUIElement cameraAndClusterSettingsContainer;
    [SerializeField] Element applyLastUsedAppearance;
    [SerializeField] Element home;
    [SerializeField] Element goToCenter;
    [SerializeField] Element zoomToFitBtn;
    [SerializeField, Space] ToggleButton resetClusterToggle;
    [SerializeField] iGUIElement clusterRadiusContainer;
    [SerializeField] FloatHorizontalSliderExtented clusterRadiusSlider;
    [SerializeField] iGUIActionSliderValueChanged2 clusterRadiusSliderStrokeUpdater;

    [SerializeField, Space] iGUIElement markupsTransparencySliderContainer;
    [SerializeField] FloatHorizontalSliderExtented markupsTransparencySlider;
    [SerializeField] iGUIActionSliderValueChanged2 markupsTransparencySliderStrokeUpdater;

    [SerializeField, Space] iGUIElement XofY_Container;
    [SerializeField] Element XofYLabel;

    [SerializeField, Space] iGUIElement syncContainer;

    /// <summary>
    /// Isolate and isolate-in-transparency toggles, both driven by the regular (non-clash) toolbar
    /// condition built in Start.
    /// </summary>
    SimpleIsolateToggle isolateLogic;
    SimpleIsolateToggle isolateInTransparencyLogic;
    BottomToolbar.ClearSectionToggle sectionLogic;
    BottomToolbar.ShowCurrentSheet3DToggle showCurrentSheet3DLogic;
    BottomToolbar.ResetClusterFilterButton resetClusterLogic;

    [Header("layout")]
    int pd = 20;
    int iconW = 25;

    /// <summary>
    /// Flexible-width slot for the gyroscope button; Awake marks it ignored on devices without a
    /// gyroscope, so RefreshLayout gives it zero width.
    /// </summary>
    [SerializeField]
    MainToolbarFlexibleWidth gyroscoreLayoutItem;
    /// <summary>
    /// Children of toolbar3d that RefreshLayout sizes in proportion to their flexibleWidth;
    /// collected once in Awake.
    /// </summary>
    List<MainToolbarFlexibleWidth> items3dToolbar;

    /// <summary>
    /// Static, so popups can register independently of the toolbar instance; it reports true while
    /// any registered visibility property is true.
    /// </summary>
    static DynamicAnyPropsObserver observerUI5PopupsVisibility = new DynamicAnyPropsObserver();

    public static MainBottomToolbar Instance => Singleton<MainBottomToolbar>.Instance;
    /// <summary>
    /// Adds a popup's visibility property to the shared observer; while that property is true, the
    /// click blocker is enabled.
    /// </summary>
    public static void RegisterUI5Popup(IGetEventedProperty<bool> visibilityProp)
    {
        observerUI5PopupsVisibility.AddToAnyFlags(visibilityProp);
    }

    /// <summary>
    /// Called from Start. The empty click handler stays attached so the blocker consumes the click.
    /// Each change of popup visibility enables or disables the blocker and refreshes the container
    /// rect, so the new state takes effect at once.
    /// </summary>
    void InitPopusBlocker()
    {
        blocker.clickCallback += () => {
            // Отсюда клик идет в 3D и вотчблюр рушит сцену.
            // Убиваем это событие тут. Блокер сам блокирует клик по кнопкам что падают в 3D
        };

        observerUI5PopupsVisibility.OnChanged += (anyPopupVisible) =>
        {
            blocker.setEnabled(anyPopupVisible);

            container.refreshRect();

        };
    }


    GUIContent content = new GUIContent();

    /// <summary>
    /// Mirrors the container's enabled state; the setter skips setEnabled when the value is
    /// unchanged, so UpdateVisibility can assign it on every pass.
    /// </summary>
    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        set
        {
            if (Visible == value) return;
            container.setEnabled(value);
        }
    }


    /// <summary>
    /// Other input consumers see the toolbar as active exactly when it is shown.
    /// </summary>
    bool IToggleConsumer.IsActive => Visible;



    /// <summary>
    /// Each value indexes a slot in forceHideFlags, and COUNT is the number of slots, so a new
    /// reason must be added before COUNT.
    /// </summary>
    public enum ForceHideReasons
    {
        POSITION_SHEET_IN_3D,
        COUNT
    }

    /// <summary>
    /// True when any reason slot is set; its OnChanged, hooked in Awake, reruns UpdateVisibility,
    /// which hides the whole toolbar while the value is true.
    /// </summary>
    public FlagsAnyTrue forceHideFlags;

    /// <summary>
    /// Write-only switch for the POSITION_SHEET_IN_3D slot of forceHideFlags.
    /// </summary>
    public bool forceHideOnPositionSheetIn3D
    {
        set => forceHideFlags.Set((int)ForceHideReasons.POSITION_SHEET_IN_3D, value);
    }


    /// <summary>
    /// Hands out the cluster radius slider and its stroke updater to outside code; the toolbar
    /// itself only shows or hides their container.
    /// </summary>
    public void GetClusterSlider(out FloatHorizontalSliderExtented slider, out iGUIActionSliderValueChanged2 widthChanger)
    {
        slider = clusterRadiusSlider;
        widthChanger = clusterRadiusSliderStrokeUpdater;
    }



    /// <summary>
    /// Same pattern for the markups transparency slider, whose container visibility comes from
    /// view2D.markupsTransparencySliderVisible.
    /// </summary>
    public void GetTransparencySlider(out FloatHorizontalSliderExtented slider, out iGUIActionSliderValueChanged2 widthChanger)
    {
        slider = markupsTransparencySlider;
        widthChanger = markupsTransparencySliderStrokeUpdater;
    }

    /// <summary>
    /// Creates the force-hide flags, the hotkey triggers read by IConsumer.Consume, and the list of
    /// flexible toolbar items used by the first layout pass.
    /// </summary>
    private void Awake()
    {
        vrInput = Singleton<VRManager>.Instance.Controllers;

        forceHideFlags = new FlagsAnyTrue((int)ForceHideReasons.COUNT);
        // Starts with no reason set, so the toolbar is not force-hidden.
        forceHideFlags.Set((int)ForceHideReasons.POSITION_SHEET_IN_3D, false);
        forceHideFlags.OnChanged += (state) => UpdateVisibility();

        newViewpoint.clickCallback += CreateNewViewpoint;
        // A UI scale change alters pixel widths, so the layout is recomputed.
        RetinaSupport.OnUiDPIScaleWasChanged += StartRefreshLayoutRoutine;


        // Whether the new-viewpoint button can be used depends on project permissions, so it is
        // rechecked when the permissions or the loaded project change.
        Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshViewpointInteractable;
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (project) => RefreshViewpointInteractable();
        InitHotkeys();


        items3dToolbar = toolbar3d.gameObject.GetComponentsInChildren<MainToolbarFlexibleWidth>().ToList();

        // This check only logs when the number of flexible items differs from 24; layout still
        // proceeds with whatever items were found.
        if(items3dToolbar.Count != 24)
        {
            Debug.LogError($"Exception items3dToolbar count changed: {items3dToolbar.Count}. Is it intentional?");
        }


         gyroscoreLayoutItem.ignore = !GyroscopeController.IsGyroscopeSupported;
    }


    /// <summary>
    /// Links the grid button, the grid-mode dropdown and the levels dropdown to the ShowGridsIn3D
    /// and GridsIn3DMode settings. Dropdown focus and button state are redrawn from the settings
    /// whenever those change, wherever the change comes from.
    /// </summary>
    void InitGridOptions()
    {
        RefreshGridOptionsDropdown();

        csettings.GridsIn3DMode.OnChanged += (v) => RefreshGridOptionsDropdown();
        csettings.ShowGridsIn3D.OnChanged += (v) => RefreshGridOptionsDropdown();

        // Lets picking Fixed again reopen the level list even when Fixed is already the selected
        // item.
        gridsOptions.NotifyEvenWhenSameItemIsSelected = true;
        gridsOptions.OnUserSelectedItem += GridsOptions_OnUserSelectedItem;
        // The grid button does not switch grids itself; it only opens or closes the mode dropdown,
        // where "off" is the null-mode item.
        showGridsIn3D.clickCallback += GridsIn3DClick;

        csettings.ShowGridsIn3D.OnChanged += (b) => RefreshGridsIn3DState();

        RefreshGridsIn3DState();

        levelsDropDown.OnUserSelectedItem += LevelsDropDown_OnUserSelectedItem;
    }

    private void RefreshGridsIn3DState()
    {
        // State 1 draws the button as on, 0 as off.
        showGridsIn3D.CurrentState = csettings.ShowGridsIn3D.Value ? 1 : 0;
    }

    void GridsIn3DClick()
    {
        gridsOptions.Expanded = !gridsOptions.Expanded;
    }

    /// <summary>
    /// There are three outcomes. The null-mode item turns grids off. Fixed opens the level picker
    /// and changes no setting until a level is chosen. Any other mode is stored and grids are
    /// switched on.
    /// </summary>
    void GridsOptions_OnUserSelectedItem()
    {
        var t = gridsOptions.SelectedItem.mode;
        if (t.HasValue)
        {
            if (t == GridsIn3DMode.Fixed)
            {
                ShowSelectLevelDrodown();
            }
            else
            {
                csettings.GridsIn3DMode.Value = t.Value;
                csettings.ShowGridsIn3D.Value = true;
            }
        }
        else
        {
            csettings.ShowGridsIn3D.Value = false;
        }
    }



    /// <summary>
    /// Checks the level configuration of the project's visual-tab level link before offering
    /// levels; each problem state shows a message instead of the list.
    /// </summary>
    void ShowSelectLevelDrodown()
    {
        var linkId = project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed;
        var levelState = CDStateHelper.GetLevelsModelState(linkId);

        switch (levelState)
        {
            case CDStateHelper.LevelsState.NO_CONFIG:
                MessageBoxPopup.Instance.ShowInformation(UserText.ProjectLevelsAreNotConfigured);
                break;
            case CDStateHelper.LevelsState.MISSING:
                MessageBoxPopup.Instance.ShowWarning(CDStateHelper.GetMsgMissingLevel(linkId));
                break;
            case CDStateHelper.LevelsState.EXISTS_NOT_LOADED:
                MessageBoxPopup.Instance.ShowInformation(string.Format(UserText.LevelsModelUnloaded, linkId.Name ?? ""));
                break;
            default:
                var name2LevelMem = SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(linkId.EntityId, out var levels);

                // Levels come from the scene's ordered applied levels; a missing scene or an empty
                // list shows the no-levels message.
                var allLevels = Scene.vimRoot?.DBScenesManager?.OrderedAppliedLevels;
                if (allLevels != null && allLevels.Count > 0)
                {
                    int? focusLevelIdx = null;

                    var filered = new List<LevelMemWrapper>();
                    for (int i = 0; i < allLevels.Count; i++)
                    {
                        filered.Add(new LevelMemWrapper(allLevels[i]));
                    }

                    // The current fixed level is focused only when grids are already shown in
                    // Fixed mode; FindIndex gives -1 when that level is not in the list.
                    if (csettings.GridsIn3DMode.Value == GridsIn3DMode.Fixed && csettings.ShowGridsIn3D.Value)
                    {
                        var currentLevel = Singleton<MapGrid3d>.Instance.FixedLevel;
                        focusLevelIdx = filered.FindIndex((e) => e.level == currentLevel);
                    }

                    // Shows at most 10 rows at once, and the levels dropdown opens right away so a
                    // level can be picked.
                    levelsDropDown.Refresh2(filered, 10, focusLevelIdx, false);
                    levelsDropDown.Expanded = true;
                }
                else
                {
                    MessageBoxPopup.Instance.ShowInformation(string.Format(UserText.NoLevelsInTheModelFormat, linkId.Name ?? ""));
                }

                break;
        }



        // Choosing Fixed has not changed any setting yet, so this puts the grid dropdown's focus
        // back on the mode actually in effect.
        RefreshGridOptionsDropdown();
    }

    /// <summary>
    /// Runs when the user picks a level; a null selection leaves all settings untouched.
    /// </summary>
    void LevelsDropDown_OnUserSelectedItem()
    {
        if (levelsDropDown.SelectedItem != null)
        {

            // The level is stored before the mode and visibility settings change, so any handler
            // of those settings that reads FixedLevel already sees the new level.
            Singleton<MapGrid3d>.Instance.FixedLevel = levelsDropDown.SelectedItem.level;

            csettings.GridsIn3DMode.Value = GridsIn3DMode.Fixed;
            csettings.ShowGridsIn3D.Value = true;

            DisableScreenshot.Call();
        }


    }

    /// <summary>
    /// Focuses the item matching the current state. With grids shown, it is the item whose mode
    /// equals GridsIn3DMode; for example, Below gives index 2. With grids hidden, it is the null
    /// item at index 4.
    /// </summary>
    void RefreshGridOptionsDropdown()
    {

        // Up to 10 rows are visible and the list has 5 items, so all of them fit.
        var maxCount = 10;

        int focusItemIndex;

        if (csettings.ShowGridsIn3D.Value)
        {
            focusItemIndex = gridOptionsElems.FindIndex((e) => e.mode == csettings.GridsIn3DMode.Value);
        }
        else
        {
            focusItemIndex = gridOptionsElems.FindIndex((e) => e.mode == null);
        }

        gridsOptions.Refresh(gridOptionsElems, maxCount, focusItemIndex, false);

    }

    /// <summary>
    /// Item order fixes the indices used for focus; the trailing null-mode item stands for grids
    /// turned off.
    /// </summary>
    List<NamesGridOption> gridOptionsElems = new List<NamesGridOption>
    {
        new NamesGridOption(GridsIn3DMode.AboveBelow),
        new NamesGridOption(GridsIn3DMode.Above),
        new NamesGridOption(GridsIn3DMode.Below),
        new NamesGridOption(GridsIn3DMode.Fixed),
        new NamesGridOption(null),

    };




    /// <summary>
    /// Shows the button with the regular toolbar, pairs it with
    /// GlobalObservers.hasAny3dObjectSelected, and runs the action on click; used here for Hide.
    /// </summary>
    static void InitActionOverSelected(AllTrueProps visibleRegularToolbar, Element button, Action action)
    {
        var conn = new IconButtonConnection(visibleRegularToolbar, GlobalObservers.hasAny3dObjectSelected, action);
        var presen = new IGUIConnection.IconBtnPresenter(button);
        presen.Connect(conn);
    }



    /// <summary>
    /// Hooked once MarkupEditor exists; UpdateVisibility hides the toolbar while the editor is
    /// visible and restores it when the editor closes.
    /// </summary>
    void RegisterMarkupEditor()
    {
        MarkupEditor.Instance.OnVisibilityChanged += UpdateVisibility;

        // Without this call, an editor already open at hook-up time would leave the toolbar shown
        // until the editor's next visibility change.
        if (MarkupEditor.Instance.Visible)
        {
            UpdateVisibility();
        }
    }


    /// <summary>
    /// Wires everything that depends on other singletons and on the serialized buttons.
    /// unhideAndIsolateBlock_CanBeVisible must be assigned before InitClashVisualOperationToggle,
    /// which reads that field.
    /// </summary>
    void Start()
    {
        foreach (var fitButton in fitButtons)
        {
            // Copied so that each click lambda captures this entry's direction.
            var b = fitButton;
            b.btn.clickCallback += () =>
            {
                FitWithDirection(b.forward);
            };

            // The tooltip shows the Ctrl shortcut that InitHotkeys binds for this button.
            b.tooltipBtn.Title = "Ctrl + " + b.keyNumber;
        }


        InitPopusBlocker();

        StartRefreshLayoutRoutine();

        // MarkupEditor may be created after this toolbar, so registration waits for its
        // instantiation when needed.
        if(LSingleton<MarkupEditor>.IsInstantiated())
        {
            RegisterMarkupEditor();
        }
        else
        {
            LSingleton<MarkupEditor>.OnInstantiated += RegisterMarkupEditor;
        }


        // Each of these events reruns UpdateVisibility, which reapplies the current connection's
        // flags.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += (a, b) => UpdateVisibility();
        IssueTrackerScreen.Instance.OnVisibilityChanged += b => UpdateVisibility();
        Singleton<GUIMarkersList>.Instance.OnStateChanged += b => UpdateVisibility();
        SceneLoader.Instance.SceneLoaded += UpdateVisibility;

        // Translated labels change widths, so layout is recomputed after a language switch.
        LocalizationImpl.Instance.OnLanguageWasChanged += () => StartRefreshLayoutRoutine();

        Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
        

        UpdateVisibility();


        gyroscopeLogic = new GyroscopeToggleLogic(gyroTgl);
        gyroscopeLogic.Init();

        walkLogic = new WalkToggle(walkTgl);
        walkLogic.Init();





        // Mirrors view3D.unhideAndIsolateBlock of the current connection; HandleConnectionChanged
        // writes it.
        var showWhenIsolateButtons = new EventedProperty<bool>();
        var hasClashOp = GlobalObservers.hasClashOperationObserver;

        var hasNoClash = new PropertyNot(hasClashOp);

        // Both the clash toolbar and the regular toolbar need a loaded 3D scene and the
        // connection's isolate-block flag.
        var canShowIsalteButtons = new AllTrueProps(new IGetEventedProperty<bool>[] {
            GlobalObservers.isLoaded3dScene,
            showWhenIsolateButtons
            });

        this.unhideAndIsolateBlock_CanBeVisible = showWhenIsolateButtons;

        // Exactly one of these two is true whenever canShowIsalteButtons is true, since one
        // requires a clash operation and the other requires its absence.
        visibleClashToolbar = new AllTrueProps(new IGetEventedProperty<bool>[] { canShowIsalteButtons, hasClashOp });
        visibleRegularToolbar = new AllTrueProps(new IGetEventedProperty<bool>[] { canShowIsalteButtons, hasNoClash });

        // These handlers only mark the toolbar dirty. LateUpdate then runs UpdateVisibility once,
        // which also re-evaluates the section toggle that is hidden in clash mode.
        visibleClashToolbar.OnChanged += (v) => dirty = true;
        visibleRegularToolbar.OnChanged += (v) => dirty = true;


        // Undo and redo get the shared condition without the clash test, so they stay visible in
        // both modes.
        InitUndoButton(canShowIsalteButtons);
        InitRedoButton(canShowIsalteButtons);

        InitClashVisualOperationToggle(hasClashOp);
        InitClashSection(visibleClashToolbar);


        InitClashOpaqueToggle(visibleClashToolbar);
        // Three visual modes for clash display, each with its own statistic type.
        InitClashSwitchVisualToggle(visibleClashToolbar, ClashSettings.Visual.AS_IS, StatActionType.ANY_TOOLBAR_CLASH_ASIS, clashSetAsIsbtn);
        InitClashSwitchVisualToggle(visibleClashToolbar, ClashSettings.Visual.ISOLATE, StatActionType.ANY_TOOLBAR_CLASH_ISOLATE, clashIsolateBtn);
        InitClashSwitchVisualToggle(visibleClashToolbar, ClashSettings.Visual.ISOLATE_IN_TRASPARENCY, StatActionType.ANY_TOOLBAR_CLASH_ISOLATE_TRANS, clashIsolateInTransparencyBtn);


        InitShowAllButton(visibleRegularToolbar);

        isolateLogic = new SimpleIsolateToggle(SceneBuilder.VisualOperationEnum.Isolate, visibleRegularToolbar, isolateBtn, StatActionType.ANY_TOOLBAR_ISOLATE);
        isolateLogic.Init();


        isolateInTransparencyLogic = new SimpleIsolateToggle(SceneBuilder.VisualOperationEnum.IsolateInTransparency, visibleRegularToolbar, isolateInTransparencyBtn, StatActionType.ANY_TOOLBAR_ISOLATE_TRANS);
        isolateInTransparencyLogic.Init();

        InitActionOverSelected(visibleRegularToolbar, hide, HideSelected);

        // The count label is refreshed when clashes change or when the scene's visual state
        // changes.
        ClashOperation.Instance.OnChanged += RefreshText;

        SceneBuilder.OnChangedVisualState += (SceneBuilder.ChangedVisualState changes) => RefreshText();


        sectionLogic = new BottomToolbar.ClearSectionToggle(toggleSection);
        sectionLogic.Init();

        showCurrentSheet3DLogic = new BottomToolbar.ShowCurrentSheet3DToggle(toggle3dSheet);
        showCurrentSheet3DLogic.Init();

        resetClusterLogic = new BottomToolbar.ResetClusterFilterButton(resetClusterToggle);
        resetClusterLogic.Init();

        showIssueBubblesToggle3D.clickCallback += ShowIssueBubbles3D_Click;
        csettings.ShowIssueBubblesIn3D.OnChanged += (b) => RefreshBubblesIn3DState();
        RefreshBubblesIn3DState();

        InitGridOptions();

        showIssueBubblesToggle2D.clickCallback += ShowIssueBubbles2D_Click;
        csettings.ShowIssueBubblesIn2D.OnChanged += (b) => RefreshBubblesIn2DState();
        RefreshBubblesIn2DState();

        showIssueIdsToggle.clickCallback += ShowIssueIDs_Click;
        csettings.ShowIssueIDs.OnChanged += (val) => RefreshIssuedIDsState();
        RefreshIssuedIDsState();

        showOtherMarkupsIT_Toggle.clickCallback += ShowOtherMarkupsIT_Click;
        csettings.ShowOtherMarkupsInIT.OnChanged += (b) => RefreshShowOtherMarkupsIT();
        RefreshShowOtherMarkupsIT();

        halftone2dModeToggle.clickCallback += Halftone2dMode_Click;
        csettings.Halftone2dMode.OnChanged += (b) => RefreshHalftone2dMode();
        RefreshHalftone2dMode();

        pyre2dModeToggle3Way.OnFilterModeClick += Pyre2dModeToggle3Way_Click;
        csettings.Pyre2dMode.OnChanged += (b) => RefreshPyre2dModeToggle3Way();
        RefreshPyre2dModeToggle3Way();


        home.clickCallback += Go2HomeViewPoint;
        homeToolbar.clickCallback += Go2HomeViewPoint;

        // Applies the last used appearance with the UI blocked while it runs.
        applyLastUsedAppearance.clickCallback += () => { HelperV5.ApplyLastUsedAppearance_InBlockingUI(true); };

        zoomToFitBtn.clickCallback += Fit2Screen;
        goToCenter.clickCallback += GoToCenter_clickCallback;

    }



    /// <summary>
    /// The clash on/off toggle needs a loaded 3D scene and the isolate-block flag. It is shown when
    /// a clash operation exists or a clash issue or CD clash is selected, and its on state follows
    /// hasClashOp.
    /// </summary>
    void InitClashVisualOperationToggle(IGetEventedProperty<bool> hasClashOp)
    {
        var anyClashIssueSelected = new AnyTrueProps(new IGetEventedProperty<bool>[] { hasClashOp, GlobalObservers.hasSelectedClashIssueObserver, GlobalObservers.hasSelectedCDClashObserver });
        var canBeVisible = new AllTrueProps(new IGetEventedProperty<bool>[] { GlobalObservers.isLoaded3dScene,
                unhideAndIsolateBlock_CanBeVisible, anyClashIssueSelected });


        var conn = new IconToggleButtonConnection(canBeVisible, TypeHelper.CreateTrueProp(), hasClashOp, HandleClashesOperationToggleClick);
        var presen = new IGUIConnection.IconTogglePresenter(normalOrClashToggle);
        presen.Connect(conn);
    }


    /// <summary>
    /// ShowAllUnisolateLogic drives the multistate show-all button, including its tooltip, under
    /// the regular toolbar condition.
    /// </summary>
    void InitShowAllButton(AllTrueProps visibleRegularToolbar)
    {
        var showAllLogic = new ShowAllUnisolateLogic(visibleRegularToolbar, showAll, showAll.GetComponentInChildren<StaticTooltipIGUI>());
        showAllLogic.Init();

    }

    /// <summary>
    /// Pairs the undo button with UndoRedo3D.CanUndo; a click records a statistic and awaits the
    /// undo with the UI blocked. The parameter receives canShowIsalteButtons from Start.
    /// </summary>
    void InitUndoButton(AllTrueProps visibleRegularToolbar)
    {
        var undoredo = V50.UndoRedo3D.Instance;
        var conn = new IconButtonConnection(visibleRegularToolbar, undoredo.CanUndo, async () =>
        {
            Statistics.AddStat(StatActionType.ANY_TOOLBAR_UNDO);
            await undoredo.Undo_WithBlockUI();
        });

        var presen = new IGUIConnection.IconBtnPresenter(undoBtn);
        presen.Connect(conn);
    }

    /// <summary>
    /// Mirror of InitUndoButton, using CanRedo and Redo_WithBlockUI.
    /// </summary>
    void InitRedoButton(AllTrueProps visibleRegularToolbar)
    {
        var undoredo = V50.UndoRedo3D.Instance;
        var conn = new IconButtonConnection(visibleRegularToolbar, undoredo.CanRedo, async () =>
        {
            Statistics.AddStat(StatActionType.ANY_TOOLBAR_REDO);
            await undoredo.Redo_WithBlockUI();
        });

        var presen = new IGUIConnection.IconBtnPresenter(redoBtn);
        presen.Connect(conn);
    }

    /// <summary>
    /// The clash count takes precedence: while ClashCount returns a value, the label shows it;
    /// otherwise it shows the number of selected tree elements.
    /// </summary>
    void RefreshText()
    {
        string selection;
        int? clashesCount = ClashOperation.Instance.ClashCount();
        if (clashesCount != null)
        {
            selection = GetCountTitle(clashesCount);
        }
        else
        {
            selection = GetSelectedElementsTitle();
        }

        selectedElementsCount.Title = selection;
    }

    /// <summary>
    /// When SceneBuilder.Instance is null, the count is null and the title stays empty.
    /// </summary>
    static string GetSelectedElementsTitle()
    {
        var curTitle = "";
        var t = SceneBuilder.Instance?.TreeModel.CountSelected;
        if (t != null)
        {
            curTitle = GetCountTitle(t);
        }

        return curTitle;
    }

    /// <summary>
    /// Formats a count in brackets. For example, 42 gives "[42]", anything above 9999999 gives the
    /// infinity character in spaced brackets, and 0 or less gives an empty string. countP must have
    /// a value; both callers check for null first.
    /// </summary>
    static string GetCountTitle(int? countP)
    {
        var res = "";
        var count = countP.Value;
        if (count > 9999999)
        {
            res = "[ " + UserText.InfinityChar + " ]";
        }
        else if (count > 0)
        {
            res = $"[{count}]";
        }

        return res;
    }

    /// <summary>
    /// Section toggle for clash mode, bound to ClashSettings.useSectionProp and shown only with the
    /// clash toolbar; clicks go to ClashOperation.
    /// </summary>
    void InitClashSection(IGetEventedProperty<bool> visible)
    {
        var useSectionProp = ClashSettings.Instance.useSectionProp;
        var connection = new IconToggleButtonConnection(visible, useSectionProp, HandleClashSectionBoxClick);
        var presen = new IGUIConnection.IconTogglePresenter(clashToggleSection);
        presen.Connect(connection);
    }

    void HandleClashSectionBoxClick()
    {
        ClashOperation.Instance.HandleClashSectionBoxClick();
    }

    /// <summary>
    /// Builds one clash visual-mode button whose state is derived from ClashSettings.visualProp and
    /// the given target; a click records the statistic and asks ClashOperation to switch to that
    /// target.
    /// </summary>
    void InitClashSwitchVisualToggle(IGetEventedProperty<bool> visible, ClashSettings.Visual visualTraget, StatActionType stat, ToggleButton button)
    {
        var isClashVisual = new EventedPropObserver<ClashSettings.Visual>(visualTraget, ClashSettings.Instance.visualProp);
        var connection = new IconToggleButtonConnection(visible, isClashVisual, () => { Statistics.AddStat(stat); HandleClashVisualClick(visualTraget); });
        var presen = new IGUIConnection.IconTogglePresenter(button);
        presen.Connect(connection);
    }

    /// <summary>
    /// The click handler is the same one that the T key, the Xbox_LB button and the VR toggler call
    /// in TickClashOpacueHotKey.
    /// </summary>
    void InitClashOpaqueToggle(IGetEventedProperty<bool> visible)
    {
        var isTransparentByHotKey = new EventedProperty<bool>();
        var connection = new IconToggleButtonConnection(visible, isTransparentByHotKey, HandleClashOpaqueToggleClick);
        var presen = new IGUIConnection.IconTogglePresenter(clashToggleTransparentOpaque);
        presen.Connect(connection);
    }



    /// <summary>
    /// Turns clash display off when a clash operation exists, and otherwise reapplies the last
    /// clashes; only turning off records a statistic.
    /// </summary>
    async void HandleClashesOperationToggleClick()
    {
        var clash = ClashOperation.Instance;
        if (clash.Exists)
        {
            Statistics.AddStat(StatActionType.ANY_TOOLBAR_CLASH_OFF);
            clash.Clear();
        }
        else
        {
            await clash.ApplyLastClashes();
        }
    }


    async void HandleClashVisualClick(ClashSettings.Visual visualTarget)
    {
        await ClashOperation.Instance.HandleClashIsolationClick(visualTarget);
    }

    async void HandleClashOpaqueToggleClick()
    {
        await ClashOperation.Instance.HandleClashOpaqueToggleClick();
    }


    void HideSelected()
    {
        Statistics.AddStat(StatActionType.ANY_TOOLBAR_HIDE);
        DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.Hide));
    }

    void DoVisualOP(SceneBuilder.VisualOpData op)
    {
        AppearanceProfilerController.DoVisualOperationS(op);
    }

    /// <summary>
    /// Input reaches walk mode first, then the hotkey triggers built in InitHotkeys.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        walkLogic.Consume(inputData);
        Strategy.Consume(inputData, triggers);
    }


    /// <summary>
    /// Writes a header, the walk-mode state and the trigger list into the input log.
    /// </summary>
    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Bottom Toolbar");
        walkLogic.Fill(log);
        TriggerData.Fill(log, triggers);
    }


    /// <summary>
    /// Called from Awake, so the triggers exist before input is consumed. Each fit direction gets
    /// Ctrl plus its hotkey, and a second Ctrl binding when hotkey2 is not KeyCode.None. Each fit
    /// trigger carries the condition that SceneBuilder.Instance is not null.
    /// </summary>
    void InitHotkeys()
    {
        triggers = new List<TriggerData>();

        triggers.Add(GetTrigger_Home());
        triggers.Add(GetTrigger_Home_Toolbar());
        triggers.Add(GetTrigger_Fit());
        triggers.Add(GetTrigger_Redo());
        triggers.Add(GetTrigger_Undo());

        foreach (var directionFit in fitButtons)
        {
            var b = directionFit;
            // The button's label text serves as the trigger name.
            triggers.Add(new TriggerData(directionFit.btn.label.text, () =>
            {
                FitWithDirection(b.forward);
            }, () => SceneBuilder.Instance != null, new HotKeyConfig(directionFit.hotkey, KeyCode.LeftControl)));

            if (directionFit.hotkey2 != KeyCode.None)
            {
                triggers.Add(new TriggerData(directionFit.btn.label.text, () =>
                {
                    FitWithDirection(b.forward);
                }, () => SceneBuilder.Instance != null, new HotKeyConfig(directionFit.hotkey2, KeyCode.LeftControl)));
            }

        }
    }

    /// <summary>
    /// Built in Awake; read by Consume and Fill.
    /// </summary>
    List<TriggerData> triggers;

    TriggerData GetTrigger_Home_Toolbar()
    {
        HotKeyConfig config = GetHomeHotkey();
        return TriggerData.TryGenerateWithTooltip(homeToolbar, config);
    }

    TriggerData GetTrigger_Home()
    {
        HotKeyConfig h = GetHomeHotkey();
        return new TriggerData("Home", Go2HomeViewPoint, h);
    }

    /// <summary>
    /// Ctrl+Home, shared by both home triggers.
    /// </summary>
    private static HotKeyConfig GetHomeHotkey()
    {
        return new HotKeyConfig(KeyCode.Home, KeyCode.LeftControl);
    }

    /// <summary>
    /// Ctrl+F runs the same Fit2Screen as the zoom-to-fit button.
    /// </summary>
    TriggerData GetTrigger_Fit()
    {
        var h = new HotKeyConfig(KeyCode.F, KeyCode.LeftControl);
        return new TriggerData("Zoom to fit", Fit2Screen, h);
    }

    TriggerData GetTrigger_Undo()
    {
        var h = new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl);
        return TriggerData.TryGenerateWithTooltip(undoBtn, h);
    }

    /// <summary>
    /// Redo has two bindings: Ctrl+Shift+Z and Ctrl+Y.
    /// </summary>
    TriggerData GetTrigger_Redo()
    {
        var hL = new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl, KeyCode.LeftShift);
        var hY = new HotKeyConfig(KeyCode.Y, KeyCode.LeftControl);

        return TriggerData.TryGenerateWithTooltip(redoBtn, hL, hY);
    }




    void HandlerResolutionWasChanged(ResolutionChange e)
    {
        StartRefreshLayoutRoutine();
    }



    /// <summary>
    /// Makes the new-viewpoint button usable only when the loaded project allows editing
    /// viewpoints.
    /// </summary>
    void RefreshViewpointInteractable()
    {
        newViewpoint.Interactable = LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.EditViewpoints);
    }

    /// <summary>
    /// Creation is delegated to the active connection; with no connection, the click does nothing.
    /// </summary>
    void CreateNewViewpoint()
    {
        currentConnection?.HandleCreateViewpoint();
    }

    /// <summary>
    /// The screen currently driving the toolbar's content; null hides the toolbar.
    /// </summary>
    IConnection currentConnection;

    /// <summary>
    /// Replaces the current connection. The old one is unsubscribed before the new one is stored,
    /// so events from a replaced connection no longer mark the toolbar dirty. Passing null just
    /// disconnects. Visibility and the viewpoint button are refreshed at once.
    /// </summary>
    public void ConnectHandler(IConnection connection)
    {
        if (currentConnection != null)
        {
            Unsubscribe(currentConnection);
        }

        currentConnection = connection;

        if (currentConnection != null)
        {
            Subscribe(currentConnection);
        }

        UpdateVisibility();

        RefreshViewpointInteractable();
    }

    /// <summary>
    /// Ignores a connection that is no longer current, so a screen that was already replaced cannot
    /// clear its successor.
    /// </summary>
    public void DisconnectHandler(IConnection connection)
    {
        if (currentConnection != null && currentConnection == connection)
        {
            Unsubscribe(currentConnection);
            currentConnection = null;
            UpdateVisibility();
        }
    }


    /// <summary>
    /// Contract for a screen that owns the toolbar: it raises OnChange after altering its flags,
    /// and xofy, when set, shows an "X of Y" label.
    /// </summary>
    public interface IConnection
    {
        event Action OnChange;
        bool visible { get; }
        ViewBlock3D view3D { get; }
        ViewBlock2D view2D { get; }
        IndexData? xofy { get; }
        void HandleCreateViewpoint();
    }

    /// <summary>
    /// Which 3D-view controls a connection wants shown; every flag defaults to false.
    /// </summary>
    [Serializable]
    public struct ViewBlock3D
    {
        public bool visible;
        public bool viewpointVisible;
        public bool walkVisible;
        public bool gyroscopeVisible;
        public bool unhideAndIsolateBlock;
        public bool toggleSection;
        public bool toggle3dSheet;
        public bool showIssueBubblesToggle3D;
        public bool showGridsIn3D;

        public bool cameraButtonsVisible;

        /// <summary>
        /// Switches on the four scene-related buttons and leaves the visibility, viewpoint, walk,
        /// gyroscope, bubble and camera flags as they were.
        /// </summary>
        public void SetSceneButtonsVisible()
        {
            unhideAndIsolateBlock = true;
            toggleSection = true;
            toggle3dSheet = true;
            showGridsIn3D = true;

        }
    }


    /// <summary>
    /// Which 2D and markup controls a connection wants; the two issue-ID flags share one button,
    /// which is shown if either is set.
    /// </summary>
    [Serializable]
    public struct ViewBlock2D
    {
        public bool showIssueBubblesToggle2D;
        public bool showIssueIdsToggleIT;
        public bool showIssueIdsToggle2D;

        public bool showOtherMarkupsIT_Toggle;
        public bool pyre2dModeToggle3Way;
        public bool markups3WayToggleVisible;

        public bool halftone2dToggleVisible;

        public bool resetClusterCanBeVisible;
        public bool clusterRadiusVisible;


        public bool markupsTransparencySliderVisible;
    }


    /// <summary>
    /// Settable IConnection. visible starts true while both view blocks start with every flag
    /// false, so a fresh Connection shows the toolbar with every flag-controlled control hidden
    /// until its blocks are set.
    /// </summary>
    public class Connection : IConnection
    {
        public Connection()
        {
            visible = true;
        }

        public void HandleCreateViewpoint()
        {
            OnCreateViewpoint?.Invoke();
        }

        public event Action OnChange;
        public event Action OnCreateViewpoint;

        public bool visible { get; set; }
        public ViewBlock3D view3D { get; set; }
        public ViewBlock2D view2D { get; set; }
        public IndexData? xofy { get; set; }

        /// <summary>
        /// Raises OnChange; the toolbar responds by copying the isolate-block flag and marking
        /// itself dirty.
        /// </summary>
        public void CallChange()
        {
            OnChange?.Invoke();
        }

    }

    void Subscribe(IConnection connection)
    {
        connection.OnChange += HandleConnectionChanged;
    }

    void Unsubscribe(IConnection connection)
    {
        connection.OnChange -= HandleConnectionChanged;
    }


    void UpdateVisibility()
    {
        UpdateVisibility(currentConnection);
    }

    /// <summary>
    /// Copies the isolate-block flag into the evented property, which re-evaluates the clash and
    /// regular conditions, and defers the rest of the refresh to LateUpdate.
    /// </summary>
    void HandleConnectionChanged()
    {
        unhideAndIsolateBlock_CanBeVisible.Value = currentConnection.view3D.unhideAndIsolateBlock;

        dirty = true;
    }

    EventedProperty<bool> unhideAndIsolateBlock_CanBeVisible;

    AllTrueProps visibleClashToolbar;
    AllTrueProps visibleRegularToolbar;
    GyroscopeToggleLogic gyroscopeLogic;
    WalkToggle walkLogic;
    /// <summary>
    /// Set by property and connection changes and cleared by UpdateVisibility, so several changes
    /// in one frame cause a single refresh.
    /// </summary>
    bool dirty;

    /// <summary>
    /// VR controller input taken in Awake; it may be null, and this is checked before use.
    /// </summary>
    BaseVRControllersInput vrInput;

    void Update()
    {
        TickClashOpacueHotKey();
    }

    /// <summary>
    /// Keyboard T and gamepad Xbox_LB toggle clash opacity only while the clash toolbar is shown
    /// and no input field had focus in the last two frames, so typing a T does not trigger it. The
    /// VR toggler is checked whether or not the clash toolbar is shown.
    /// </summary>
    void TickClashOpacueHotKey()
    {
        if (visibleClashToolbar.Value)
        {
            if (!UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
            {
                if (Input.GetKeyDown(KeyCode.T) || Input.GetButtonDown("Xbox_LB"))
                {
                    HandleClashOpaqueToggleClick();
                }
            }
        }

        if (vrInput != null && vrInput.ClashTogglerDown())
        {
            HandleClashOpaqueToggleClick();
        }
    }

    /// <summary>
    /// Applies deferred changes after all Update calls of the frame.
    /// </summary>
    void LateUpdate()
    {
        if (dirty)
        {
            dirty = false;
            UpdateVisibility();
        }
    }

    /// <summary>
    /// When the toolbar is hidden, inner elements are left as they are and are brought up to date
    /// on the next pass that shows it.
    /// </summary>
    void UpdateVisibility(IConnection connection)
    {
        dirty = false;

        // The toolbar is shown only with a visible connection, no force-hide reason and no visible
        // markup editor. A null connection short-circuits the check, so its flags are never read.
        Visible = connection != null &&
            connection.visible &&
            !forceHideFlags.Value &&
            (!LSingleton<MarkupEditor>.IsInstantiated() || !MarkupEditor.Instance.Visible);

        if (Visible)
        {


            var visible3DView = connection.view3D;

            toolbar3d.setEnabled(visible3DView.visible);
            newViewpoint.setEnabled(visible3DView.viewpointVisible);
            walkTgl.setEnabled(visible3DView.walkVisible);
            gyroscopeLogic.ToggleGyroscopeCanBeVisible(visible3DView.gyroscopeVisible);

            // The regular section toggle is hidden in clash mode, where clashToggleSection takes
            // its place.
            toggleSection.setEnabled(visible3DView.toggleSection && !visibleClashToolbar.Value);

            toggle3dSheet.setEnabled(visible3DView.toggle3dSheet);

            showIssueBubblesToggle3D.setEnabled(visible3DView.showIssueBubblesToggle3D);
            showGridsIn3D.setEnabled(visible3DView.showGridsIn3D);



            cameraButtons.ForEach(btn => btn.setEnabled(visible3DView.cameraButtonsVisible));

            var visible2DView = connection.view2D;

            showIssueBubblesToggle2D.setEnabled(visible2DView.showIssueBubblesToggle2D);
            showIssueIdsToggle.setEnabled(visible2DView.showIssueIdsToggleIT || visible2DView.showIssueIdsToggle2D);
            showOtherMarkupsIT_Toggle.setEnabled(visible2DView.showOtherMarkupsIT_Toggle);
            pyre2dModeToggle3Way.container.setEnabled(visible2DView.markups3WayToggleVisible);
            halftone2dModeToggle.setEnabled(visible2DView.halftone2dToggleVisible);
            resetClusterLogic.SetCanBeVisible(visible2DView.resetClusterCanBeVisible);
            clusterRadiusContainer.setEnabled(visible2DView.clusterRadiusVisible);
            markupsTransparencySliderContainer.setEnabled(visible2DView.markupsTransparencySliderVisible);

            // xofy holds a zero-based index: index 2 with count 5 passes 3 and 5 to
            // UserText.NumberOf.
            XofY_Container.setEnabled(connection.xofy != null);
            if (connection.xofy != null)
            {
                var indexData = connection.xofy.Value;
                XofYLabel.label.text =
                    string.Format(UserText.NumberOf, indexData.index + 1, indexData.count);
            }

            // Refreshes the container so the changed enabled states take effect in the layout.
            container.refreshRect();
        }
    }

    /// <summary>
    /// Read on every access, so handlers always use the current settings object.
    /// </summary>
    private settings.Paramerters csettings => Singleton<SettingsService>.Instance.CurrentSettings;

    /// <summary>
    /// The bubble, ID, markup and halftone toggles follow one pattern. A click flips the setting,
    /// and the setting's OnChanged, hooked in Start, redraws the button, so changes made elsewhere
    /// are shown too.
    /// </summary>
    void ShowIssueBubbles3D_Click()
    {
        csettings.ShowIssueBubblesIn3D.Value = !csettings.ShowIssueBubblesIn3D.Value;

        Statistics.AddStat(StatActionType.ANY_SHOW_ISSUE_BUBBLE_IN_3D, "visible", csettings.ShowIssueBubblesIn3D.Value ? "true" : "false");
    }

    void RefreshBubblesIn3DState()
    {
        showIssueBubblesToggle3D.CurrentState = csettings.ShowIssueBubblesIn3D.Value ? 1 : 0;
    }

    void ShowIssueBubbles2D_Click()
    {
        csettings.ShowIssueBubblesIn2D.Value = !csettings.ShowIssueBubblesIn2D.Value;

        Statistics.AddStat(StatActionType.ANY_SHOW_ISSUE_BUBBLE_IN_3D, "visible", csettings.ShowIssueBubblesIn2D.Value ? "true" : "false");
    }

    void ShowIssueIDs_Click()
    {
        csettings.ShowIssueIDs.Value = !csettings.ShowIssueIDs.Value;
    }

    void ShowOtherMarkupsIT_Click()
    {
        csettings.ShowOtherMarkupsInIT.Value = !csettings.ShowOtherMarkupsInIT.Value;
    }

    /// <summary>
    /// A statistic is recorded only when halftone is turned on.
    /// </summary>
    void Halftone2dMode_Click()
    {
        csettings.Halftone2dMode.Value = !csettings.Halftone2dMode.Value;
        if (csettings.Halftone2dMode.Value)
        {
            Statistics.AddStat(StatActionType.TOOLBAR_BOTTOM_ON_HALFTONE_2D);
        }
    }

    void RefreshHalftone2dMode()
    {
        halftone2dModeToggle.CurrentState = csettings.Halftone2dMode.Value ? 1 : 0;
    }

    void RefreshShowOtherMarkupsIT()
    {
        showOtherMarkupsIT_Toggle.CurrentState = csettings.ShowOtherMarkupsInIT.Value ? 1 : 0;
    }

    /// <summary>
    /// The three-way control passes the chosen mode, which is stored as is;
    /// RefreshPyre2dModeToggle3Way draws it back.
    /// </summary>
    void Pyre2dModeToggle3Way_Click(MarkupsToggle3Way.FilterMode mode)
    {
        csettings.Pyre2dMode.Value = mode;
    }

    void RefreshPyre2dModeToggle3Way()
    {
        pyre2dModeToggle3Way.SetFilterState(csettings.Pyre2dMode.Value);
    }


    void RefreshBubblesIn2DState()
    {
        showIssueBubblesToggle2D.CurrentState = csettings.ShowIssueBubblesIn2D.Value ? 1 : 0;
    }

    void RefreshIssuedIDsState()
    {
        showIssueIdsToggle.CurrentState = csettings.ShowIssueIDs.Value ? 1 : 0;
    }

    /// <summary>
    /// Shared by the fit buttons and their Ctrl hotkeys.
    /// </summary>
    void FitWithDirection(Vector3 forward)
    {
        CameraHelper.ZoomToFit(Singleton<AdvancedCamera>.Instance, forward, immediately: false);
    }

    void Fit2Screen()
    {
        CameraHelper.ZoomToFit(Singleton<AdvancedCamera>.Instance, immediately: false);
    }

    void GoToCenter_clickCallback() => CameraHelper.MoveToCenter(Singleton<AdvancedCamera>.Instance);

    /// <summary>
    /// With a home viewpoint, applies it and its home appearance as a queued operation with a
    /// cancel token, and logs any result that is neither success nor a user cancel. Without one,
    /// zooms to fit and clears the section plane. The statistic is recorded in both cases, in the
    /// first only after the operation finishes.
    /// </summary>
    async void Go2HomeViewPoint()
    {
        ViewpointNode vw = Scene.vimRoot?.ViewpointsManager.HomeViewPoint;
        if (vw != null)
        {
            var res = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation(nameof(Go2HomeViewPoint), async (cancelToken) =>
            {
                return await Scene.vimRoot.ViewpointsManager.ApplyViewPointAndHomeAppearance(cancelToken, vw, false);
            });

            if (!res.IsOk && !res.IsUserCancel)
            {
                Debug.LogError($"Go2HomeViewPoint result {res.res}");
            }
        }
        else
        {
            CameraHelper.ZoomToFit(Singleton<AdvancedCamera>.Instance, immediately: false);

            SectionPlaneModel.Instance.Clear();
        }

        Statistics.AddStat(StatActionType.ANY_GOTO_HOME_VIEWPOINT);
    }




    #region cache layout

    /// <summary>
    /// Restarting cancels any pending layout run, so a burst of DPI, resolution or language events
    /// leads to one RefreshLayout.
    /// </summary>
    void StartRefreshLayoutRoutine()
    {

        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }

        routine = StartCoroutine(RefreshLayoutWithDelay());
    }

    Coroutine routine;

    /// <summary>
    /// Waits two frames before laying out, then clears the handle so the next start does not stop a
    /// finished coroutine.
    /// </summary>
    IEnumerator RefreshLayoutWithDelay()
    {
        yield return null;
        yield return null;

        RefreshLayout();
        routine = null;
    }

    /// <summary>
    /// Works in two passes. First, toolbar3d items are sized in proportion to flexibleWidth. Then
    /// the 2D view group and the camera/cluster group are placed with equal gaps between
    /// fixed-width groups.
    /// </summary>
    void RefreshLayout()
    {
        var componentsWidth = toolbar3d.rect.width;
        // Ignored items add nothing, so the remaining items share the full width.
        var itemsWidth = items3dToolbar.Sum((item) => item.ignore ? 0 : item.flexibleWidth);

        if (itemsWidth > 0)
        {
            // For example, a 600-wide toolbar3d with flexible widths summing to 30 gives 20 per
            // unit, so an item of 1.5 gets 30; flooring can leave a few units unused.
            var widthMultiplier = componentsWidth / itemsWidth;

            foreach (var item in items3dToolbar)
            {
                if (item.ignore)
                {
                    item.container.setWidth(0);
                } else
                {
                    item.container.setWidth(Mathf.FloorToInt(item.flexibleWidth * widthMultiplier));
                }
            }
        }



        var uiWidth = UnityHelpers.ui3ScreenWidth;

        // With pd at 20, the 3D group is 80 + 2 × 45 = 170 wide.
        var toolbar3DW = 80 + (2 * (25 + pd));

        // Undo / Redo
        var undoCont = 1;
        // Each group is count × (pd + iconW): undo is 45, view is 11 × 45 = 495, and camera is 3 ×
        // 45 = 135.
        var undoContW = (undoCont * pd) + undoCont * iconW;
        // View options
        var viewCont = 11;
        var viewContW = (viewCont * pd) + viewCont * iconW;
        var camCont = 3;

        var camContW = (camCont * pd) + camCont * iconW;

        var syncW = syncContainer.getAbsoluteRectNonScaled().width;

        var gapNum = 12;
        // Free space is the screen width minus two 12-unit edges, the four fixed groups and the
        // sync container, that is uiWidth − 869 − syncW.
        var free = (uiWidth - (gapNum + toolbar3DW + undoContW + viewContW + camContW + syncW + gapNum));

        // The free space is split into four equal gaps: a 1600-wide screen with a 100-wide sync
        // container leaves 631, so each gap is 157.75.
        float gap = free / 4f;


        // Continuing that example, the undo group would start at 339.75, the view group at 542.5,
        // and the camera group at 1195.25 below.
        var x = gapNum + toolbar3DW + gap;
        var viewBtnsX = x + undoContW + gap;

        view2dContainer.setX(viewBtnsX);
        view2dContainer.setWidth(viewContW);

        // The inner 2D toolbar keeps a pd margin on each side (495 − 40 = 455); the markups toggle
        // leaves room for three pads and one icon (410).
        toolbar2d.setWidth(viewContW - (2 * pd));

        pyre2dModeToggle3Way.container.setWidth(viewContW - (3 * pd) - iconW);


        var x1 = viewBtnsX + viewContW + gap;

        cameraAndClusterSettingsContainer.setX(x1);
        cameraAndClusterSettingsContainer.setWidth(camContW);

        // Applies the new positions and widths.
        container.refreshRect();
    }



    #endregion

}
