/*
 * Runs the 3D stamp selection mode, which keeps one 3D stamp selected and keeps the right panel in
 * step with it. The constructor selects the stamp, picks the right panel's page, builds the hotkey
 * queue and subscribes to UI, list, marker and scene events; Close undoes this in reverse. Clicks,
 * whether from the UI position or a VR ray, become a Hit3D; an issue hit selects it through
 * SelectIssue, and any other hit deselects and goes to the generic 3D click handling. Most panel
 * and button events are only re-raised as this class's own events for the owner to handle. The
 * held stamp, the marker list's current selection and the right panel are compared on each
 * refresh.
 */
using System;
using System.Collections.Generic;
using Markers;
using UnityEngine;
using UnityEngine.UI;
using input2;
using input2.tools;


namespace Markers
{
    /// <summary>
    /// Every visibility and permission property below returns true, so this mode always shows the
    /// list and filters, allows navigation, teleport and 3D tooltips, and handles 3D clicks itself.
    /// </summary>
    public class SelectStampMode3D : EmptyGestureHandler, IStampMode3D, IGestureHandler, IConsumer, IClicks3DConnection
    {
        public event Action OnManage;
        public event Action OnCreateStampTemplate;
        public event Action OnClose;
        public event Action OnRequestOpenProperties;
        public event Action OnRequestOpenMultiselectMode;

        public event Action<MarkerComponent> OnEditMarkup;
        public event Action<MarkerAttach> OnAttachClicked;
        public event Action<GUIMarkerChat.CdeAttachClick> OnCdeAttachClicked;
        public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;
        public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnEditTextureInChat;

        /// <summary>
        /// The stamp this mode holds as selected. SelectIssue keeps it null unless it is a 3D
        /// stamp, and sets its IsSelectedInStamp3d flag to true for as long as it is held.
        /// </summary>
        MarkerComponent issueThatShouldBeSelected;
        IStamp3DSelectUI modeUI;
        StampModeRightPanel rightPanel;

