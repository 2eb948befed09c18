/*
 * Drives the issue tracker toolbar and its dropdown. Awake wires each button's click to a public
 * event or a screen change. It also binds every button's Interactable to a combined flag built
 * from local EventedProperty values and GlobalObservers. Owners push state in through the Toggle
 * and Refresh methods, which set those local properties or a button's CurrentState, and the
 * bindings then update the buttons. Section cut and ruler first open the selected issue in 3D, or
 * load the 3D scene, before switching screens. PDF-export and ruler icon connections wait for
 * Start, and create issue and create stamp are also reachable through hotkeys handled as an input
 * consumer.
 */
using application.logic;
using ui.screens;
using aux;
using vim;
using System;
using amazon.lib;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using UnityEngine.SceneManagement;
using System.Linq;
using ui.common;
using ui6;
using ui;
using input2;
using Web = amazon.lib.Web;

public class IssueTrackerToolbar : MonoBehaviour, IToggleConsumer
{
    [SerializeField]
    private Element ruler;

    [SerializeField]
    private Element sectionCut;

    [SerializeField]
    private Element createIssueButton;

    [SerializeField]
    private Element stampsModeButton;

    [SerializeField]
    private ToggleButton multiSelectButton;

    [SerializeField]
    private Element reportingButton;

    [Header("Dropdown")]
    [SerializeField]
    private Element ddExportPDFButton;

    [SerializeField]
    private Element ddImportButton;

    [SerializeField]
    private ToggleButton ddExportButton;

    [SerializeField]
    private ToggleButton ddUpdateBCFButton;

    [SerializeField]
    private ToggleButton ddMultiSelectButton;

    [SerializeField]
    private ToggleButton ddMetatagButton;

    [SerializeField]
    private ToggleButton ddDeleteButton;

    [SerializeField]
    private Element ddReportingButton;

    [SerializeField]
    private Element ddEditTagsButton;

    [SerializeField]
    private Element ddManageStampsButton;

    /// <summary>
    /// Each event starts with an empty handler, so the click lambdas in Awake can raise it without
    /// a null check even when nothing has subscribed.
    /// </summary>
    public event Action OnCreateIssue = () => { };
    public event Action OnCreateStamp = () => { };
    public event Action OnExportClicked = () => { };
    public event Action OnMetatagClicked = () => { };
    public event Action OnDeleteClicked = () => { };
    public event Action OnMultiSelectClicked = () => { };
    public event Action OnImportClicked = () => { };
    public event Action OnUpdateBCFClicked = () => { };

    [Header("Hack")]
    [SerializeField]
    ComboBox combobox;

    /// <summary>
    /// These are local inputs to the interactable gates built in InitProps. Owners set them through
    /// ToggleOperationsActive, RefreshStampButtonInteractable, ToggleExportPDFButtonInteractable
    /// and the list state handler.
    /// </summary>
    EventedProperty<bool> isButtonsStateActive = new EventedProperty<bool>();
    EventedProperty<bool> stampButtonInteractableProp = new EventedProperty<bool>();
    EventedProperty<bool> notClashGroupMode = new EventedProperty<bool>();
    EventedProperty<bool> isExportPDFCanBeInteractable = new EventedProperty<bool>();

    [SerializeField]
    GameObject contextMenuContainer;
    /// <summary>
    /// Filled in Awake from the context menu container's children, not from the serialized scene
    /// data.
    /// </summary>
    [NonSerialized]
    List<ToggleButton> contextMenuButtons;
    const string evvirelExt = "vimmrk";
    const string bcfExt = "bcfzip";

    [SerializeField]
    ui3ContentSizeFitter fitter;

