/*
 * Runs the scene screen as a set of interchangeable modes, with exactly one mode current at a
 * time. Every switch goes through ChangeCurrentMode, which closes the old mode and builds the new
 * one from a getter delegate. It then rewires the 3D click handler, the camera offset link and the
 * bottom toolbar, and calls FinishInit last. Entry points and mode event handlers mostly choose a
 * getter plus the closures to run on done, cancel or back, so control passes from mode to mode
 * through those closures. When the screen state moves away, the kind of mode is remembered and the
 * minimized mode takes over; returning reopens the 3D panels or the issue tracker to match.
 * Opening 3D falls back to the issue tracker when no scene is loaded.
 */
using amazon.lib;
using application.logic;
using aux;
using input2;
using input2.tools;
using issue;
using JetBrains.Annotations;
using Newtonsoft.Json;
using section;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using SelectStampMode3D = Markers.SelectStampMode3D;

namespace ui.screens {
    using Marker = vim.Marker;
    /// <summary>
    /// Visibility, navigation permission, hotkeys and toolbar content are all read from
    /// currentMode. The constructor installs the minimized mode before hooking any events, so
    /// currentMode is set from then on.
    /// </summary>
    public class SceneScreenLogic : IToggleConsumer, IConsumer {
        public static SceneScreenLogic Instance => LSingleton<SceneScreenLogic>.Instance;
        /// <summary>
        /// False while no mode is installed; otherwise the current mode decides whether the screen
        /// counts as shown.
        /// </summary>
        public bool IsVisible { get { return currentMode != null && currentMode.IsVisible; } }

        /// <summary>
        /// Written to FeaturesController whenever a visible mode is installed, and compared against
        /// in ProcessStateChanging to decide show versus hide.
        /// </summary>
        const ScreensEnum THIS_STATE = ScreensEnum.SCENE_SCREEN;

        /// <summary>
        /// Shared with every mode that takes a context, so modes reach the same view and toolbar
        /// connection as this class.
        /// </summary>
        Context context;

        SceneScreen view { get { return context.view; } }
        IMode currentMode;
        /// <summary>
        /// Raised for the duration of ChangeCurrentMode so that a switch started from inside
        /// another switch, for example from a mode's Close or constructor, can be detected and
        /// logged.
        /// </summary>
        bool IsChangingState;
        /// <summary>
        /// Kind of mode that was current when the screen was last hidden; ProcessStateChanging uses
        /// it to pick what to reopen.
        /// </summary>
        enum ReturnState {
            STATE_3D,
            ISSUE_TRACKER,
            OTHER
        }
        ReturnState lastState = ReturnState.OTHER;

        /// <summary>
        /// Stable property handed to CameraArea; the link below feeds it from whichever mode is
        /// current. CameraArea therefore stays registered across mode switches and only toggles on
        /// visibility changes. The link starts with zero offsets.
        /// </summary>
        EventedProperty<RectOffsetStruct> cameraConnection;
        LinkedProps<RectOffsetStruct> cameraConnectionLink;
        /// <summary>
        /// Shared with modes through the context; its view3D block is rebuilt by
        /// UpdateBottomToolbarVisibility after each switch and on the mode's toolbar flags
        /// changing.
        /// </summary>
        MainBottomToolbar.Connection toolbarConnection;

        /// <summary>
        /// Created in InitHotkeys; stays null until the constructor reaches that call, which is why
        /// Consume checks it.
        /// </summary>
        ConsumersQueueAll queue;

        public SceneScreenLogic() {
            toolbarConnection = new MainBottomToolbar.Connection();
            cameraConnection = new EventedProperty<RectOffsetStruct>();
            // Initial source is null, so the camera connection holds the zero offset until
            // ChangeCurrentMode links it to the first mode's cameraConnection.
            cameraConnectionLink = new LinkedProps<RectOffsetStruct>(null, cameraConnection, new RectOffsetStruct(0, 0, 0, 0));


            // The context must be filled before the first mode is built, because the minimized
            // mode is constructed with it.
            context = new Context();
            context.view = Singleton<SceneScreen>.Instance;
            context.toolbarConnection = toolbarConnection;

            // The first mode is installed before any event subscription, so handlers that read
            // currentMode always find one.
            ChangeCurrentMode(MinimizedMode_Getter);
            // The bottom toolbar's viewpoint button works the same way in every mode: it records a
            // statistic and creates the viewpoint without a mode switch.
            toolbarConnection.OnCreateViewpoint += () => {
                Statistics.AddStat(StatActionType.BEGINVIEWPOINTWITHTRACKERHIDDEN, "initiator", "bottom_toolbar");
                DocumentHelper.CreateNewViewpoint();
            };
            Singleton<ProjectManager>.Instance.Prj4_ChangedViewerScene += HandleChangedViewerScene;
            InitBlockers();

            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            InitHotkeys();

            // Drives per-frame work: each view update ticks whichever mode is current.
            view.OnUpdate += View_OnUpdate;
        }

        public bool IsAllowsNavigation() {
            return currentMode.IsAllowsNavigation();
        }

        #region basic mode switching
        void View_OnUpdate() {
            currentMode?.Tick();
        }

        public void OpenViewpoints() {
            // Same path as any 3D opening: if no scene is loaded, the issue tracker opens instead
            // and the viewpoints flag is dropped.
            var openData = new ModePanles3D.OpenData() { openOrExpandViewpoints = true };
            OpenPanels3D_OrIT(openData);
        }

        public void OpenCameraShare() {
            LSingleton<Panels3D>.Instance.OpenCameraShareWindow();
        }