        /// <summary>
        /// Only the right field changes after construction: RefreshRightMargin sets it to 256 or 0
        /// from the panel's visibility, and any listeners of the evented property are notified.
        /// </summary>
        EventedProperty<RectOffsetStruct> marginsProp = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 81, 33));
        IGetEventedProperty<RectOffsetStruct> IStampMode3D.marginsProp { get { return this.marginsProp; } }
        /// <summary>
        /// A default-valued provider struct stored behind the interface. Its selectedObjectsCount
        /// enables the multi-stamp button, and it is passed as is to the multi-stamp helper.
        /// </summary>
        MultiStampingHelper.ISelectionDataProvider multistampProvider = default(MultiStampingHelper.SelectionStampsDataProvider);

        ConsumersQueueAll queue;

        /// <summary>
        /// Set while SelectIssue is changing the selection, so that RefreshSelectedIssue calls
        /// reached during that change do nothing. SelectIssue then makes one refresh at the end.
        /// </summary>
        bool blockRefreshSelectedIssue;

        public class OpenData {
            public IStamp3DSelectUI modeUI { get; private set; }
            public SpecificOpenData specificData;
            public OpenData(IStamp3DSelectUI modeUI) {
                this.modeUI = modeUI;
            }
        }

        /// <summary>
        /// The properties have private setters, so callers fill them through SetStampToSelect or
        /// SetApplyViewToImmediately on the OpenData field itself rather than on a copy.
        /// </summary>
        public struct SpecificOpenData {
            public MarkerComponent stampIssueToSelect { get; private set; }
            public Markers2.ApplyIssueView? applyIssueView { get; private set; }
            public void SetStampToSelect (MarkerComponent stamp, Markers2.ApplyIssueView? applyIssueView) {
                stampIssueToSelect = stamp;
                this.applyIssueView = applyIssueView;
            }

            /// <summary>
            /// Replaces only the view option and leaves the chosen stamp as it is.
            /// </summary>
            public void SetApplyViewToImmediately () {
                applyIssueView = Markers2.ApplyIssueView.ViewByLockAndCameraImmediately();
            }

            public IAttachId attachToFocus;
            public ChatMessageController.Data? chatInputData;
            public bool openChat;
            public bool openInfo;
            public OverrideHooks? overrideHooks;
        }

        public struct OverrideHooks {
            public Action OnStampCreated;
            public Action OnExitClicked;
        }

        /// <summary>
        /// Order matters here: the issue is selected before the optional openChat or openInfo page
        /// switch, so those flags override the page chosen for the chat cases. Hotkeys are built
        /// before subscribing. The constant false is passed as byIssueClickInScene.
        /// </summary>
        public SelectStampMode3D(OpenData openData) {
            modeUI = openData.modeUI;
            rightPanel = modeUI.rightPanel;
            var specData = openData.specificData;

            modeUI.ToggleVisible(true);
            bool requirePauseExplorer = false;
            var selIss = specData.stampIssueToSelect;
            var applyIssueView = specData.applyIssueView;
            // With chat input data, the chat page is opened before the selection refreshes the
            // panel, and the input is filled in only after the selection.
            if (selIss != null && specData.chatInputData != null) {
                rightPanel.ChangeCurrentPanelToChat();
                SelectIssue(selIss, requirePauseExplorer, applyIssueView);
                rightPanel.FillInputData(specData.chatInputData.Value);
            } else {
                // With an attach to focus, the focus is set on the chat page before selecting, so
                // the refresh made by SelectIssue already has it.
                if (selIss != null && specData.attachToFocus != null) {
                    rightPanel.ChangeCurrentPanelToChat();
                    rightPanel.SetChatFocusAttach(specData.attachToFocus);
                    SelectIssue(selIss, requirePauseExplorer, applyIssueView);
                } else {
                    SelectIssue(selIss, requirePauseExplorer, applyIssueView);
                }
            }

            if (specData.openChat) {
                rightPanel.ChangeCurrentPanelToChat();
            } else if (specData.openInfo) {
                rightPanel.ChangeCurrentPanelToInfo();
            }

            InitHotkeys();
            SubscribeOnEnter();
        }

        /// <summary>
        /// Unsubscribes first, so that the following deselection only runs its own refresh, which
        /// closes the panel and resets the right margin, before the mode UI is hidden.
        /// </summary>
        public void Close() {
            Unsubscribe();
            SelectIssue(null, false);
            modeUI.ToggleVisible(false);
        }

        public bool IsListVisible { get { return true; } }
        public bool IsFiltersVisible { get { return true; } }

        public bool IsNavigationAllowed { get { return true; } }
        public bool IsGestureSystemActive { get { return true; } }
        public bool UIShouldBeVisible { get { return true; } }

        /// <summary>
        /// Returns the marker list's selected issue only when its selected data is a 3D stamp, and
        /// null otherwise.
        /// </summary>
        MarkerComponent GetCurrentSelectedStamp () {
            var issue = markersList.selectedIssue;
            if (issue != null) {
                if (StampsHelper.IsStamp3D(issue.selectedData)) {
                    return issue;
                }
            }
            return null;
        }

        public bool IsClick3DHandlerOrBlocker { get { return true; } }
        public IClicks3DConnection clicks3DHandler { get { return this; } }
        
        public bool Allows3DTooltip () {
            return true;
        }

        public bool AllowsTeleport () {
            return true;
        }

        public void HandleClick (UnityEngine.Vector2 positionUI) {
            var hitData = Clicks3DHelper.GetHitByUIPos (positionUI);
            HandleClick(hitData);
        }

        /// <summary>
        /// A hit on an issue selects it with a camera fly. If issueObj is null, the marker becomes
        /// null and SelectIssue clears the selection. Any other hit, null included, clears the
        /// selection and is then passed on to Clicks3DHelper.Click.
        /// </summary>
        void HandleClick (Hit3D hitData) {
            if (hitData != null && hitData.hitType == Hit3DType.ISSUE) {
                var marker = hitData.issueObj?.issue;
                SelectIssue (marker, true, Markers2.ApplyIssueView.ViewByLockAndCameraFly());
            } else {
                SelectIssue (null, true);
                Clicks3DHelper.Click(hitData);
            }
        }

        public void HandleSecondClick (UnityEngine.Vector2 positionUI) {
            var hitData = Clicks3DHelper.GetHitByUIPos (positionUI);
            SecondClick(hitData);
        }

        /// <summary>
        /// Issue hits are ignored. Any other hit requests the properties view, but only when the
        /// scene tree has at least one object selected.
        /// </summary>
        void SecondClick(Hit3D hitData) {
            if (hitData == null || hitData.hitType != Hit3DType.ISSUE) {
                if (SceneBuilder.Instance.TreeModel.CountSelected > 0) {
                    OnRequestOpenProperties?.Invoke();
                }
            }
        }

        /// <summary>
        /// The VR variants hit-test by ray instead of UI position and then share the same handling
        /// as the UI clicks.
        /// </summary>
        public void HandleClickVR (Ray ray) {
            Hit3D hitData;
            Clicks3DHelper.GetHitByRay(ray, out hitData);
            HandleClick (hitData);
        }

        public void HandleSecondClickVR (UnityEngine.Ray ray) {
            Hit3D hitData;
            Clicks3DHelper.GetHitByRay(ray, out hitData);
            SecondClick(hitData);
        }

        public void HandleContextMenu (Vector2 positionUI) {
            Clicks3DHelper.ClickAndShowContextMenu (positionUI, ContextMenuActionsGetter);
        }

        /// <summary>
        /// Rebuilt on each context-menu call, so the "Show properties" entry reflects the tree
        /// selection count at the time the menu opens.
        /// </summary>
        List<ContextMenu_3D.DropdownActon> ContextMenuActionsGetter () {
            var contextMenuActions = Clicks3DHelper.Get3DMenuActions(null, () => OnRequestOpenMultiselectMode?.Invoke());
            if (SceneBuilder.Instance.TreeModel.CountSelected > 0) {
                contextMenuActions.Add(new ContextMenu_3D.DropdownActon("Show properties", () => OnRequestOpenProperties?.Invoke(), 0));
            }
            return contextMenuActions;
        }

        /// <summary>
        /// The right panel is registered before the trigger container, so it sits ahead of the
        /// ESC-unselect and hide/unhide triggers in the queue. The switchback trigger is added only
        /// on that platform.
        /// </summary>
        void InitHotkeys () {
            queue = new ConsumersQueueAll("Select Stamp Mode", true);

            queue.Register(rightPanel);

            var triggers = new List<TriggerData>{
                Input2.GetTrigger_ESC_UnselectAll(),
                Input2.GetTrigger_HideUnhideSelected(),
            };

            if (Input2.IsSwitchbackPlatform) {
                triggers.Add(Input2.GetTrigger_Swtchback());
            }

            var triggersContainer = new TriggersContainer("", triggers);
            queue.Register(triggersContainer);
        }

        /// <summary>
        /// Input is forwarded to the queue built in InitHotkeys, which the constructor always runs
        /// before input can arrive.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData) {
            queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log) {
            queue.Fill(log);
        }

        /// <summary>
        /// Must stay paired one for one with Unsubscribe. Both interactable states are also
        /// refreshed right away, since their events only fire on later changes.
        /// </summary>
        void SubscribeOnEnter () {
            markersList.OnStateChanged += MarkersList_OnStateChanged;
            rightPanel.SetHandlerForEditMarkup(RightPanel_OnEditMarkup);
            rightPanel.OnAttachClicked += HandleAttachImageClicked;
            rightPanel.OnCdeAttachClicked += HandleCdeAttachImageClicked;
            rightPanel.OnMarkupsImageCommentClicked += HandleMarkupsImageCommentClicked;
            rightPanel.OnTexturePastedInChat += HandleTexturePastedInChat;
            rightPanel.OnEditTextureInChat += HandleEditTexture;

            modeUI.manageStamps.onClick.AddListener(ManageClick);
            modeUI.close.onClick.AddListener(CloseClick);
            modeUI.createStamp.onClick.AddListener(CreateStampTemplateClick);
            modeUI.createMultipleStamps.onClick.AddListener(HandleCreateMultipleStampsBtnClicked);

            GlobalObservers.manageStampsInteractableFlags.OnChanged += RefreshManageStampsInteractable;
            RefreshManageStampsInteractable(GlobalObservers.manageStampsInteractableFlags.Value);

            markers2.OnMarkersChanged += HandleMarkersChanged;
            SceneBuilder.OnChangedVisualState += SceneBuilder_OnChangedVisualState;
            RefreshMultiStampInteractable();
        }

        /// <summary>
        /// The edit-markup handler is held through a setter rather than an event, so it is cleared
        /// by passing null.
        /// </summary>
        void Unsubscribe () {
            markersList.OnStateChanged -= MarkersList_OnStateChanged;
            rightPanel.SetHandlerForEditMarkup(null);
            rightPanel.OnAttachClicked -= HandleAttachImageClicked;
            rightPanel.OnCdeAttachClicked -= HandleCdeAttachImageClicked;
            rightPanel.OnMarkupsImageCommentClicked -= HandleMarkupsImageCommentClicked;
            rightPanel.OnTexturePastedInChat -= HandleTexturePastedInChat;
            rightPanel.OnEditTextureInChat -= HandleEditTexture;

            modeUI.manageStamps.onClick.RemoveListener(ManageClick);
            modeUI.close.onClick.RemoveListener(CloseClick);
            modeUI.createStamp.onClick.RemoveListener(CreateStampTemplateClick);
            modeUI.createMultipleStamps.onClick.RemoveListener(HandleCreateMultipleStampsBtnClicked);

            GlobalObservers.manageStampsInteractableFlags.OnChanged -= RefreshManageStampsInteractable;
            markers2.OnMarkersChanged -= HandleMarkersChanged;
            SceneBuilder.OnChangedVisualState -= SceneBuilder_OnChangedVisualState;
        }

        void SceneBuilder_OnChangedVisualState (SceneBuilder.ChangedVisualState obj) {
            RefreshMultiStampInteractable();
        }

        /// <summary>
        /// The multi-stamp button is enabled only while the provider counts at least one selected
        /// object. This is rechecked on each scene visual-state change.
        /// </summary>
        void RefreshMultiStampInteractable () {
            modeUI.createMultipleStamps.interactable = multistampProvider.selectedObjectsCount > 0;
        }

        void HandleCreateMultipleStampsBtnClicked() {
            MultiStampingHelper.HandleCreateMultipleStampsBtnClicked(multistampProvider);
        }

        /// <summary>
        /// Opens the selected markup in 3D first, then selects the clicked comment in the issue
        /// history.
        /// </summary>
        void HandleMarkupsImageCommentClicked(MarkerComponent issue, vim.Marker.MarkupsComment cmnt) {
            Markers2.OpenSelectedMarkupIn3D();
            IssueInHistory.Instance.SelectComment(issue, cmnt);
        }

        /// <summary>
        /// The handlers below only re-raise panel events, so the owner subscribes to this mode
        /// alone.
        /// </summary>
        void HandleAttachImageClicked(MarkerAttach obj) {
            OnAttachClicked?.Invoke(obj);
        }

        void HandleCdeAttachImageClicked(GUIMarkerChat.CdeAttachClick obj) {
            OnCdeAttachClicked?.Invoke(obj);
        }

        void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData obj, ChatMessageController.Data inputData) {
            OnTexturePastedInChat?.Invoke(obj, inputData);
        }
        void HandleEditTexture(GUIMarkerChat.PastedTextureData obj, ChatMessageController.Data inputData) {
            OnEditTextureInChat?.Invoke(obj, inputData);
        }

        /// <summary>
        /// One shared flag sets the interactable state of both the manage button and the create
        /// button.
        /// </summary>
        void RefreshManageStampsInteractable (bool value) {
            modeUI.manageStamps.interactable = value;
            modeUI.createStamp.interactable = value;
        }

        void CloseClick () {
            OnClose?.Invoke();
        }

        void ManageClick() {
            OnManage?.Invoke();
        }

        void CreateStampTemplateClick () {
            OnCreateStampTemplate?.Invoke();
        }

        void RightPanel_OnEditMarkup (MarkerComponent issue) {
            OnEditMarkup?.Invoke(issue);
        }

        void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change) {
            RefreshSelectedIssue();
        }

        /// <summary>
        /// If the held stamp is still the list's current selection and its scene view changed, or
        /// all positions changed, the view is re-applied with a camera fly. Separately, the panel
        /// is refreshed when any change has the same GUID as the held stamp, matched by data GUID
        /// rather than by object reference.
        /// </summary>
        void HandleMarkersChanged (List<Markers2.IssueChange> changes, bool allIssuesPositionChanged) {
            if (issueThatShouldBeSelected != null && CurrentIssueEqualsSelectedIssue()) {
                if (allIssuesPositionChanged || markers2.IsChangedSceneView(issueThatShouldBeSelected, changes)) {
                    markers2.SetCurrentMarkerView_WithBlockerUI(Markers2.ApplyIssueView.ViewByLockAndCameraFly(), null);
                }
            }

            //обновление правого окна
            if (issueThatShouldBeSelected != null) {
                if (allIssuesPositionChanged || changes.Exists(ch => ch.issue.data.GUID == issueThatShouldBeSelected.data.GUID)) {
                    RefreshSelectedIssue();
                }
            }
        }

        /// <summary>
        /// The panel shows the held stamp only while the list's current 3D stamp is that same
        /// object; otherwise it closes. The margin follows in both cases.
        /// </summary>
        void RefreshSelectedIssue() {
            if (blockRefreshSelectedIssue) {
                return;
            }

            if (issueThatShouldBeSelected != null && CurrentIssueEqualsSelectedIssue()) {
                rightPanel.RefreshCurrentPanel(issueThatShouldBeSelected);
            } else {
                rightPanel.Close();
            }
            RefreshRightMargin();
        }

        void RefreshRightMargin () {
            int right = rightPanel.Visible ? 256 : 0;
            var v = marginsProp.Value;
            v.right = right;
            marginsProp.Value = v;
        }

        /// <summary>
        /// Reference comparison. Two nulls compare equal, so callers check the held stamp for null
        /// first.
        /// </summary>
        bool CurrentIssueEqualsSelectedIssue() {
            var currentIssue = GetCurrentSelectedStamp();
            return issueThatShouldBeSelected == currentIssue;
        }

        /// <summary>
        /// The singleton lookups run on each access rather than being cached.
        /// </summary>
        IssueTrackerScreen issueTracker { get { return IssueTrackerScreen.Instance; } }
        Markers2 markers2 { get { return Markers2.Instance; } }
        GUIMarkersList markersList { get { return IssueTrackerScreen.markersList; } }

        /// <param name="issue">Issue object to select. Can be null, meaning nothing should be selected</param>
        void SelectIssue (MarkerComponent issue, bool byIssueClickInScene, Markers2.ApplyIssueView? viewOptions = null) {

            //обработка множественного обновления
            if (issue == null || !StampsHelper.IsStamp3D(issue.selectedData)) {
                // A null issue or a non-stamp issue both become null, so clicking any other kind
                // of issue clears the selection.
                issue = null;
            }
            blockRefreshSelectedIssue = true;

            //обновляем локальный список
            if (issueThatShouldBeSelected != issue) {
                // The old stamp's flag is cleared before the swap, so this mode never leaves two
                // stamps flagged at once. Reselecting the same stamp leaves the flags as they are.
                if (issueThatShouldBeSelected != null) {
                    issueThatShouldBeSelected.IsSelectedInStamp3d.Value = false;
                }
                issueThatShouldBeSelected = issue;
                if (issueThatShouldBeSelected != null) {
                    issueThatShouldBeSelected.IsSelectedInStamp3d.Value = true;
                }
            }

            //выбираем нужный маркер
            if (issue != null) {
                // MarkerClicked runs even when the stamp is unchanged, so clicking it again
                // re-applies the view. A null viewOptions is passed through as is.
                markers2.MarkerClicked(new Markers2.IssueClick(issue, byIssueClickInScene), viewOptions);
            }

            // Unblocks before the single refresh, which sets the panel and margin from the final
            // selection.
            blockRefreshSelectedIssue = false;
            RefreshSelectedIssue();
        }
    }

}