    /// <summary>
    /// InitProps runs first, so the gates exist before any click, and the presenters exist before
    /// Start runs queued Refresh connections.
    /// </summary>
    void Awake()
    {
        InitProps();

        exportPDFButtonPS = new IGUIConnection.IconBtnPresenter(ddExportPDFButton);
        rulerButtonPS = new IGUIConnection.IconBtnPresenter(ruler);

        sectionCut.clickCallback += SectionCut_clickCallback;
        // Create issue and create stamp hand their events to
        // Markers2.CallActionOrShowUnavaliableMessage rather than raising them directly.
        createIssueButton.clickCallback += () => Markers2.CallActionOrShowUnavaliableMessage(OnCreateIssue);
        stampsModeButton.clickCallback += () => Markers2.CallActionOrShowUnavaliableMessage(OnCreateStamp);
        ddImportButton.clickCallback += () => OnImportClicked();
        ddExportButton.clickCallback += () => OnExportClicked();
        ddUpdateBCFButton.clickCallback += HandleBCFUpdateClick;
        // The toolbar and dropdown copies of multi-select, and of reporting below, call the same
        // handler, so subscribers cannot tell which copy was clicked.
        multiSelectButton.clickCallback += () => OnMultiSelectClicked();
        ddMultiSelectButton.clickCallback += () => OnMultiSelectClicked();
        ddDeleteButton.clickCallback += () => OnDeleteClicked();
        ddMetatagButton.clickCallback += () => OnMetatagClicked();

        reportingButton.clickCallback += () => OnReportingClicked();
        ddReportingButton.clickCallback += () => OnReportingClicked();

        ddEditTagsButton.clickCallback += ShowTagsEdit;
        ddManageStampsButton.clickCallback += ShowManageStamps;

        // The code subscribes first and then seeds notClashGroupMode from the current list state,
        // so the gate is correct before the first change notification arrives.
        GUIMarkersList.Instance.OnStateChanged += HandleListStateChanged;
        notClashGroupMode.Value = !GUIMarkersList.Instance.isClashGroupMode;

        // Every ToggleButton under the container collapses the combobox when clicked. The count of
        // 10 is only checked and logged, and setup continues with any count.
        contextMenuButtons = contextMenuContainer.GetComponentsInChildren<ToggleButton>().ToList();
        if (contextMenuButtons.Count != 10)
        {
            Debug.LogError("buttons in issue tracker context menu changed, is it intentional?");
        }

        foreach (var b in contextMenuButtons)
        {
            b.clickCallback += Item_clickCallback;
        }

        combobox.OnExpandedChanged += Combobox_OnExpandedChanged;
    }

    /// <summary>
    /// Expanding or collapsing the dropdown changes its size, so the content fitter is asked to
    /// repaint.
    /// </summary>
    private void Combobox_OnExpandedChanged(bool obj)
    {
        fitter.FireRepaintRequest();
    }

    private void Item_clickCallback()
    {
        combobox.Expanded = false;
    }

    void SectionCut_clickCallback() => Open3dOrIssueAndExecuteCallback(() => FeaturesController.Instance.CurrentState = ScreensEnum.SECTION_CUT);
    /// <summary>
    /// This is public and static so other code can switch to the ruler through the same open-in-3D
    /// path that section cut uses.
    /// </summary>
    public static void OpenRulerIn3D() => Open3dOrIssueAndExecuteCallback(() => FeaturesController.Instance.CurrentState = ScreensEnum.RULER_SCREEN);

    /// <summary>
    /// If the selected issue has a camera, it is opened in 3D with the selected clash id and the
    /// callback is passed along. Otherwise the 3D scene is loaded if needed, and the callback runs
    /// only when the loader reports Loaded, so a load ending in any other state never switches
    /// screens.
    /// </summary>
    static void Open3dOrIssueAndExecuteCallback(Action successCallback)
    {
        MarkerComponent marker = IssueTrackerScreen.markersList.selectedIssue;

        if ((marker != null) && (marker.selectedData.Camera != null))
        {
            Markers2.OpenIn3D(marker, IssueTrackerScreen.markersList.selectedClashId, successCallback);
        }
        else
        {
            Scene3DHelper.LoadTheSceneIfNotLoaded((state) =>
            {
                if (state == SceneLoader.StateEnum.Loaded)
                {
                    successCallback?.Invoke();
                }
            }, true);
        }
    }

    void HandleBCFUpdateClick()
    {
        OnUpdateBCFClicked?.Invoke();
    }

    /// <summary>
    /// Once Start has run, the action runs now. Before that it is queued in delayedUntilStart, so
    /// connections requested from Awake-time callers wait until Start.
    /// </summary>
    private void CallIfStarted(Action act)
    {
        if (started)
        {
            act?.Invoke();
        }
        else
        {
            delayedUntilStart += act;
        }
    }

    private event Action delayedUntilStart;

    private bool started = false;

    /// <summary>
    /// started is set before the queue is invoked, so a CallIfStarted made by a queued action runs
    /// at once instead of being queued again. The queue is then cleared so nothing runs twice.
    /// </summary>
    protected void Start()
    {
        started = true;
        delayedUntilStart?.Invoke();
        delayedUntilStart = null;
    }

    /// <summary>
    /// Each AllTrueProps built here combines the flags listed with it, and the dictionary below
    /// binds one combined flag to each button.
    /// </summary>
    private void InitProps()
    {
        commonButtonsInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> {
             isButtonsStateActive,
             GlobalObservers.isChangeOperationsEnabled,
             notClashGroupMode
        });

        importButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> {
             isButtonsStateActive,
             GlobalObservers.Is_Standalone,
             GlobalObservers.isChangeOperationsEnabled,
             GlobalObservers.isCreateIssueOperationEnabled,
             notClashGroupMode
        });

        exportButtonsInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> {
             isButtonsStateActive,
             GlobalObservers.Is_Standalone,
             notClashGroupMode
        });

        exportPDFButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> {
             isButtonsStateActive,
             isExportPDFCanBeInteractable
        });

        createIssueButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>>
        {
            isButtonsStateActive,
            GlobalObservers.createIssueInteractableFlags
        });

        // This must be built after createIssueButtonInteractableFlags because it contains that
        // object; in the other order the list would hold null.
        createStampButtonInteractableFlags =
            new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, stampButtonInteractableProp, createIssueButtonInteractableFlags });

        editTagsButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> {
             isButtonsStateActive,
             GlobalObservers.isChangeOperationsEnabled,
             GlobalObservers.isLoadedCloudProject,
             GlobalObservers.isEverythingConnected,
             GlobalObservers.isManageIssueTagsAcrossProjectOperationEnabled,
             GlobalObservers.isCreateTagOperationEnabled
        });

        manageStampsButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> {
             isButtonsStateActive,
             GlobalObservers.manageStampsInteractableFlags,
        });

        // VRManager.VRForced is read once here into a fixed property, so only
        // isLoadedProjectHasScene can change section cut's state later.
        var sectionCutInteractable = new AllTrueProps(new List<IGetEventedProperty<bool>> {
            new EventedProperty<bool>(!VRManager.VRForced),
            GlobalObservers.isLoadedProjectHasScene
        });  

        foreach (var item in new Dictionary<IInteractable, IGetEventedProperty<bool>>
        {
            {sectionCut, sectionCutInteractable},
            {createIssueButton, createIssueButtonInteractableFlags},
            {stampsModeButton, createStampButtonInteractableFlags},

            {ddDeleteButton, commonButtonsInteractableFlags},
            {ddMetatagButton, commonButtonsInteractableFlags},
            {multiSelectButton, commonButtonsInteractableFlags},
            {ddMultiSelectButton, commonButtonsInteractableFlags},

            {ddImportButton, importButtonInteractableFlags},
            {ddExportButton, exportButtonsInteractableFlags},
            {ddUpdateBCFButton, exportButtonsInteractableFlags},

            {ddEditTagsButton, editTagsButtonInteractableFlags },
            {reportingButton, GlobalObservers.isLoadedCloudProject },
            {ddReportingButton, GlobalObservers.isLoadedCloudProject },
            {ddManageStampsButton, manageStampsButtonInteractableFlags}
        })
        {
            var btn = item.Key;
            var flags = item.Value;

            // The button takes the current value first and then follows OnChanged, so it is
            // correct both now and after later changes.
            btn.Interactable = flags.Value;

            flags.OnChanged += (state) =>
            {
                btn.Interactable = state;
            };
        }

        // triggers stays null until this call, which ends the setup done in Awake.
        InitHotkeys();
    }

    /// <summary>
    /// Holds the live PDF-export connection so the next refresh can clear it before connecting a
    /// replacement.
    /// </summary>
    IconButtonConnectionWrapper2 currentExport2PdfConnection = null;

    /// <summary>
    /// The connection is wrapped with exportPDFButtonInteractableFlags, so the PDF button also
    /// depends on isButtonsStateActive and isExportPDFCanBeInteractable.
    /// </summary>
    public void RefreshExportToPdfButton(IconButtonConnection connection)
    {
        CallIfStarted(() =>
        {
            currentExport2PdfConnection?.Clear();
            currentExport2PdfConnection = new IconButtonConnectionWrapper2(connection, null, exportPDFButtonInteractableFlags);
            exportPDFButtonPS.Connect(currentExport2PdfConnection);
        });
    }

    IconButtonConnectionWrapper2 currentRulerConnection = null;

    public void RefreshRulerButton(IconButtonConnection connection)
    {
        CallIfStarted(() =>
        {
            currentRulerConnection?.Clear();
            // Unlike the PDF wrapper, the ruler connection gets no extra interactable gate.
            currentRulerConnection = new IconButtonConnectionWrapper2(connection, null, null);
            rulerButtonPS.Connect(currentRulerConnection);
        });
    }

    IGUIConnection.IconBtnPresenter exportPDFButtonPS;
    IGUIConnection.IconBtnPresenter rulerButtonPS;

    AllTrueProps createIssueButtonInteractableFlags;
    AllTrueProps createStampButtonInteractableFlags;
    AllTrueProps exportPDFButtonInteractableFlags;
    AllTrueProps importButtonInteractableFlags;
    AllTrueProps commonButtonsInteractableFlags;
    AllTrueProps exportButtonsInteractableFlags;
    AllTrueProps editTagsButtonInteractableFlags;
    AllTrueProps manageStampsButtonInteractableFlags;

    List<TriggerData> triggers = null;
    /// <summary>
    /// Each trigger pairs a toolbar button with an Input2 configuration, one for create issue and
    /// one for create stamp.
    /// </summary>
    void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        triggers.Add(TriggerData.Generate(createIssueButton, Input2.createIssueConfig));
        triggers.Add(TriggerData.Generate(stampsModeButton, Input2.createStampConfig));
    }

    /// <summary>
    /// Always reports active; which keys do anything is decided in Consume through the trigger
    /// list.
    /// </summary>
    bool IToggleConsumer.IsActive => true;

    void input2.IConsumer.Consume(IReusableData inputData)
    {
        // Incoming input is matched against the two button triggers by Strategy.Consume.
        Strategy.Consume(inputData, triggers);
    }

    void input2.IConsumer.Fill(Input2Log log)
    {
        // Writes a Toolbar header, followed by the trigger descriptions.
        log.Add("Toolbar");
        TriggerData.Fill(log, triggers, true);
    }

    public void ToggleOperationsActive(bool active)
    {
        isButtonsStateActive.Value = active;
    }

    public void ToggleExportPDFButtonInteractable(bool interactable)
    {
        isExportPDFCanBeInteractable.Value = interactable;
    }

    public void RefreshStampButtonInteractable(bool interactable)
    {
        stampButtonInteractableProp.Value = interactable;
    }

    public void ToggleMultiselect(bool state)
    {
        // Both multi-select buttons are set together so the toolbar and dropdown show the same
        // state: true maps to state 1 and false to 0.
        multiSelectButton.CurrentState = state ? 1 : 0;
        ddMultiSelectButton.CurrentState = state ? 1 : 0;
    }

    public void ToggleMetatag(bool state)
    {
        ddMetatagButton.CurrentState = state ? 1 : 0;
    }
    /// <summary>
    /// Like the other Toggle methods, this maps true to CurrentState 1 and false to 0, here for the
    /// BCF update button.
    /// </summary>
    public void ToggleUpdateBFF(bool state)
    {
        ddUpdateBCFButton.CurrentState = state ? 1 : 0;
    }

    public void ToggleExport(bool state)
    {
        ddExportButton.CurrentState = state ? 1 : 0;
    }

    public void ToggleDelete(bool state)
    {
        ddDeleteButton.CurrentState = state ? 1 : 0;
    }

    void HandleListStateChanged(GUIMarkersList.ChangeData change)
    {
        // The flag is read from the list singleton. The new value flows through notClashGroupMode
        // into the delete, metatag, multi-select, import, export and BCF update gates.
        var list = GUIMarkersList.Instance;

        notClashGroupMode.Value = !list.isClashGroupMode;
    }

    NetworkControl net => NetworkControl.Instance;

    /// <summary>
    /// Records a ReportSelected statistic, then opens the Reports page URL built from the loaded
    /// project's id.
    /// </summary>
    void OnReportingClicked()
    {
        Statistics.AddStat(StatActionType.ReportSelected);
        UnityHelpers.OpenURL(Web.GetProjectPageUrl(ProjectHelper.Id(LoadedProject.Instance), Web.ProjectPage.Reports));
    }

    void ShowTagsEdit() => FeaturesController.Instance.CurrentState = ScreensEnum.EDIT_ISSUES_TAGS_SCREEN;

    void ShowManageStamps()
    {
        // The return mode comes from whether the fullscreen sheet is visible at click time:
        // visible gives SHEETS_ISSUE_TRACKER, otherwise SCENE_ISSUE_TRACKER.
        var returnScreen = SheetFullscreenLogic.Instance.IsVisible ?
             ManageStampsUI.ReturnMode.SHEETS_ISSUE_TRACKER : ManageStampsUI.ReturnMode.SCENE_ISSUE_TRACKER;

        ManageStampsLogic.Instance.Open(returnScreen, false);
    }
}
