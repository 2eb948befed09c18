/*
 * Runs the 2D stamps screen of the sheet viewer by keeping one IStampMode2D in currentMode and
 * swapping it through SetMode, which closes the old mode, builds the new one and applies its flags
 * to the stamp list, bottom toolbar, offline panel and halftone switch. The constructor picks the
 * first mode from the optional open data, and list and mode events then move between a selection
 * mode and a creating mode. A click in the creating mode requests an async sheet screenshot, and
 * its callback creates the stamp issue and picks the next mode. Gestures and input go to
 * currentMode, and Subscribe in the constructor pairs with Unsubscribe in Exit.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;
using vim;
using static SheetModeBase;
using Vector2 = UnityEngine.Vector2;
using markup;

public class SheetStampsMode : SheetModeBase, IGestureHandler
{
    /// <summary>
    /// These are taken from view.stampsUI in the constructor and kept for the life of the mode;
    /// markupsManager is used only to turn a click into sheet UV coordinates.
    /// </summary>
    private StampsListUI              stampsList;
    private StampsMode2D              stampsUI;
    private StampsMarkupShapeDrawer5  markupsManager;

    /// <summary>
    /// Static, so it outlives each instance: the first SheetStampsMode built in the process sends
    /// the list-mode statistic and later ones skip it.
    /// </summary>
    private static bool sentListModeEventThisLaunch;

    /// <summary>
    /// Each event starts with an empty handler, so the class can raise them without null checks;
    /// SelectionModeGetter forwards the selection mode's own events to these.
    /// </summary>
    public event System.Action<MarkerComponent> OnEditStamp = a => { };
    public event System.Action                  OnCancel    = () => { };
    public event System.Action                  OnNext      = () => { };
    public event System.Action                  OnPrev      = () => { };
    public event System.Action                  OnBack      = () => { };
    public event System.Action                  OnForward   = () => { };
    public event System.Action                  OnGallery   = () => { };

    /// <summary>
    /// Raised by HandleTexturePastedInChat and HandleEditTextureInChat, which pass on the right
    /// panel's chat events to listeners of this mode.
    /// </summary>
    public event System.Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat        = (a, b) => { };
    public event System.Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnEditTextureInChat = (a, b) => { };

    public override bool CanCreateIssueFromThisMode => true;

    public override bool CloseIssueTrackerWhenEnteringThisMode => true;
    public override bool                      Persistent { get { return true; } }
    
    /// <summary>
    /// Starts as an empty mode rather than null, so the first SetMode call has an object to Close.
    /// </summary>
    private IStampMode2D currentMode = new EmptyStampMode();

    const ManageStampsUI.ReturnMode mode = ManageStampsUI.ReturnMode.STAMPS_2D;
    const Markers2.eGoBackToChatModes chatMode = Markers2.eGoBackToChatModes.Stamps2D;

    /// <summary>
    /// Always reports the STAMPS mode type and returns true.
    /// </summary>
    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.STAMPS;
        return true;
    }
    
    /// <summary>
    /// Order matters here: the UI references and offline objects are created before Subscribe
    /// connects them, and stampsUI is opened before any mode is set.
    /// </summary>
    public SheetStampsMode(SheetFullscreenLogic.SharedData shared, SheetOpenData_StampMode specificData) : base(shared)
    {
        _IsGesturesActive.Value = true;

        stampsUI = view.stampsUI;

        stampsList = stampsUI.list;
        
        markupsManager = stampsUI.markupsManager;

        // The offline presenter, its visibility props and the sync-date connection start
        // unconnected; Subscribe wires them to shared state and Unsubscribe disconnects them.
        offlinePS = new UIConnection.VisibilityPresenter(stampsUI.offlinePanel);

        offilneCanBeVisible = new EventedProperty<bool>();
        offlineVisibilityProps = new AllTrueProps();
        dateConnection = new embedded_viewer.DependentUI.LastSyncDateConnection(null);

        stampsUI.Open();

        // Becomes true only when a helper below has already set a selection mode for a 2D stamp;
        // otherwise the default selection mode is set further down.
        bool haveProblemsWithSpecificData = false;
        if (specificData != null && specificData.stampIssue != null)
        {
            MarkerComponent issue = specificData.stampIssue;

            // Priority: pending chat input comes before an attachment to focus, which comes before
            // plain selection of the issue.
            if (specificData.chatInputData != null)
            {
                haveProblemsWithSpecificData = FillChatInput(issue, specificData.chatInputData.Value);
            }
            else if (specificData.attachIdToSelect != null)
            {
                haveProblemsWithSpecificData = ScrollToAttach(issue, specificData.attachIdToSelect);
            }
            else
            {
                haveProblemsWithSpecificData = SelectIssue(issue);
            }
        }

        if (!haveProblemsWithSpecificData)
        {
            SetMode(SelectionModeGetter);
        }

        // Applies the margins once at start; after that the OnChanged subscriptions call the same
        // handler.
        HandleSheetViewportMarginsChanged(false);
        ToggleFiltersActive(true);

        Statistics.AddStat(StatActionType.Stamps2DCount);

        if (!sentListModeEventThisLaunch)
        {
            sentListModeEventThisLaunch = true; // send event only once per launch

            SendUsingListMode();
        }

        Subscribe();
    }

    private void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        OnTexturePastedInChat.Invoke(data, inputData);
    }

    private void HandleEditTextureInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        OnEditTextureInChat.Invoke(data, inputData);
    }

    /// <summary>
    /// Base handling runs first, then the active stamp mode receives the same input.
    /// </summary>
    public override void Consume(input2.IReusableData inputData)
    {
        base.Consume(inputData);

        if (currentMode != null)
        {
            currentMode.Consume(inputData);
        }
    }

    /// <summary>
    /// Maps the list layout to a statistic: COLLAPSED and FULL_GRID have their own actions, and
    /// every other list mode is recorded as the default action.
    /// </summary>
    private void SendUsingListMode()
    {
        var listMode = stampsList.GetCurrentMode();

        var action = StatActionType.Stamps2DList_Default;

        switch (listMode)
        {
            case StampsListUI.ListMode.COLLAPSED:
                action = StatActionType.Stamps2DList_Collapsed;
                break;
            case StampsListUI.ListMode.FULL_GRID:
                action = StatActionType.Stamps2DList_FullGrid;
                break;
        }

        Statistics.AddStat(action);
    }

    /// <summary>
    /// Undoes the constructor: unsubscribe, close the UI, switch to the empty mode so the active
    /// mode's Close runs, then detach the filter presets.
    /// </summary>
    public override void Exit()
    {
        Unsubscribe();

        stampsUI.Close();

        SetMode(EmptyModeGetter);

        ToggleFiltersActive(false);
    }

    /// <summary>
    /// The base class and the stamps UI both receive the same button state.
    /// </summary>
    public override void RefreshNextPrevState(bool nextInteractable, bool prevInteractable)
    {
        base.RefreshNextPrevState(nextInteractable, prevInteractable);

        stampsUI.RefreshNextPrevState(nextInteractable, prevInteractable);
    }

    public override void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip)
    {
        base.RefreshHistoryBackForward(backInteractable, forwardInteractable, backTitle, forwardTitle, backTooltip, forwardTooltip);

        stampsUI.RefreshHistoryBackForward(backInteractable, forwardInteractable, backTitle, forwardTitle, backTooltip, forwardTooltip);
    }
    
    /// <summary>
    /// Attaching on entry and detaching on Exit keeps the presets dropdown tied to the filters only
    /// while this mode is active.
    /// </summary>
    private void ToggleFiltersActive(bool active)
    {
        PresetsDropDown_DirectLink presets = stampsUI.bottomToolbar.presetsDropDown;

        if (active)
        {
            presets.AttachToFiltersAndRefresh();
        } else
        {
            presets.DetachFromFiltersAndClear();
        }
    }
    
    /// <summary>
    /// Every handler added here is removed in Unsubscribe; keep the two lists matched, because a
    /// handler left attached would keep calling into this mode after Exit.
    /// </summary>
    protected override void Subscribe()
    {
        base.Subscribe();

        stampsUI.rightPanel.OnAttachClicked          += Chat_OnAttachClicked;
        stampsUI.rightPanel.OnCdeAttachClicked       += Chat_OnCdeAttachClicked;
        stampsUI.rightPanel.OnTexturePastedInChat    += HandleTexturePastedInChat;
        stampsUI.rightPanel.OnEditTextureInChat      += HandleEditTextureInChat;
        stampsUI.rightPanel.OnMarkupsImageCommentClicked += HandleMarkupsImageCommentClicked;
        
        // Changes in right panel visibility, navigation bar state, or list visibility or collapse
        // all recompute the viewport margins from the values that GetMargins reads.
        stampsUI.rightPanel.IsVisible.OnChanged += HandleSheetViewportMarginsChanged;
        stampsUI.NavigationBarIsActive.OnChanged += HandleSheetViewportMarginsChanged;

        stampsList.IsVisible.OnChanged += HandleSheetViewportMarginsChanged;
        stampsList.IsCollapsed.OnChanged += HandleSheetViewportMarginsChanged;
        stampsList.OnStampClickedForCreation += List_OnStampClicked;
        stampsList.OnCreateStamp             += OpenManageStampsAndCreateNewTemplate;
        stampsList.OnManageStamps            += OpenManageStamps;
        stampsList.OnAddDemoStamps           += AddDemoStamps;

        // The date connection follows shared.offlineSyncDate and its NameProp feeds the offline
        // layout; the visibility props are refreshed from shared.isOffline and offilneCanBeVisible
        // (which SetMode sets from the current mode) and drive the offline panel presenter.
        dateConnection.Connect(shared.offlineSyncDate);
        stampsUI.offlineLayout.Connect(dateConnection.NameProp);
        offlineVisibilityProps.Refresh(shared.isOffline, offilneCanBeVisible);
        offlinePS.Connect(offlineVisibilityProps);
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();

        stampsUI.rightPanel.OnAttachClicked          -= Chat_OnAttachClicked;
        stampsUI.rightPanel.OnCdeAttachClicked       -= Chat_OnCdeAttachClicked;
        stampsUI.rightPanel.OnTexturePastedInChat    -= HandleTexturePastedInChat;
        stampsUI.rightPanel.OnEditTextureInChat      -= HandleEditTextureInChat;
        stampsUI.rightPanel.OnMarkupsImageCommentClicked -= HandleMarkupsImageCommentClicked;

        stampsUI.rightPanel.IsVisible.OnChanged -= HandleSheetViewportMarginsChanged;
        stampsUI.NavigationBarIsActive.OnChanged -= HandleSheetViewportMarginsChanged;

        stampsList.IsVisible.OnChanged -= HandleSheetViewportMarginsChanged;
        stampsList.IsCollapsed.OnChanged -= HandleSheetViewportMarginsChanged;
        stampsList.OnStampClickedForCreation -= List_OnStampClicked;
        stampsList.OnCreateStamp             -= OpenManageStampsAndCreateNewTemplate;
        stampsList.OnManageStamps            -= OpenManageStamps;
        stampsList.OnAddDemoStamps           -= AddDemoStamps;
        
        // Passing null disconnects the offline panel pieces from shared state.
        offlineVisibilityProps.Refresh(null);
        stampsUI.offlineLayout.Connect(null);
        offlinePS.Connect(null);
        dateConnection.Connect(null);
    }

    private void HandleMarkupsImageCommentClicked(MarkerComponent issue, vim.Marker.MarkupsComment cmnt)
    {
        IssueInHistory.Instance.SelectComment(issue, cmnt);
    }

    private EmptyStampMode EmptyModeGetter()
    {
        return new EmptyStampMode();
    }

    /// <summary>
    /// Only a 2D stamp issue switches to selection with that issue; otherwise nothing changes and
    /// false makes the constructor fall back to the default selection mode.
    /// </summary>
    private bool SelectIssue(MarkerComponent stampIssue)
    {
        if (StampsHelper.IsStamp2D(stampIssue.selectedData))
        {
            // SetMode takes a creator, so the new mode is built only after the current one has
            // been closed.
            SetMode(() => SelectionModeGetter(stampIssue));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same check as SelectIssue, but the selection mode also gets the attachment to focus.
    /// </summary>
    private bool ScrollToAttach(MarkerComponent stampIssue, IAttachId attachId)
    {
        if (StampsHelper.IsStamp2D(stampIssue.selectedData))
        {
            SetMode(() =>
            {
                var d = new SelectStampMode.OpenData(shared, stampsUI);
                d.stampIssueToSelect = stampIssue;
                d.attachIdToFocus = attachId;
                return SelectionModeGetter(d);
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same check as SelectIssue, but the selection mode also gets the chat input to fill.
    /// </summary>
    private bool FillChatInput(MarkerComponent stampIssue, ChatMessageController.Data inputData)
    {
        if (StampsHelper.IsStamp2D(stampIssue.selectedData))
        {
            SetMode(() =>
            {
                var d = new SelectStampMode.OpenData(shared, stampsUI);
                d.stampIssueToSelect = stampIssue;
                d.inputData = inputData;
                return SelectionModeGetter(d);
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// All three overloads build an OpenData from shared and stampsUI and pass it to the last
    /// overload, which wires the events.
    /// </summary>
    private SelectStampMode SelectionModeGetter()
    {
        var d = new SelectStampMode.OpenData(shared, stampsUI);
        return SelectionModeGetter(d);
    }

    private SelectStampMode SelectionModeGetter(MarkerComponent issueToSelect)
    {
        var d = new SelectStampMode.OpenData(shared, stampsUI);
        d.stampIssueToSelect = issueToSelect;
        return SelectionModeGetter(d);
    }

    private SelectStampMode SelectionModeGetter(SelectStampMode.OpenData openData)
    {
        SelectStampMode selectMode = new SelectStampMode(openData);
        // The lambdas read this class's events when raised, so handlers added to OnCancel and the
        // others after this mode was built still run; the mode's OnClose is raised here as
        // OnCancel.
        selectMode.OnClose                += () => OnCancel();
        selectMode.OnNext                 += () => OnNext();
        selectMode.OnPrev                 += () => OnPrev();
        selectMode.OnBack                 += () => OnBack();
        selectMode.OnForward              += () => OnForward();
        selectMode.OnGallery              += () => OnGallery();
        selectMode.OnEditMarkup           += Mode_OnEditMarkup;
        selectMode.OnCreateStampTemplate  += OpenManageStampsAndCreateNewTemplate;
        selectMode.OnManage               += OpenManageStamps;
        return selectMode;
    }

    private void Mode_OnEditMarkup(MarkerComponent stampIssue)
    {
        OnEditStamp(stampIssue);
    }

    /// <summary>
    /// Ignored while there is no sheet view or the compare sheet is still loading; the current mode
    /// stays active in that case.
    /// </summary>
    private void List_OnStampClicked(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
    {
        var sheetView = view.GetView();
        if (sheetView != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => NewStampModeGetter(sheetView, stamp, addToRecent, categoryType, false, null));
        }
    }

    /// <summary>
    /// closeOnCtrlUp and selectOnCancel go straight to CreatingStampMode: a list click passes false
    /// and null, while a ctrl-click chain passes true and the issue just created. The category is
    /// captured for the click handler so the new issue records how it was made.
    /// </summary>
    private CreatingStampMode NewStampModeGetter(ISheetView sheetview, IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType, bool closeOnCtrlUp, MarkerComponent selectOnCancel) 
    {
        CreatingStampMode creatingMode = new CreatingStampMode(shared, sheetview, stampsUI, stamp, addToRecent, closeOnCtrlUp, selectOnCancel);
        creatingMode.OnClick  += (mouse) => CreatingMode_OnClick(creatingMode, mouse, categoryType);
        creatingMode.OnCancel += (issue) => CreatingMode_OnCancel(issue);
        return creatingMode;
    }

    /// <summary>
    /// Clears the list highlight and checks state first; if any check fails, control falls through
    /// to a plain selection mode at the end.
    /// </summary>
    private void CreatingMode_OnClick(CreatingStampMode mode, Vector2 mouse, StampCategoryType categoryType)
    {
        stampsList.ClearSelection();
        
        ISheetView sheetView = shared.view.GetView();
        // The sheet path also serves as the uuid for the screenshot, so an empty path stops
        // creation.
        string uuid = sheetView != null ? sheetView.SheetPath : null;
        if (sheetDocument != null && sheetView != null && !string.IsNullOrEmpty(uuid) && !shared.CompareSheetLoadNotFinished.Value)
        {
            IStampDataForCreation stampData = mode.stamp;
            
            // The click becomes sheet UV, the sheet marker data is looked up for the current
            // revision at that point, and the template is sized with settings.StampSize.
            Vector2 clickUV = markupsManager.TransformPointToSheetUV(mouse);
            SheetMarkerData         sheetData = SheetsHelper.GetSheetData(sheetDocument, SheetsHelper.GetReivisionVimData(shared.sheetData), clickUV);
            NN<IssueTemplateData>   templateData            = mode.stamp.CreateIssueTemplate(settings.StampSize);
            MarkupHelper.IIssuePinUpdateData  pinData       = templateData.nn.pinData;

            // Only templates with pin data are handled; without it an error is logged and the
            // method falls through to the selection mode.
            if (pinData != null)
            {
                Markers2.CreatedByHelper createdBy = Markers2.CreatedByHelper.NONE;
                    
                // Recent and Copy categories are recorded on the issue; every other category stays
                // NONE.
                if (categoryType == StampCategoryType.Recent)
                {
                    createdBy = Markers2.CreatedByHelper.RECENT;
                }
                else if (categoryType == StampCategoryType.Copy)
                {
                    createdBy = Markers2.CreatedByHelper.COPY;
                }

                // Ctrl is read now, at click time, because the callback below runs only after the
                // screenshot is ready, and the key may have been released by then.
                bool ctrlClick = Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
                // Runs when the screenshot is done. The sheet view is read again at that point,
                // and creation is queued through WindowWaitingForOperationsEnd and awaited there.
                Action<SnapshotAndPreview> dataProcessedCallback = async (snapshot) =>
                {
                    ISheetView currentSheetView = shared.view.GetView();

                    var compareData = shared.GetCompareData();
                    Markers2.IssueCreateData creationData = new Markers2.IssueCreateData
                    {
                        templateDataNN     = templateData,
                        issueScreenshot    = snapshot,
                        applyIssueView     = false,
                        sheetData          = sheetData,
                        compareData        = compareData,
                        createdByHelper    = createdBy
                    };
                    MarkerComponent stampIssue = await WindowWaitingForOperationsEnd.EnqueueThreadingOperation(nameof(CreatingMode_OnClick) + " > " + nameof(Markers2.UserFinishedMarkerCreation),
                        (cancelToken) => Markers2.Instance.UserFinishedMarkerCreation(cancelToken, creationData));

                    if (stampIssue != null)
                    {
                        // With Ctrl held and a sheet still open, another creating mode starts for
                        // the same stamp, with a null recent entry so the next click does not add
                        // it to recent again, closeOnCtrlUp set to true, and the new issue to
                        // select on cancel; otherwise the new issue is selected with its info
                        // open.
                        if (currentSheetView != null && ctrlClick)
                        {
                            SetMode(() => NewStampModeGetter(currentSheetView, stampData, null, categoryType, true, stampIssue));
                        }
                        else
                        {
                            var d = new SelectStampMode.OpenData(shared, stampsUI);
                            d.stampIssueToSelect = stampIssue;
                            d.openInfo = true;
                            SetMode(() =>
                            {
                                return SelectionModeGetter(d);
                            });
                        }
                    }
                    else
                    {
                        // No issue was created: return to selection with nothing preselected.
                        var d = new SelectStampMode.OpenData(shared, stampsUI);
                        SetMode(() =>
                        {
                            return SelectionModeGetter(d);
                        });
                    }
                };

                // The screenshot parameters depend on whether the pin is visible and on the sheet
                // extents; the request is asynchronous, so the lines after it run before the issue
                // exists.
                bool isVisibleInScreenshot = pinData.IsPin2dVisible;
                VectorDocumentProcessor.SheetScreenshotParams sheetScreenshotParams = StampsHelper.GetScreenshotParams(sheetData, stampData, settings.StampSize, isVisibleInScreenshot, sheetView.SheetExtents);
                VectorDocumentProcessor.Instance.AsyncCreateScreenshot(sheetDocument, uuid, sheetScreenshotParams, dataProcessedCallback);
                
                // The stamp is added to recent right away, without waiting for creation to
                // succeed.
                if (mode.addToRecent != null)
                {
                    Stamps.Instance.AddToRecent(mode.addToRecent);
                }

                // Returning here leaves the creating mode active until the callback switches mode.
                return;
            }
            Debug.LogError("not supported");
        }

        SetMode(SelectionModeGetter);
    }

    /// <summary>
    /// Clears the list highlight and returns to selection, preselecting the issue passed in by the
    /// creating mode.
    /// </summary>
    private void CreatingMode_OnCancel(MarkerComponent toSelect)
    {
        stampsList.ClearSelection();

        SetMode(() => SelectionModeGetter(toSelect));
    }
    
    /// <summary>
    /// Passed on to the active mode.
    /// </summary>
    public override void SetImageRect(Rect rect)
    {
        currentMode.SetImageRect(rect);
    }

    public override Rect GetFitRect()
    {
        return UnityHelpers.GetScreenWithMarginsApplied(GetMargins());
    }

    /// <summary>
    /// The top margin is a fixed 81, plus 48 when the navigation bar is active; the left margin is
    /// the list width when the list is visible; the right margin is 256 when the right panel is
    /// visible; the bottom margin is the main toolbar height. For example, with the nav bar on, the
    /// list visible at width 300 and the panel shown, the result is RectOffset(300, 256, 129,
    /// bottom).
    /// </summary>
    public override RectOffset GetMargins()
    {
        int bottomMargins = MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
        int navBarMargins = stampsUI.NavigationBarIsActive.Value ? 48 : 0;
        int leftMargins = stampsUI.list.IsVisible.Value ? stampsUI.list.Width : 0;
        int rightMargins = stampsUI.rightPanel.Visible ? 256 : 0;
        return new RectOffset(leftMargins, rightMargins, 81 + navBarMargins, bottomMargins);
    }

    /// <summary>
    /// Returns a new list on each call, with this mode first and then the two blockers from
    /// stampsUI.
    /// </summary>
    public override List<IGestureHandler> GetGestureHandlers()
    {
        return new List<IGestureHandler>
        {
            this,
            stampsUI.guiBlockers5,
            stampsUI.guiBlockers
        };
    }
    
    /// <summary>
    /// Closes the active mode before calling the creator, so the old mode is torn down before the
    /// new one is built; the list, filters dropdown, halftone button, offline visibility and
    /// halftone flag then follow the new mode's properties.
    /// </summary>
    private void SetMode(Func<IStampMode2D> modeCreator)
    {
        currentMode.Close();
        currentMode = modeCreator();

        stampsList.ToggleVisible(currentMode.IsListVisible);

        stampsUI.bottomToolbar.SetVisibleDropDown(currentMode.IsFiltersVisible);
        stampsUI.bottomToolbar.SetVisibleHalftone(currentMode.IsHalftoneAllowed);

        offilneCanBeVisible.Value = currentMode.IsOfflineCanBeVisible;

        _IsHalftoneAllowed.Value = currentMode.IsHalftoneAllowed;
    }

    private void AddDemoStamps()
    {
        StampsHelper.ImportDefaultStampsIntoProject_WithMessage();
    }

    private void OpenManageStamps()
    {
        ManageStampsLogic manageStamps = ManageStampsLogic.Instance;
        manageStamps.Open(ManageStampsUI.ReturnMode.STAMPS_2D);
    }

    /// <summary>
    /// Same as OpenManageStamps, but the extra true is passed when a new template is wanted.
    /// </summary>
    private void OpenManageStampsAndCreateNewTemplate()
    {
        ManageStampsLogic manageStamps = ManageStampsLogic.Instance;
        manageStamps.Open(ManageStampsUI.ReturnMode.STAMPS_2D, true);
    }

    /// <summary>
    /// Attachment clicks pass a chat state built with chatMode, the Stamps2D return mode.
    /// </summary>
    private void Chat_OnAttachClicked(MarkerAttach clickData)
    {
        GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, chatMode));
    }

    private void Chat_OnCdeAttachClicked(GUIMarkerChat.CdeAttachClick clickData)
    {
        GUIMarkerChat.ShowCdeAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, chatMode));
    }

	/// <summary>
	/// This method and the gesture methods below all go to currentMode, so input behaviour changes
	/// whenever SetMode swaps the mode.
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

    /// <summary>
    /// The constructor creates these offline-panel objects, and they are connected only between
    /// Subscribe and Unsubscribe.
    /// </summary>
    private UIConnection.VisibilityPresenter offlinePS;
    private embedded_viewer.DependentUI.LastSyncDateConnection dateConnection;

    private AllTrueProps offlineVisibilityProps;
    private EventedProperty<bool> offilneCanBeVisible;
}