        public bool IsOpenedWithScreenshot() {
            // True only when the screen is shown and the large marker preview is visible at the
            // same time.
            return IsVisible && view.markerLargePreview.Visible;
        }

        public void OpenWithIssueTracker() {
            OpenIssueTrackerOrRefreshIt();
        }

        /// <summary>
        /// Stamp and issue creation from the selection inspector share one flow and differ only in
        /// the operation label and the creator that receives the restore callback.
        /// </summary>
        void Mode_OnCreateStampFromSI(HelperV5.IPostSelectionCountStrategy strategy) {
            CreateIssueOrStampFromSI_WithBlockUI(
                "ceate stamp from SI",
                strategy,
                CreateStampFromSI
            );
        }
        void Mode_OnCreateIssueFromSI(HelperV5.IPostSelectionCountStrategy strategy) {
            CreateIssueOrStampFromSI_WithBlockUI(
                "ceate issue from SI",
                strategy,
                CreateIssueFromSI
            );
        }

        #region create from SI
        /// <summary>
        /// The same restore callback ends the stamp mode whether the user exits or finishes a
        /// stamp. Either way, the 3D panels come back with the earlier selection restored.
        /// </summary>
        void CreateStampFromSI(Action restore) {
            Scene3DHelper.LoadSceneAndOpenStamps3D(new SelectStampMode3D.SpecificOpenData() {
                overrideHooks = new SelectStampMode3D.OverrideHooks() {
                    OnExitClicked = restore,
                    OnStampCreated = restore,
                },
            });
        }
        /// <summary>
        /// Restore serves both as the mode to open on done and as the cancel handler, so both
        /// outcomes return to the 3D panels with the earlier selection. No finish handler runs.
        /// </summary>
        void CreateIssueFromSI(Action restore) {
            CreateNewIssue(false,
                overrideOpenModeOnDone: restore,
                finishHandler: null,
                overrideCancelHandler: restore,
                externalTexture: null);
        }
        /// <summary>
        /// If the strategy reports too many custom post-selected items, only a warning appears.
        /// Otherwise the strategy supplies a selection to restore later, a selection to apply now,
        /// and the items that differ. Both selections must wrap to non-null values or the method
        /// stops silently. The current selection is set under a blocking UI, and only an OK result
        /// opens the creator. The creator receives a callback that later restores the earlier
        /// selection.
        /// </summary>
        async void CreateIssueOrStampFromSI_WithBlockUI(
            string opText,
            HelperV5.IPostSelectionCountStrategy strategy,
            Action<Action> CreateWithRestore
            ) {
            if (strategy.IsTooManyCustomPostSelected()) {
                MessageBoxPopup.Instance.ShowWarning(UserText.SelectionInspector_LargeCustomSelectionMsg);
            } else {
                // smartSelectionP is kept for restoring after creation; smartSelection is applied
                // now so the new issue or stamp captures it.
                strategy.GetPostSelectionStrategyDiff(out SceneBuilder.SmartSelection smartSelectionP, out SceneBuilder.SmartSelection smartSelection, out List<ralveto.Project.Props5.EntityID> diffItems);
                var selectionP = GeneralHelper.CreateNN(smartSelectionP);
                var selection = GeneralHelper.CreateNN(smartSelection);
                if (selectionP != null && selection != null) {
                    // Awaited so the creation mode opens only after the selection is applied in
                    // the tree model.
                    var setSelResult = await HelperV5.SetSelection_WithBlockUI(opText, selection.Value);
                    if (setSelResult == SceneBuilder.TreeModelResult.OK) {
                        // Captures strategy, the saved selection and the diff items, so the
                        // restore runs when the creation mode ends rather than now.
                        Action WithNavAndClickActionsSetup = () => {
                            OpenPanels3dAndRestoreSelectionAndPostSelection_WithBlockUI(strategy, selectionP.Value, diffItems);
                        };
                        CreateWithRestore?.Invoke(WithNavAndClickActionsSetup);
                    } else {
                        // Any non-OK result only logs; the current mode stays as it is.
                        Debug.LogWarning("set selection on create issue from si:" + setSelResult);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the selection and post-selection first, then reopens the 3D panels. The
        /// selection inspector's scroll position is passed along only when the strategy recorded
        /// one, so the inspector lands where the user left it.
        /// </summary>
        async void OpenPanels3dAndRestoreSelectionAndPostSelection_WithBlockUI(HelperV5.IPostSelectionCountStrategy strategy, NN<SceneBuilder.SmartSelection> selection, List<ralveto.Project.Props5.EntityID> diffItems) {
            await strategy.RestoreSelectionAndPostSelection_WithBlockUI(selection, diffItems);
            var openData = new ModePanles3D.OpenData() { };
            if (strategy.SelectionInspectorScrollPos != null) {
                openData.selectionInspectorParams = new SelectionInspector.Params { ScrollPos = strategy.SelectionInspectorScrollPos.Value };
            }
            OpenPanels3D_OrIT(openData);
        }
        #endregion create from SI

        public void CreateNewIssue() {
            // With no callbacks, finishing goes to the issue tracker in markup mode and cancelling
            // goes to 3D or the tracker. No issue view is applied and no external texture is used.
            CreateNewIssue(false, null, null, null, null);
        }
        public void CreateNewIssue(bool applyIssueView, Action overrideOpenModeOnDone, Action finishHandler, Action overrideCancelHandler, TextureInfo? externalTexture) {
            // The getter is deferred as a lambda, so the new mode is constructed only after the
            // previous mode has been closed.
            ChangeCurrentMode(() => ModeCreateIssue_Getter(applyIssueView, overrideOpenModeOnDone, finishHandler, overrideCancelHandler, externalTexture));
        }

        public void OpenEditIssue3d(MarkerComponent nn) {
            ChangeCurrentMode(() => ModeEditIssue3D_Getter(nn));
        }

        public void OpenSceneAndEditIssueMarkup(MarkerComponent issue, Action handleFinish, Action handleCancel, ImageGestureHandler.ImgProps screenshotProps, bool openEditPosition) {
            // A null issue does nothing, and the current mode stays.
            if (issue == null) { return; }

            var input = new ModeEditIssueMarkup.Input();
            // Recorded while the previous mode is still showing, so the markup mode knows whether
            // the tracker was open before it took over.
            input.issueTrackerWasOpen = issueTracker.Visible;
            input.marker = issue.data;
            input.isHistoryMode = issue.IsInHistoryMode();
            input.issuePos = issue.issuePos;
            input.openEditPosition = openEditPosition;
            input.selectedIssueData = issue.selectedData;
            input.lastSelectedComment = issue.selectedComment;
            input.selectedMarkups = issue.selectedMarkups;
            input.screenshotProps = screenshotProps;

            ChangeCurrentMode(() => ModeEditIssueMarkup_Getter(issue, input, handleFinish, handleCancel));
        }

        /// <summary>
        /// Non-null gesture blockers of both toolbars are added to the view's runtime blocker list;
        /// null entries are logged and skipped rather than added.
        /// </summary>
        void InitBlockers() {
            foreach (var blocker in Singleton<SuperTopToolbar>.Instance.gestureBlockers) {
                if (blocker != null) {
                    view.guiGestureBlocker.runtimeblockContainers.Add(blocker);
                }
                else {
                    Debug.LogError("one of supertop toolbar blockers is null");
                }
            }

            foreach (var blocker in Singleton<MainBottomToolbar>.Instance.gestureBlockers) {
                if (blocker != null) {
                    view.guiGestureBlocker.runtimeblockContainers.Add(blocker);
                }
                else {
                    Debug.LogError("one of MainBottomToolbar toolbar blockers is null");
                }
            }
        }

        void SetThisState() {
            Singleton<FeaturesController>.Instance.CurrentState = THIS_STATE;
        }

        #region toolbar modes
        ModeMinimized MinimizedMode_Getter() {
            // A fresh minimized mode is built on every switch; none is reused.
            return new ModeMinimized(context);
        }

        void OpenIssueTrackerOrRefreshIt() {
            // An issue tracker mode that is already current is refreshed in place, so it is not
            // closed and rebuilt.
            if (currentMode is SceneIssueTrackerMode) {
                (currentMode as SceneIssueTrackerMode).Refresh();
            } else {
                ChangeCurrentMode(SceneIssueTrackerMode_Getter);
            }
        }

        /// <summary>
        /// Stamps started from the tracker try to preselect the tracker's selected issue.
        /// Multiselect opened from here has no back action, so closing it returns to the tracker.
        /// </summary>
        SceneIssueTrackerMode SceneIssueTrackerMode_Getter() {
            var mode = new SceneIssueTrackerMode(context);
            mode.OnCloseIssueTracker += Mode_OnCloseIssueTracker;
            mode.OnCreateIssue += Mode_OnCreateIssue;
            mode.OnCreateStamp += () => HandleEnterStampMode(true);
            mode.OnEditIssue3D += Mode_OnEditIssue3D;
            mode.OnEditIssueSection += EditSectionCube_clickCallback;
            mode.OnEditIssueMarkup += HandleOnEditMarkup;
            mode.OnTexturePastedInChat += HandleTexturePastedInChat;
            mode.OnAttachTextureEdit += HandleAttachTextureEdit;
            mode.OnRequestOpenProperties += OpenPropertiesRequested;
            mode.OnRequestOpenMultiselectMode += () => {
                OpenMultiselectMode(null);
            };
            return mode;
        }

        void HandleOnEditMarkup(MarkerComponent issue, ImageGestureHandler.ImgProps screenshotProps) {
            // Both handlers are null, so finishing and cancelling the markup edit each fall back
            // to the issue tracker. The edit position is not opened.
            Action handleFinish = null, handleCancel = null;
            OpenSceneAndEditIssueMarkup(issue, handleFinish, handleCancel, screenshotProps, false);
        }

        void EditSectionCube_clickCallback(MarkerComponent issueComp) {
            // The section editor is opened only when the component wraps to a non-null value;
            // otherwise nothing happens.
            var issue = GeneralHelper.CreateNN(issueComp);
            if (issue != null) {
                LSingleton<Manager>.Instance.OpenForIssueEdit(issue.Value);
            }
        }

        void Mode_OnEditIssue3D(MarkerComponent obj) {
            OpenEditIssue3d(obj);
        }

        /// <summary>
        /// When asked, preselects the stamp for the tracker's selected issue and applies that
        /// issue's view by lock and camera immediately rather than by flying.
        /// </summary>
        void HandleEnterStampMode(bool trySelectCurrentIssue) {
            var specialParams = new SelectStampMode3D.SpecificOpenData();
            if (trySelectCurrentIssue) {
                specialParams.SetStampToSelect(
                    markersList.selectedIssue,
                    Markers2.ApplyIssueView.ViewByLockAndCameraImmediately()
                );
            }
            Scene3DHelper.LoadSceneAndOpenStamps3D(specialParams);
        }

        void Mode_OnCreateIssue() {
            CreateNewIssue();
        }

        void Mode_OnCloseIssueTracker() {
            // Closing the tracker goes to the 3D panels when a scene is loaded; without a scene,
            // the tracker is opened or refreshed again.
            Open3dIfLoaded_OrIssueTracker();
        }

        /// <summary>
        /// Attaching and pasting differ only in the flag, which picks the done handler when the
        /// texture editing mode is built.
        /// </summary>
        void HandleAttachTextureEdit(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData) {
            OpenTextureEdit(pasteData, inputData, false);
        }
        void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData) {
            OpenTextureEdit(pasteData, inputData, true);
        }

        /// <summary>
        /// Returns true when the 3D panels opened with the clash test and number, and false when no
        /// scene was loaded and the tracker opened instead.
        /// </summary>
        public bool Open3DIfLoadedAndClashDetection_OrIssueTracker(System.Guid clashTestGuid, long clashNumber) {
            var openData = new ModePanles3D.OpenData() {
                ClashTestGuid = clashTestGuid,
                ClashNumber = clashNumber
            };
            return OpenPanels3D_OrIT(openData);
        }
        public bool Open3dIfLoaded_OrIssueTracker() {
            var openData = new ModePanles3D.OpenData();
            return OpenPanels3D_OrIT(openData);
        }

        /// <summary>
        /// Every 3D panel entry point funnels through here, which makes the no-scene fallback apply
        /// to all of them.
        /// </summary>
        public bool OpenPanels3D_OrIT(ModePanles3D.OpenData openData) {
            return OpenModeOrIssueTrackerIfNoSceneLoaded(() => ModePanles3D_Getter(openData));
        }

        /// <summary>
        /// Multiselect opened from the 3D panels gets a back action that reopens them with the same
        /// open data. Options such as the clash test or find-items flags are therefore applied
        /// again on return.
        /// </summary>
        ModePanles3D ModePanles3D_Getter(ModePanles3D.OpenData openData) {
            var m3d = new ModePanles3D(context, openData);
            m3d.OnCreateIssue += CreateNewIssue;
            m3d.OnCreateIssueFromSI += Mode_OnCreateIssueFromSI;
            m3d.OnCreateStampFromSI += Mode_OnCreateStampFromSI;
            m3d.OnStampsClick += () => HandleEnterStampMode(false);
            m3d.OnRequestOpenMultiselectMode += () => {
                Panels3D_OnRequestOpenMultiselectMode(openData);
            };
            return m3d;
        }

        #region ModePanles3D

        void Panels3D_OnRequestOpenMultiselectMode(ModePanles3D.OpenData data) {
            Action openPanels3dMode = () => {
                OpenPanels3D_OrIT(data);
            };
            OpenMultiselectMode(openPanels3dMode);
        }
        #endregion /ModePanles3D
        #region Edit Pasted Texture
        void SetEditTextureMode(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, bool editingPastedTexture) {
            ChangeCurrentMode(() => EditTextureMode_Getter(pasteData, inputData, editingPastedTexture));
        }
        void OpenTextureEdit(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, bool editingPastedTexture) {
            // Nothing happens unless the tracker is visible, an issue is selected in the markers
            // list and the pasted data carries a texture.
            if (issueTracker.Visible && markersList.selectedIssue != null && pasteData.texture != null) {
                SetEditTextureMode(pasteData, inputData, editingPastedTexture);
            }
        }

        void EditTextureMode(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, bool editingPastedTexture) {
            ChangeCurrentMode(() => EditTextureMode_Getter(pasteData, inputData, editingPastedTexture));
        }

        /// <summary>
        /// The done handler is chosen once, at construction, from the flag. Cancel always reopens
        /// the issue chat for the pasted data's marker.
        /// </summary>
        ModeEditTexture EditTextureMode_Getter(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, bool editingPastedTexture) {
            var mode = new ModeEditTexture(context, pasteData);
            if (editingPastedTexture) {
                mode.OnDone += (data) => PastedTextureEditDone(pasteData, inputData, data);
            } else {
                mode.OnDone += (data) => AttachTextureEditDone(pasteData, inputData, data);
            }
            mode.OnCancel += () => PastedTextureEditCancel(pasteData, inputData);
            return mode;
        }

        void PastedTextureEditDone(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, markup.create.ReturnData returnData) {
            // Pasted and attached texture edits both return to the chat in issue tracker mode and
            // differ only in the Markers2 call that consumes the result.
            Markers2.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, Markers2.eGoBackToChatModes.IssueTracker);
        }

        void AttachTextureEditDone(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, markup.create.ReturnData returnData) {
            Markers2.CameBackFromEditionTexture(pasteData, inputData, returnData, Markers2.eGoBackToChatModes.IssueTracker);
        }

        void PastedTextureEditCancel(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData) {
            Singleton<Markers2>.Instance.OpenIssueChat(pasteData.marker, inputData, Markers2.eGoBackToChatModes.IssueTracker);
        }

        #endregion
        #region Create Issue

        ModeCreateIssue ModeCreateIssue_Getter(bool applyIssueView, Action openModeOnDone, Action finishHandler, Action cancelHandler, TextureInfo? externalTexture) {
            // The camera transform is captured when the mode is built, before the user works in
            // it, and that captured value is later saved with the issue.
            var camPos = Markers2.RaycastAndGetVimCameraTransform();
            var mode = new ModeCreateIssue(context, externalTexture);
            mode.OnDone += (markup.create.ReturnData res) => {
                HandleIssueDone(applyIssueView, openModeOnDone, finishHandler, res, camPos);
            };
            mode.OnCancel += () => CreateIssue_Cancel(cancelHandler);

            return mode;
        }

        /// <summary>
        /// Creation is queued as a threading operation and not awaited, so the UI continues at
        /// once; the returned token is not kept.
        /// </summary>
        void HandleIssueDone(bool applyIssueView, Action openModeOnDone, Action finishHandler, markup.create.ReturnData res, Marker.CameraTransform camPos) {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            var token = WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
                "HandleIssueDone",
                cancelToken => CreateIssue_Done(cancelToken, res, camPos, applyIssueView, openModeOnDone, finishHandler)
            );
#pragma warning restore CS4014
        }

        void CreateIssue_Cancel(Action cancelHandler) {
            // A given cancel handler runs first. If the screen is still in issue creation
            // afterwards, the handler did not switch modes, so that is logged and the tracker is
            // opened. Without a handler, the screen goes to 3D or the tracker.
            if (cancelHandler != null) {
                cancelHandler();
                if (currentMode is ModeCreateIssue) {
                    Debug.LogError("Exception: did not exit mode");
                    OpenWithIssueTracker();
                }
            } else {
                Open3dIfLoaded_OrIssueTracker();
            }
        }

        /// <summary>
        /// Order matters: visual operations and selection data are gathered first under the cancel
        /// token. The mode then switches, the issue is saved only if that data exists, and
        /// finishHandler runs in every case.
        /// </summary>
        async Task CreateIssue_Done(CancellationToken cancelToken, markup.create.ReturnData returnData, Marker.CameraTransform camPos, bool applyIssueView, Action openModeOnDone, Action finishHandler) {
            var svsAndSeldata = await Markers2.GetCurrentVisualOpsAndSelectionData(
                cancelToken,
                isOverrideSelection: false,
                selectionOverrideId: ralveto.Project.Props5.EntityID.Empty,
                addIsolateSelectionInTransparencyOperation: false
            );

            // The default after creation is markup mode in the issue tracker; a supplied callback
            // replaces both steps.
            if (openModeOnDone == null) {
                Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
            }
            else {
                openModeOnDone();
            }

            // When no visual operations or selection data came back, no issue is saved, though the
            // mode switch and finish handler above and below still happen.
            if (svsAndSeldata != null) {

                var issuePos = returnData.issuePosition3D.Some(x => x.data).None();
                var markups = MarkupHelper.ConvertMarkupsForIssueSave(returnData.markupsOverImage);
                var createData = new Markers2.IssueCreateData() {
                    templateDataNN = returnData.createIssueTemplate,
                    issueScreenshot = new SnapshotAndPreview(returnData.screenShotTexture.texture, false, true),
                    applyIssueView = applyIssueView,
                    issuePos = issuePos,
                    textureBackground = returnData.texture,
                    markups = markups,
                    sceneCameraTransform = camPos,
                    visual_operations = svsAndSeldata.Value.Item1,
                    selectionNames = svsAndSeldata.Value.Item2
                };
                await Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, createData);
            }
            finishHandler?.Invoke();
        }
        #endregion
        #region Edit Issue

