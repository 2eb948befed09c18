/*
 * Runs the 3D stamps screen. It enters when the features controller switches to STAMPS_3D_SCREEN
 * and exits when it switches to another screen. While active, it holds one IStampMode3D at a time
 * (empty, selection, stamp creation or pasted-texture drawing) and passes gestures, 3D clicks and
 * input consumption to that mode. SetMode is the single point where modes are swapped, so UI
 * visibility, click handlers and camera margins always follow the new mode. Placing a stamp takes
 * a screenshot, creates the issue asynchronously, and then picks the next mode from override
 * hooks, the Ctrl key and the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using input2;
using input2.tools;
using markup;
using aux;
using vim;
using UnityEngine;
using UnityEngine.UI;
using Markers;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class StampsMode3D : IGestureHandler, IToggleConsumer
{
    public static StampsMode3D Instance => LSingleton<StampsMode3D>.Instance;
    //it is easier to debug this way, than just have multiple static properties
    private const ManageStampsUI.ReturnMode mode = ManageStampsUI.ReturnMode.STAMPS_3D;
    private const Markers2.eGoBackToChatModes chatMode = Markers2.eGoBackToChatModes.Stamps3D;

    public IGetEventedProperty<bool> VisibleProp
    {
        get { return isVisible; }
    }

    private IStampMode3D currentMode = new EmptyStamp3DMode();
    private application.logic.ScreensEnum thisScreenEnum = application.logic.ScreensEnum.STAMPS_3D_SCREEN;

    private EventedProperty<bool> isVisible = new EventedProperty<bool>();

    private StampsMode3DUI stampsUI;
    private StampsListUI stampsList;

    private EventedProperty<RectOffsetStruct> cameraConnection;

    private bool sentListModeEventThisLaunch = false;

    private SceneStampPositionningGO bubble = null;

    private SelectStampMode3D.OverrideHooks? overrideHooks = null;

    private ConsumersQueueAll queue;

    /// <summary>
    /// Wires global state changes and the stamps list's events once, and registers this handler
    /// first in the gesture system, ahead of the GUI blockers, so gestures can be routed to the
    /// current mode.
    /// </summary>
    public StampsMode3D()
    {
        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

        stampsUI = Singleton<StampsMode3DUI>.Instance;
        stampsList = stampsUI.list;

        stampsList.OnStampClickedForCreation += List_OnStampClicked;
        stampsList.OnCreateStamp += OpenManageStampsAndCreateNewTemplate;
        stampsList.OnManageStamps += OpenManageStamps;
        stampsList.OnAddDemoStamps += AddDemoStamps;

        stampsList.IsCollapsed.OnChanged += HandleListCollapseChanged;

        stampsUI.gestureSystem.Refresh(new List<IGestureHandler>()
        {
            this,
            stampsUI.guiBlockers,
            stampsUI.guiBlockers5,
            IGUIMessageGestureBlocker.Instance
        });

        cameraConnection = new EventedProperty<RectOffsetStruct>();

        InitHotkeys();
    }

    /// <summary>
    /// The input system treats this consumer as active only while the screen is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => isVisible.Value;

    /// <summary>
    /// Input2 calls IConsumer.Consume on this object, which passes to the queue, whose only
    /// consumer forwards to whichever mode is current at that moment.
    /// </summary>
    private void InitHotkeys()
    {
        queue = new ConsumersQueueAll("Stamp Mode 3d", true);
        queue.Register(GenerateCurrentModeConsumer());
        aux.LSingleton<Input2>.Instance.RegisterMainLogic(this);
    }

    private IToggleConsumer GenerateCurrentModeConsumer()
    {
        return new input2.tools.CutomConsumer(null, ConsumeByCurrentMode, null);
    }

    private void ConsumeByCurrentMode(IReusableData inputData)
    {
        currentMode?.Consume(inputData);
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        stampsUI.Fill(log);
    }

    /// <summary>
    /// Navigation is blocked only while the screen is shown and the current mode disallows it;
    /// after Exit the empty mode is current and visibility is false.
    /// </summary>
    public bool BlocksNavigation()
    {
        return isVisible.Value && !currentMode.IsNavigationAllowed;
    }

    public void Enter()
    {
        // Default open data selects nothing and carries default override hooks, so any hooks from
        // an earlier Enter are replaced.
        Enter(default(SelectStampMode3D.SpecificOpenData));
    }

    /// <summary>
    /// Visibility and screen state are set before the mode is built, so a mode created here already
    /// sees the screen as active; the camera handler is connected after SetMode has computed the
    /// first margins.
    /// </summary>
    public void Enter(SelectStampMode3D.SpecificOpenData data)
    {
        overrideHooks = data.overrideHooks;

        SetThisScreenState();

        SetMode(() => SelectionModeGetter(data));

        CameraArea.ConnectHandlerS(cameraConnection);

        SubscribeOnEnter();

        Statistics.AddStat(StatActionType.THREED_ENTER);
        Singleton<IssueFiltersPanel>.Instance.Toggle3dStampsOnlyFilter(true);
        TogglePresetFiltersActive(true);
        CheckListUsageStatistics();
    }

    /// <summary>
    /// Reverses Enter: hooks are dropped so a later exit or creation cannot fire stale callbacks,
    /// and switching to the empty mode closes the active mode and its 3D click handler before
    /// visibility goes false.
    /// </summary>
    private void Exit()
    {
        overrideHooks = null;

        Unsubscribe();

        CameraArea.DisconnectHandlerS(cameraConnection);

        SetMode(EmptyModeGetter);

        TogglePresetFiltersActive(false);

        isVisible.Value = false;

        Singleton<IssueFiltersPanel>.Instance.Toggle3dStampsOnlyFilter(false);
    }

    private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
        if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
        {
            //these screens are always on top, therefore it will not be registered as screen change, therefore it will result in the same state
            //since we ignore same state, the case will not happen anyway, but just to be safe, we add this case here anyway
            return;
        }
        // Only a change in visibility triggers Enter or Exit. For example, if STAMPS_3D_SCREEN is
        // reported again while visible, nothing happens.
        bool newState = to == thisScreenEnum;
        if (newState != isVisible.Value)
        {
            if (newState)
                Enter();
            else
                Exit();
        }
    }

    /// <summary>
    /// isVisible is set before CurrentState, so if setting CurrentState raises CurrentStateChanged,
    /// ProcessStateChanging sees no change and does not call Enter again.
    /// </summary>
    private void SetThisScreenState()
    {
        isVisible.Value = true;
        Singleton<application.logic.FeaturesController>.Instance.CurrentState = thisScreenEnum;
    }

    /// <summary>
    /// Takes a factory rather than a mode so the old mode is disconnected and closed before the new
    /// one is constructed.
    /// </summary>
    private void SetMode(Func<IStampMode3D> modeCreator)
    {
        Clicks3D.Instance.DisconnectHandler(currentMode.clicks3DHandler);
        currentMode.Close();

        currentMode = modeCreator();
        // Changes to the mode's own margins recompute the camera margins.
        currentMode.marginsProp.OnChanged += HandleMarginsPropChange;

        // Only modes that handle or block 3D clicks are connected; the next SetMode disconnects
        // whatever handler the current mode exposes.
        if (currentMode.IsClick3DHandlerOrBlocker)
            Clicks3D.Instance.ConnectHandler(currentMode.clicks3DHandler);

        stampsList.ToggleVisible(currentMode.IsListVisible);
        stampsUI.bottomToolbar.SetVisibleDropDown(currentMode.IsFiltersVisible);

        stampsUI.gestureSystem.SetActive(currentMode.IsGestureSystemActive);

        if (currentMode.UIShouldBeVisible)
            stampsUI.Open();
        else
            stampsUI.Close();

        // Runs last so the margins use the new mode's values and the list visibility just applied.
        Refresh3DMargins();
    }

    private void HandleListCollapseChanged(bool obj)
    {
        Refresh3DMargins();
    }

    private void HandleMarginsPropChange(RectOffsetStruct rectOffset)
    {
        Refresh3DMargins();
    }

    /// <summary>
    /// The left margin comes only from the list and the other sides come from the mode; the mode's
    /// own left value is ignored. Example: list visible with width 300 and mode margins right 0,
    /// top 40, bottom 60 gives (300, 0, 40, 60); with the list hidden it gives (0, 0, 40, 60).
    /// </summary>
    private void Refresh3DMargins()
    {
        int leftMargin = stampsList.IsVisible.Value ? stampsList.Width : 0;
        var additional = currentMode.marginsProp.Value;
        cameraConnection.Value = new RectOffsetStruct(leftMargin, additional.right, additional.top, additional.bottom);
    }

    /// <summary>
    /// The flag lives on this instance, so the list-mode statistic is sent at most once however
    /// many times the screen is entered.
    /// </summary>
    private void CheckListUsageStatistics()
    {
        if (!sentListModeEventThisLaunch)
        {
            sentListModeEventThisLaunch = true;
            SendUsingListMode();
        }
    }

    private void SendUsingListMode()
    {
        // Any list mode other than COLLAPSED or FULL_GRID is counted as the desktop list.
        StampsListUI.ListMode mode = stampsList.GetCurrentMode();
        StatActionType statType = StatActionType.THREED_LIST_DESKTOP;
        switch (mode)
        {
            case StampsListUI.ListMode.COLLAPSED:
                statType = StatActionType.THREED_LIST_COLLAPSED;
                break;
            case StampsListUI.ListMode.FULL_GRID:
                statType = StatActionType.THREED_LIST_FULLSCREEN;
                break;
        }
        Statistics.AddStat(statType);
    }

    /// <summary>
    /// Presets follow the screen: they are attached and refreshed on Enter and detached and cleared
    /// on Exit.
    /// </summary>
    private void TogglePresetFiltersActive(bool active)
    {
        var presetsDropDown = stampsUI.bottomToolbar.presetsDropDown;
        if (active)
            presetsDropDown.AttachToFiltersAndRefresh();
        else
            presetsDropDown.DetachFromFiltersAndClear();
    }

    private void SubscribeOnEnter()
    {        
        Unsubscribe();
    }

    private void Unsubscribe()
    {        
    }

    /// <summary>
    /// The paste and edit handlers differ only in which Markers2 return call they make; both
    /// restore selection mode before handing the result back to the chat.
    /// </summary>
    private void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData)
    {
        Action<markup.create.ReturnData> onFinish = returnData =>
        {
            SetMode(SelectionModeGetter);
            Markers2.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, Markers2.eGoBackToChatModes.Stamps3D);
        };

        OpenTextureEditWindow(pasteData, inputData, onFinish);
    }

    private void HandleEditTextureInChat(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData)
    {
        Action<markup.create.ReturnData> onFinish = returnData =>
        {
            SetMode(SelectionModeGetter);
            Markers2.CameBackFromEditionTexture(pasteData, inputData, returnData, Markers2.eGoBackToChatModes.Stamps3D);
        };

        OpenTextureEditWindow(pasteData, inputData, onFinish);
    }

    /// <summary>
    /// Switches to the drawing mode first so the 3D UI and handlers match the markup editor, then
    /// opens the editor in edit mode on the pasted texture with cropping enabled. Cancelling
    /// restores selection and reopens the chat of the pasted texture's marker.
    /// </summary>
    private void OpenTextureEditWindow(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, Action<markup.create.ReturnData> onFinish)
    {
        SetMode(() => new DrawPastedTextureMarkupStamp3DMode());

        Action onCancel = () =>
        {
            SetMode(SelectionModeGetter);
            Singleton<Markers2>.Instance.OpenIssueChat(pasteData.marker, inputData, Markers2.eGoBackToChatModes.Stamps3D);
        };

        var editMarkupOpenData = new markup.create.OpenData(markup.create.OpenData.Mode.eEDIT, onFinish, onCancel);
        editMarkupOpenData.SetTexturePart(new issue.TextureInfo(pasteData.texture), cropMode: true);

        LSingleton<MarkupEditor>.Instance.Open(editMarkupOpenData);
    }

    /// <summary>
    /// A stamp picked from the list starts creation that ends on click, not on Ctrl release, and
    /// selects nothing if cancelled.
    /// </summary>
    private void List_OnStampClicked(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
    {
        SetMode(() => NewStampModeGetter(stamp, addToRecent, categoryType, false, null));
    }

    private EmptyStamp3DMode EmptyModeGetter()
    {
        return new EmptyStamp3DMode();
    }

    private SelectStampMode3D SelectionModeGetter()
    {
        return SelectionModeGetter(default(SelectStampMode3D.SpecificOpenData));
    }

    private SelectStampMode3D SelectionModeGetter(MarkerComponent issueToSelect, Markers2.ApplyIssueView? viewOptions)
    {
        SelectStampMode3D.SpecificOpenData specificData = new SelectStampMode3D.SpecificOpenData();
        specificData.SetStampToSelect(issueToSelect, viewOptions);
        return SelectionModeGetter(specificData);
    }

    /// <summary>
    /// Every selection mode is built fresh and gets its own set of event subscriptions here; its
    /// Close is called by the next SetMode.
    /// </summary>
    private SelectStampMode3D SelectionModeGetter(SelectStampMode3D.SpecificOpenData specificData)
    {
        var openData = new SelectStampMode3D.OpenData(stampsUI);
        openData.specificData = specificData;
        var mode = new SelectStampMode3D(openData);
        mode.OnClose += HandleCloseClicked;
        mode.OnRequestOpenProperties += Mode_OnRequestOpenProperties;
        mode.OnRequestOpenMultiselectMode += StampMode_OnRequestOpenMultiselectMode;
        mode.OnEditMarkup += Mode_OnEditMarkup;
        mode.OnAttachClicked += Chat_OnAttachClicked;
        mode.OnCdeAttachClicked += Chat_OnCdeAttachClicked;
        mode.OnTexturePastedInChat += HandleTexturePastedInChat;
        mode.OnEditTextureInChat += HandleEditTextureInChat;
        mode.OnCreateStampTemplate += OpenManageStampsAndCreateNewTemplate;
        mode.OnManage += OpenManageStamps;
        return mode;
    }

    /// <summary>
    /// When multiselect closes, the screen state is set back to this screen, which lets
    /// ProcessStateChanging call Enter again.
    /// </summary>
    private void StampMode_OnRequestOpenMultiselectMode()
    {
        Action onClose = () =>
        {
            Singleton<application.logic.FeaturesController>.Instance.CurrentState = thisScreenEnum;
        };
        LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenMultiselectMode(onClose);
    }

    /// <summary>
    /// The override hook is cleared before it is invoked, so it fires once, and any hooks set
    /// during the callback (for example by a new Enter) are not wiped afterwards. Without a hook,
    /// closing returns to the 3D view if loaded, otherwise to the issue tracker.
    /// </summary>
    private void HandleCloseClicked()
    {
        if (this.overrideHooks?.OnExitClicked is var onExitClicked && onExitClicked != null)
        {
            this.overrideHooks = null;
            onExitClicked();
        }
        else
            LSingleton<ui.screens.SceneScreenLogic>.Instance.Open3dIfLoaded_OrIssueTracker();
    }

    private void Mode_OnRequestOpenProperties()
    {
        Action onClose = () =>
        {
            Singleton<application.logic.FeaturesController>.Instance.CurrentState = thisScreenEnum;
        };
        LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenPropertiesMode(onClose);
    }

    /// <summary>
    /// A null stamp is ignored. Both callbacks re-enter this screen with the stamp selected; only
    /// the chat-close path also asks for the chat to open.
    /// </summary>
    private void Mode_OnEditMarkup(MarkerComponent stampIssue)
    {
        if (stampIssue != null)
        {
            SelectStampMode3D.SpecificOpenData openData = new SelectStampMode3D.SpecificOpenData();
            openData.SetStampToSelect(stampIssue, null);

            Action onMarkupClose = () => LSingleton<StampsMode3D>.Instance.Enter(openData);

            Action onChatClose = () =>
            {
                openData.openChat = true;
                LSingleton<StampsMode3D>.Instance.Enter(openData);
            };

            LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenSceneAndEditIssueMarkup(stampIssue, onChatClose, onMarkupClose, null, false);
        }
    }

    /// <summary>
    /// The positioning bubble is instantiated lazily on first use and shared by every later
    /// creating mode.
    /// </summary>
    private CreatingStamp3DMode NewStampModeGetter(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType, bool finishByCtrlUp, MarkerComponent selectOnCancel)
    {
        IStamp3DCreateUI ui = stampsUI;
        if (bubble == null)
            bubble = MonoBehaviour.Instantiate(ui.stampPrefab);
        CreatingStamp3DMode creatingMode = new CreatingStamp3DMode(stampsUI, bubble, stamp, addToRecent, finishByCtrlUp, selectOnCancel);

        // The lambda captures this creating mode and category so the finish handler knows which
        // stamp was placed and how it was chosen.
        creatingMode.OnCreate += pos => CreatingMode_OnFinish(creatingMode, pos, categoryType);
        creatingMode.OnCancel += CreatingMode_OnCancel;

        return creatingMode;
    }

    /// <summary>
    /// Template, camera transform, helper type and Ctrl state are captured when placement finishes,
    /// before the screenshot callback runs.
    /// </summary>
    private void CreatingMode_OnFinish(CreatingStamp3DMode mode, Vector3 pos, StampCategoryType categoryType)
    {
        stampsList.ClearSelection();

        var stampData = mode.stamp;
        var templateData = stampData.CreateIssueTemplate();

        var camPos = Markers2.RaycastAndGetVimCameraTransform();


        // Recent maps to RECENT, Copy maps to COPY, and any other category to NONE.
        var createdByHelper = Markers2.CreatedByHelper.NONE;
        if (categoryType == StampCategoryType.Recent)
            createdByHelper = Markers2.CreatedByHelper.RECENT;
        else if (categoryType == StampCategoryType.Copy)
            createdByHelper = Markers2.CreatedByHelper.COPY;

        bool ctrlClick = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);

        // Runs once the screenshot of the camera area is ready; the bubble is hidden, the texture
        // is scaled down if too large, and creation runs through the waiting-window queue with a
        // cancel token.
        Action<Texture2D> OnScreenshotReady = async texture =>
        {
            mode.HideBubble();

            LocalTexture textureObj = new LocalTexture(TextureOperations.Scale2FitIfLargerForIssue(texture));
            MarkerComponent stampIssue = null;

            stampIssue = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation(nameof(CreatingMode_OnFinish) + " > " + nameof(CreateStamp), cancelToken =>
            {
                return CreateStamp(cancelToken, pos, templateData, camPos, createdByHelper, textureObj, stampIssue);
            });

            // Only stamps placed with a recent-list entry are added; the Ctrl-repeat path below
            // passes null so a stamp is not added twice.
            if (mode.addToRecent != null)
                LSingleton<Stamps>.Instance.AddToRecent(mode.addToRecent);

            // Override hooks take precedence over the normal flow and are consumed once, as in
            // HandleCloseClicked.
            if (this.overrideHooks?.OnStampCreated is var onCreatedByHooks && onCreatedByHooks != null)
            {
                this.overrideHooks = null;
                onCreatedByHooks();
            }
            else if (stampIssue != null)
            {
                // Without Ctrl, the new stamp is selected with its info open. With Ctrl held,
                // creation starts again with the same stamp, finishing on Ctrl release and
                // selecting the stamp just made if cancelled.
                if (!ctrlClick)
                {
                    var data = new SelectStampMode3D.SpecificOpenData();
                    data.openInfo = true;
                    data.SetStampToSelect(stampIssue, null);
                    SetMode(() => SelectionModeGetter(data));
                }
                else
                    SetMode(() => NewStampModeGetter(stampData, null, categoryType, true, stampIssue));
            }
            else
            {
                // Creation produced no issue, so the mode falls back to plain selection.
                var data = new SelectStampMode3D.SpecificOpenData();
                SetMode(() => SelectionModeGetter(data));
            }
        };

        Singleton<ScreenBaker>.Instance.CreateScreenOfCurrentCameraArea(OnScreenshotReady);
    }

    /// <summary>
    /// If no visual-operations data is returned, no issue is created and the passed-in stampIssue
    /// is returned unchanged (null from the caller). Item1 supplies visual operations and Item2 the
    /// selection names.
    /// </summary>
    private static async Task<MarkerComponent> CreateStamp(CancellationToken cancelToken, Vector3 pos, NN<IssueTemplateData> templateData, vim.Marker.CameraTransform camPos, Markers2.CreatedByHelper createdByHelper, LocalTexture textureObj, MarkerComponent stampIssue)
    {
        var visOpThreadingData = await Markers2.GetCurrentVisualOpsAndSelectionData(cancelToken);
        if (visOpThreadingData != null)
        {
            var createData = new Markers2.IssueCreateData()
            {
                templateDataNN = templateData,
                issueScreenshot = new SnapshotAndPreview(textureObj),
                applyIssueView = false,
                issuePos = pos,
                textureBackground = new issue.TextureInfo(textureObj, issue.BackgroundType.EVVIREL_SCENE_3D_WITH_ISSUE_PIN),
                sceneCameraTransform = camPos,
                createdByHelper = createdByHelper,

                visual_operations = visOpThreadingData.Value.Item1,
                selectionNames = visOpThreadingData.Value.Item2
            };

            stampIssue = await Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, createData);
        }

        return stampIssue;
    }

    /// <summary>
    /// toSelect is the marker given by the creating mode; on the Ctrl-repeat path that is the
    /// previously created stamp, otherwise null.
    /// </summary>
    private void CreatingMode_OnCancel(MarkerComponent toSelect)
    {
        stampsList.ClearSelection();
        SetMode(() => SelectionModeGetter(toSelect, null));
    }

    private void AddDemoStamps()
    {
        StampsHelper.ImportDefaultStampsIntoProject_WithMessage();
    }

    private void OpenManageStamps()
    {
        LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.STAMPS_3D);
    }

    private void OpenManageStampsAndCreateNewTemplate()
    {
        LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.STAMPS_3D, true);
    }

    private void Chat_OnAttachClicked(MarkerAttach clickData)
    {
        GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, Markers2.eGoBackToChatModes.Stamps3D));
    }

    private void Chat_OnCdeAttachClicked(GUIMarkerChat.CdeAttachClick clickData)
    {
        GUIMarkerChat.ShowCdeAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, Markers2.eGoBackToChatModes.Stamps3D));
    }

    /// <summary>
    /// Every gesture below is passed through to the current mode, which after Exit is the empty
    /// mode.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return currentMode.BlockMouseDown(mouse);
    }

    public bool Click(Vector2 mouse)
    {
        return currentMode.Click(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return currentMode.DoubleClick(mouse);
    }

    public bool Press(Vector2 mouse)
    {
        return currentMode.Press(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
        return currentMode.Hover(mouse);
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return currentMode.DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        currentMode.Drag(mouseFrom, delta);
    }

    public void FinishDrag()
    {
        currentMode.FinishDrag();
    }

    public bool Wheel(Vector2 center, float value)
    {
        return currentMode.Wheel(center, value);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return currentMode.ZoomGesture(center, value);
    }
}