        /// <summary>
        /// Camera transform and tracker visibility are captured when the mode is built, so done
        /// saves the pre-edit camera and cancel returns to where the user came from.
        /// </summary>
        ModeEditIssue3D ModeEditIssue3D_Getter(MarkerComponent issue) {
            var camPos = Markers2.RaycastAndGetVimCameraTransform();
            bool issueTrackerWasOpen = issueTracker.Visible;
            var mode = new ModeEditIssue3D(context, issue);
            mode.OnDone += (returnData, originalTexture) => {
                EditIssue3D_Done(returnData, issue, originalTexture, camPos);
            };
            mode.OnCancel += () => EditIssue3D_Cancel(issueTrackerWasOpen);

            return mode;
        }

        /// <summary>
        /// Switches to markup mode and the tracker first, then prepares history for the issue. Next
        /// it picks the texture: the returned one if it differs from the original, else the
        /// original. An update is queued only when the chosen texture is not null; for example, if
        /// both are equal and the original is null, nothing is saved.
        /// </summary>
        void EditIssue3D_Done(markup.create.ReturnData returnData, MarkerComponent issue, TextureInfo? originalTexture, Marker.CameraTransform camPos) {
            Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            OpenIssueTrackerOrRefreshIt();
            LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);
            var changeTexture = default(TextureInfo?);
            if (!TextureInfo.IsTexturesEqual(originalTexture, returnData.texture)) {
                changeTexture = returnData.texture;
            }
            else {
                changeTexture = originalTexture;
            }

            if (changeTexture != null) {
                // Only a 3D position flagged as changed is passed on; an unchanged position is
                // left out.
                var pos3D = returnData.issuePosition3D.Filter(p => p.changed).Some(x => x.data).None();

                var vimMarkups = MarkupHelper.ConvertMarkupsForIssueSave(returnData.markupsOverImage);
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                var token = WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
                    "EditIssue3D_Done -> UserFinished3DMarkerUpdate",
                    cancelToken => Singleton<Markers2>.Instance.UserFinished3DMarkerUpdate(
                        cancelToken,
                        issue,
                        camPos,
                        pos3D,
                        vimMarkups,
                        changeTexture,
                        returnData.screenShotTexture));
#pragma warning restore CS4014
            }
        }

        void EditIssue3D_Cancel(bool issueTrackerWasOpen) {
            // Returns to the tracker when it was visible at the moment the edit mode was built,
            // otherwise to 3D or the tracker.
            if (issueTrackerWasOpen) {
                OpenIssueTrackerOrRefreshIt();
            }
            else {
                Open3dIfLoaded_OrIssueTracker();
            }
        }
        #endregion
        #region Properties Mode

        void OpenPropertiesRequested() {
            // Without a back action, closing properties reopens or refreshes the issue tracker.
            ChangeCurrentMode(() => PropertiesModeGetter());
        }
        public void OpenPropertiesMode(Action backAction) {
            ChangeCurrentMode(() => PropertiesModeGetter(backAction));
        }
        /// <summary>
        /// A null back action means closing goes to the issue tracker. Multiselect opened from here
        /// receives a back action that reopens properties with the same back action, so the chain
        /// still returns to the original caller.
        /// </summary>
        ModeShowProperties PropertiesModeGetter(Action backAction = null) {
            var mode = new ModeShowProperties();
            mode.OnRequestClose += () => {
                if (backAction == null) {
                    PropertiesMode_DefaultOnCloseHandelr();
                } else {
                    backAction();
                }
            };
            mode.CreateNewSearchSetRequested += Mode_CreateNewSearchSetRequested;
            mode.AddToCurrentSearchSetRequested += Mode_AddToCurrentSearchSetRequested;
            mode.OnCreateStamp += () => HandleEnterStampMode(false);
            mode.OnCreateIssue += Mode_OnCreateIssue;
            mode.OnRequestOpenMultiselectMode += () => {
                PropertiesMode_OnRequestOpenMultiselectMode(backAction);
            };
            return mode;
        }

        void PropertiesMode_OnRequestOpenMultiselectMode(Action propsBackAction) {
            Action openPropertiesMode = () => {
                OpenPropertiesMode(propsBackAction);
            };
            OpenMultiselectMode(openPropertiesMode);
        }

        void PropertiesMode_DefaultOnCloseHandelr() {
            OpenIssueTrackerOrRefreshIt();
        }

        /// <summary>
        /// Both search-set handlers first open the 3D panels with find items expanded and then hand
        /// the conditions to the find-items manager; they differ only in the manager call. Without
        /// a scene, the tracker opens instead, but the manager call still runs.
        /// </summary>
        void Mode_AddToCurrentSearchSetRequested(List<ralveto.Project.Props5.AttribValue> list) {
            PropertiesMode_OnOpenFindItems();
            LSingleton<FindItems.Manager>.Instance.AddPropertyConditions(list);
        }

        void Mode_CreateNewSearchSetRequested(List<ralveto.Project.Props5.AttribValue> list) {
            PropertiesMode_OnOpenFindItems();
            LSingleton<FindItems.Manager>.Instance.RefreshByPropertyConditions(list);
        }

        void PropertiesMode_OnOpenFindItems() {
            var openData = new ModePanles3D.OpenData() {
                findItemsParams = new FindItems.Params {
                    openOrExpand = true
                }
            };
            OpenPanels3D_OrIT(openData);
        }
        #endregion Properties Mode
        #region Selected in Issue
        /// <summary>
        /// Both flags are sampled before loading starts. The camera applies immediately when no
        /// scene was loaded yet, or when the tracker is visible and the toggle mode is not 3D;
        /// otherwise it flies. For example, with a loaded scene and the tracker in markup mode,
        /// immediately is true.
        /// </summary>
        public void OpenScene_AndTryOpenSelectedNamesByIssue(MarkerComponent issue, bool issueChange) {
            var sceneWasLoaded = SceneBuilder.Instance != null;
            bool immediately = !sceneWasLoaded || issueTracker.Visible && Singleton<ToggleIssueModes>.Instance.current != ToggleIssueModes.Mode.Mode3D;

            // Runs as the loader's state callback and acts only on Loaded. It needs the issue, a
            // tree model and stored selection names before restoring anything.
            async void THE_RESTORE(SceneLoader.StateEnum state) {
                if (state == SceneLoader.StateEnum.Loaded) {
                    var treeModel = SceneBuilder.Instance?.TreeModel;
                    if (issue != null
                        && treeModel != null
                        && issue.selectedData.selectionNames != null
                    ) {
                        // Entity restoration goes through the tree model operation queue, and the
                        // selected-by-issue mode opens only after an OK result.
                        var result = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation(
                            "RestoreEntitiesAsync",
                            cancelToken => treeModel.RestoreEntitiesAsync(
                                issue.selectedData.selectionNames,
                                cancelToken,
                                0d
                            ));
                        if (result == SceneBuilder.TreeModelResult.OK) {
                            OpenSelectedByIssueMode(issue);
                            // The camera is moved when the issue changed, when the scene had to be
                            // loaded, or when Markers2 is not already positioned on this issue.
                            if (issueChange
                                || !sceneWasLoaded
                                || !Singleton<Markers2>.Instance.IsRepositionedOnThisIssue(issue)
                            ) {
                                var m2SceneCamMode = immediately
                                    ? Markers2.ApplyIssueView.ViewByLockAndCameraImmediately()
                                    : Markers2.ApplyIssueView.ViewByLockAndCameraFly();
                                Singleton<Markers2>.Instance.SetCurrentMarkerView_WithBlockerUI(m2SceneCamMode, null);
                            }
                        }
                        else {
                            // A failed restore only logs, and the mode stays unchanged.
                            Debug.LogError($"RestoreEntitiesAsync {result}");
                        }
                    }
                }
            };
            Scene3DHelper.LoadTheSceneIfNotLoaded(THE_RESTORE, true);
        }

        void OpenSelectedByIssueMode(MarkerComponent issue) {
            ChangeCurrentMode(() => SelectedInIssueModeGetter(issue));
        }

        IMode SelectedInIssueModeGetter(MarkerComponent issue) {
            // Closing returns to the tracker. Multiselect opened from here gets a back action that
            // reopens this mode for the same issue.
            var mode = new ModeShowSelectedByIssueObjects(issue);
            mode.OnRequestCloseMode += () => {
                OpenIssueTrackerOrRefreshIt();
            };
            mode.OnAddToCurrentSearchSetRequested += Mode_AddToCurrentSearchSetRequested;
            mode.OnCreateNewSearchSetRequested += Mode_CreateNewSearchSetRequested;
            mode.OnRequestOpenMultiselectMode += () => {
                SelectedInIssue_OnOpenMultiselectModeRequested(issue);
            };
            return mode;
        }

        void SelectedInIssue_OnOpenMultiselectModeRequested(MarkerComponent issue) {
            Action openSelectedInIssueMode = () => {
                OpenSelectedByIssueMode(issue);
            };
            OpenMultiselectMode(openSelectedInIssueMode);
        }
        #endregion
        #region Multiselect Mode
        public void OpenMultiselectMode(Action backAction) {
            // Sampled before the switch, while the current mode and its properties facade are
            // still active, so multiselect can reopen the properties window.
            var openPropertiesWindow = LSingleton<PropsHelper.PropertiesController>.Instance.IsAnyFacadeActive;

            ChangeCurrentMode(() => GetMultiselectMode(backAction, openPropertiesWindow));
        }

        IMode GetMultiselectMode(Action backAction, bool openPropertiesWindow) {
            var mode = new ModeMultiselect(openPropertiesWindow);
            mode.OnCreateStampRequested += () => HandleEnterStampMode(false);
            mode.OnCreateIssueRequested += Mode_OnCreateIssue;
            // Closing multiselect runs the caller's back action when there is one; otherwise it
            // opens or refreshes the issue tracker.
            mode.OnCloseRequested += () => {
                if (backAction == null) {
                    OnCloseMultiselectModeRequested();
                }
                else {
                    backAction();
                }
            };
            return mode;
        }

        void OnCloseMultiselectModeRequested() {
            OpenIssueTrackerOrRefreshIt();
        }
        #endregion
        #region Edit Issue Markup
        ModeEditIssueMarkup ModeEditIssueMarkup_Getter(MarkerComponent issue, ModeEditIssueMarkup.Input input, Action handleFinish, Action handleCancel) {
            var camPos = Markers2.RaycastAndGetVimCameraTransform();
            var issueTrackerWasOpen = issueTracker.Visible;
            var mode = new ModeEditIssueMarkup(context, issue, input);
            // Done and cancel each run their handler when one was given and otherwise open or
            // refresh the issue tracker.
            mode.OnDone += () => {
                EditIssueMarkup_Done(handleFinish);
            };
            mode.OnCancel += () => {
                EditIssueMarkup_Cancel(handleCancel);
            };
            return mode;
        }

        void EditIssueMarkup_Done(Action handleFinish) {
            if (handleFinish != null) {
                handleFinish();
            } else {
                OpenIssueTrackerOrRefreshIt();
            }
        }

        void EditIssueMarkup_Cancel(Action handleCancel) {
            if (handleCancel != null) {
                handleCancel();
            } else {
                OpenIssueTrackerOrRefreshIt();
            }
        }
        #endregion
        #endregion


        /// <summary>
        /// A scene counts as loaded when SceneBuilder.Instance exists. Returns true when the
        /// requested mode was installed, and false when the tracker was opened instead.
        /// </summary>
        bool OpenModeOrIssueTrackerIfNoSceneLoaded(Func<IMode> modeGetter) {
            if (SceneBuilder.Instance != null) {
                ChangeCurrentMode(modeGetter);
                return true;
            }
            OpenIssueTrackerOrRefreshIt();
            return false;
        }


        /// <summary>
        /// prevVisible is taken before anything closes, so CameraArea is toggled only when
        /// visibility actually changes across the switch. The old mode loses its click handler
        /// before Close. The new mode is built, its toolbar flags are hooked, and the camera link
        /// is moved to it. FinishInit runs last, once everything is wired.
        /// </summary>
        void ChangeCurrentMode(Func<IMode> modeGetter) {
            var prevVisible = IsVisible;
            // A nested switch is only logged; the switch still proceeds.
            if (IsChangingState) {
                Debug.LogError("WARNING: Change scene mode recursive");
            }
            IsChangingState = true;
            if (currentMode != null) {
                Clicks3D.Instance.DisconnectHandler(currentMode.clicks3DHandler);
                currentMode.Close();
            }
            currentMode = modeGetter();
            // Subscriptions are added on each newly built mode, so later changes to its flags
            // rebuild the bottom toolbar.
            currentMode.Allows3dWalk.OnChanged += (v) => UpdateBottomToolbarVisibility();
            currentMode.Allows3dToolbar.OnChanged += (v) => UpdateBottomToolbarVisibility();
            cameraConnectionLink.ChangeSource(currentMode.cameraConnection);
            // Clicks, the sheet-filter reset and the screen state are applied only when the new
            // mode is visible. The filter is reset for every mode except the issue tracker.
            if (IsVisible) {
                Clicks3D.Instance.ConnectHandler(currentMode.clicks3DHandler);
                if (!(currentMode is SceneIssueTrackerMode)) {
                    IssueTrackerScreen.ResetSheetFilterIfComingFromSheetView();
                }
                SetThisState();
            }
            if (prevVisible != IsVisible) {
                CameraArea.ToggleHandler(cameraConnection, IsVisible);
            }
            IsChangingState = false;

            // When the screen is shown but the tracker is not, the tracker is taken out of full
            // screen.
            if (IsVisible && !issueTracker.Visible) {
                issueTracker.ToggleFullScreen(false);
            }
            UpdateBottomToolbarVisibility();
            currentMode.FinishInit();
        }

        /// <summary>
        /// Message and modal boxes are ignored, so popups never minimize the screen. Showing
        /// reopens by lastState, and OTHER or unknown values open 3D or the tracker. Hiding records
        /// the kind of mode and installs the minimized mode, unless the current mode ignores the
        /// target state. For example, leaving from the 3D panels stores STATE_3D, and returning
        /// then calls Open3dIfLoaded_OrIssueTracker.
        /// </summary>
        protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            if (to == ScreensEnum.MEASSAGE_BOX
                || to == ScreensEnum.MODAL_BOX) {
                return;
            }
            bool shouldShow = to == ScreensEnum.SCENE_SCREEN;

            if (IsVisible != shouldShow) {
                if (shouldShow) {
                    switch (lastState) {
                        case ReturnState.STATE_3D:
                            Open3dIfLoaded_OrIssueTracker();
                            break;
                        case ReturnState.ISSUE_TRACKER:
                            OpenWithIssueTracker();
                            break;
                        default:
                        case ReturnState.OTHER:
                            Open3dIfLoaded_OrIssueTracker();
                            break;
                    }

                } else {
                    if (!(currentMode != null && currentMode.IgnoresStateShageTo(to))) {
                        if (currentMode is SceneIssueTrackerMode) {
                            lastState = ReturnState.ISSUE_TRACKER;
                        } else if (currentMode is ModePanles3D) {
                            lastState = ReturnState.STATE_3D;
                        } else {
                            lastState = ReturnState.OTHER;
                        }
                        ChangeCurrentMode(MinimizedMode_Getter);
                    }
                }
            }
        }
        #endregion basic mode switching
        #region hotkeys
        /// <summary>
        /// Hotkeys reach this consumer only while the screen is visible.
        /// </summary>
        bool IToggleConsumer.IsActive { get { return IsVisible; } }

        void IConsumer.Consume(IReusableData inputData) {
            if (queue != null)
                queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log) {
            queue.Fill(log);
        }

        /// <summary>
        /// The queue holds a single consumer that forwards input to whichever mode is current at
        /// that moment, so switching modes needs no re-registration. This object is then registered
        /// as main input logic.
        /// </summary>
        void InitHotkeys() {
            queue = new ConsumersQueueAll("3D", true);
            queue.Register(GenerateCurrentModeConsumer());
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }
        IToggleConsumer GenerateCurrentModeConsumer() {
            return new CutomConsumer(null, ConsumeByCurrentMode, LogAllModes);
        }
        void ConsumeByCurrentMode(IReusableData inputData) {
            currentMode.Consume(inputData);
        }
        void LogAllModes(Input2Log log) {
            currentMode.Fill(log);
        }
        #endregion/hotkeys

        /// <summary>
        /// Walk visibility comes from its own flag; every other 3D toolbar part follows
        /// Allows3dToolbar, and scene buttons are enabled only when the toolbar is shown.
        /// CallChange publishes the new block to the toolbar.
        /// </summary>
        private void UpdateBottomToolbarVisibility() {
            var showToolbar = currentMode.Allows3dToolbar.Value;
            var showWalk = currentMode.Allows3dWalk.Value;

            var view = new MainBottomToolbar.ViewBlock3D();
            view.visible = showToolbar;
            view.walkVisible = showWalk;
            view.gyroscopeVisible = showToolbar;
            view.viewpointVisible = showToolbar;
            view.cameraButtonsVisible = showToolbar;
            view.showIssueBubblesToggle3D = showToolbar;
            if (showToolbar) {
                view.SetSceneButtonsVisible();
            }

            toolbarConnection.view3D = view;
            toolbarConnection.CallChange();
        }

        #region issues panel
        /// <summary>
        /// Static accessors that resolve the tracker and its markers list on each use.
        /// </summary>
        static IssueTrackerScreen issueTracker { get { return Singleton<IssueTrackerScreen>.Instance; } }
        static GUIMarkersList markersList { get { return IssueTrackerScreen.markersList; } }
        #endregion

        /// <summary>
        /// The loaded scene is always closed first. If the project has a scene, it is opened. A
        /// failure clears the project and returns to the projects gallery. On success, when the
        /// opener is not busy and a scene had been loaded before, the scene is loaded again.
        /// Without a scene, only the open-changed event fires.
        /// </summary>
        void HandleChangedViewerScene() {
            var wasSceneLoaded = SceneBuilder.Instance != null;
            SceneLoader.Instance.CloseLoadedScene();

            if (LoadedProject.HasScene()) {
                ResultInfo info = Singleton<ProjectOpener>.Instance.openScene(LoadedProject.Instance);
                SceneLoader.Instance.FireOnSceneOpenChanged();

                if (!info.IsOk) {
                    LoadedProject.Instance = null;
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                } else if (!Singleton<ProjectOpener>.Instance.Buzy & wasSceneLoaded) {
                    Scene3DHelper.LoadTheSceneIfNotLoaded(null, true);
                }
            }
            else {
                SceneLoader.Instance.FireOnSceneOpenChanged();
            }

            // A project without a scene cannot stay in a 3D state, so the sheets gallery is shown
            // instead.
            if (LoadedProject.Instance != null && !LoadedProject.HasScene() && Singleton<FeaturesController>.Instance.Is3dState()) {
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
            }
        }
    }
}
