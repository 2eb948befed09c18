/*
 * Shows and drives a popup for editing who may access one or more clash tests and whether those
 * tests are public or private. Public Show calls build a nested PopupModel from the selected tests
 * and the project team, attach it through the Model property and make the canvas visible. Model
 * change events only set a flag, and Update repaints from the model at most once per frame while
 * the popup is visible. User actions in the privacy combo box and the member context menu go to
 * the model, which sends asynchronous requests to ClashesAPI and counts down the expected
 * confirmations. Hiding the popup detaches and disposes the model.
 */
using amazon.lib;
using aux;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project;
using Task = System.Threading.Tasks.Task;

namespace clashes
{
    /// <summary>
    /// Start reads the Canvas with GetComponent and stores it in holder, and UpdateVisibility
    /// toggles it, so the attribute guarantees the component exists.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public sealed class ClashAccessRightsPopup : UIBehaviour, input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer, ClashDetection.IPopupVisible
    {
        /// <summary>
        /// Single source of truth for visibility: Start subscribes UpdateVisibility to it, so
        /// setting Value drives the appear and disappear hooks and the canvas state.
        /// </summary>
        public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();
        /// <summary>
        /// Exposes the same visibility property through the IPopupVisible interface as a read-only
        /// view.
        /// </summary>
        IGetEventedProperty<bool> ClashDetection.IPopupVisible.VisibleProp { get => IsVisible; }
        /// <summary>
        /// Canvas on this object; enabling or disabling it is what actually shows or hides the
        /// popup.
        /// </summary>
        private Canvas holder;
        [Header("Common")]
        [SerializeField] private Text titleElement;
        /// <summary>
        /// OK element; clicking it runs the close handler and hides the popup, and the Return and
        /// Escape hotkeys are both bound to it.
        /// </summary>
        [SerializeField] private Area5 okElement;
        [Header("Members")]
        [SerializeField] private ProjectMemberCollectionView membersCollectionView;
        [SerializeField] private ProjectMemberContextMenuController projectMembersMenuElement;
        [Header("Privacy")]
		[SerializeField] private ExpandableComboBox5 privacyComboboxElement;
        [SerializeField] private Text privacyDescriptionElement;
        [Header("Information")]
        [SerializeField] private RectTransform progressContainer;
        [SerializeField] private Text progressMessageElement;
        [Space]
        [SerializeField] private MessagesController messageController;
        /// <summary>
        /// Set by model change events and consumed in Update, so several changes within one frame
        /// cause a single Repaint.
        /// </summary>
        private bool _doesNeedRepaint;
        /// <summary>
        /// Backing field for Model; assign only through the property so event subscriptions and
        /// disposal stay paired.
        /// </summary>
        private PopupModel _model;
        /// <summary>
        /// Caller-supplied callback stored by Show and invoked when the OK element is clicked.
        /// </summary>
        private Action closeHandler;
        /// <summary>
        /// Hotkey triggers built once in InitializeHotkeys and passed to the input strategy and the
        /// input log.
        /// </summary>
        private IEnumerable<input2.TriggerData> hotkeys;
        /// <summary>
        /// Runs the will-appear or will-disappear hook before the canvas is toggled and the
        /// did-appear or did-disappear hook after it, so collapsing the combo box happens while
        /// still visible and the model is released only once hidden.
        /// </summary>
        private void UpdateVisibility(bool value)
        {
            if (value == false)
                OnViewWillDisappear();
            else
                OnViewWillAppear();

            holder.enabled = value;

            if (value)
                OnViewDidAppear();
            else
                OnViewDidDisappear();
        }
        private void OnViewWillAppear()
        {
            // Refreshes the canvas's pixel-perfect state just before it is enabled.
            HelperV5.HackRefreshCanvasPixelPerfect(holder);
        }
        private void OnViewDidAppear()
        {
            // Notifies OnInteracted subscribers each time the popup appears, then schedules a
            // repaint for the next Update.
            OnInteracted?.Invoke();
            FireRepaintRequest();
        }
        private void OnViewWillDisappear()
        {
            // Collapses the privacy drop-down so it does not reopen expanded on the next show.
            privacyComboboxElement.Expanded = false;
        }
        private void OnViewDidDisappear()
        {
            // Drops the model, which disposes it and unsubscribes it from the team and clash API
            // events.
            Release();
        }
        private void FireRepaintRequest()
        {
            _doesNeedRepaint = true;
        }
        /// <summary>
        /// Pulls every displayed value from the current model; with no model the title and progress
        /// text become null and the privacy falls to the mixed-state branch.
        /// </summary>
        private void Repaint()
        {
            titleElement.text = Model?.ClashTestTitle;
            var privacy = Model?.ClashTestPrivacy;
            // Public maps to item 0, Private to item 1, and the mixed state to ulong.MaxValue,
            // which leaves no item selected so the combo box shows its unselected title.
            privacyComboboxElement.Items.SelectedItem = privacy == PopupModel.PrivacyEnum.Public ? 0 : (privacy == PopupModel.PrivacyEnum.Private ? 1ul : ulong.MaxValue);
            privacyDescriptionElement.text = privacy == PopupModel.PrivacyEnum.Public ? UserText.GetLocalizedString("Public clash test is visible to everyone with administrator or editor role for this test and all project members that have \"View all public clash tests\" right enabled in their project role.") :
                (privacy == PopupModel.PrivacyEnum.Private ? UserText.GetLocalizedString("Private clash test is visible to project team members with administrator or editor role for this test only.") : UserText.GetLocalizedString("Selected tests currently have different privacy settings applied."));
            progressMessageElement.text = Model?.ProgressMessage.Value;
            // Decides visibility from the text just assigned, so an empty or null progress message
            // hides the whole progress container.
            progressContainer.gameObject.SetActive(!string.IsNullOrEmpty(progressMessageElement.text));
            messageController.Repaint();

            UpdateInteractivity();
        }

        /// <summary>
        /// Locks the member list, the member context menu and the privacy combo box together; they
        /// are interactive only when the model is not read-only and no request is pending.
        /// </summary>
        private void UpdateInteractivity()
        {
            bool isInteractable = Model?.IsInteactable ?? false;
            Model.ProjectMembersPresenter.Interactable = isInteractable;
            projectMembersMenuElement.Interectable = isInteractable;
            privacyComboboxElement.Interactable = isInteractable;
        }

        /// <summary>
        /// Swapping models unsubscribes and disposes the old one before wiring the new one;
        /// assigning the same instance again is a no-op, and assigning null just detaches.
        /// </summary>
        private PopupModel Model
        {
            get => _model;
            set
            {
                if (_model == value)
                    return;
                if (_model != null)
                {
                    // Unsubscribing comes before Dispose, so the change events raised by the
                    // model's Reset during disposal do not reach this popup.
                    _model.OnChanged -= FireRepaintRequest;
                    _model.ProgressMessage.OnChanged -= SyncData;
                    _model.Messages.OnChanged -= SyncData;
                    _model.ProjectMembersPresenter.OnShowContextMenu -= projectMembersMenuElement.ShowMenu;
                    _model.Dispose();
                }

                _model = value;
                if (_model != null)
                {
                    _model.OnChanged += FireRepaintRequest;
                    // Progress and message changes also sync the message list, while general
                    // changes only request a repaint.
                    _model.ProgressMessage.OnChanged += SyncData;
                    _model.Messages.OnChanged += SyncData;
                    _model.ProjectMembersPresenter.OnShowContextMenu += projectMembersMenuElement.ShowMenu;
                }

                // Repaint is requested even when the new model is null, so the view clears on the
                // next visible frame.
                FireRepaintRequest();
            }
        }

        /// <summary>
        /// Combines the IsPublic flags of several tests: true or false when every test agrees, null
        /// when they differ. Example: public, public, private returns null; two public tests return
        /// true. A null or empty list returns false, which callers read as private.
        /// </summary>
        public static bool? AggregatedPrivacy(IReadOnlyList<IClashesTest> clashTests)
        {
            if (clashTests == null || clashTests.Count == 0)
                return false;
            bool? privacy = clashTests[0].IsPublic;
            for (int i = 1; i < clashTests.Count; i++)
                if (clashTests[i].IsPublic != privacy)
                    return null;
            return privacy;
        }

        /// <summary>
        /// Wires the UI once: hotkeys, OK click, visibility handling, localization updates, the
        /// member context menu and the privacy combo box, then applies the current visibility.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            holder = GetComponent<Canvas>();

            InitializeHotkeys();

            // Close handler runs before the popup hides, and hiding in turn releases the model.
            okElement.onPointerClickWasOccurred += content =>
            {
                closeHandler?.Invoke();
                IsVisible.Value = false;
            };
            IsVisible.OnChanged += UpdateVisibility;
            iGUIHelper.RegisterUI5Msg(IsVisible);
            UIHelper.InitializeGestureSystemOnPanel3d(holder);

            // Sets the combo box title shown when no item is selected, and refreshes it on every
            // language change.
            SetUnselectedTitle();
            Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += SetUnselectedTitle;

            projectMembersMenuElement.Initialize();
            // Choosing a role collapses the context menu first, then asks the model to apply that
            // role to the toggled members.
            projectMembersMenuElement.OnSetRights += rights =>
            {
                projectMembersMenuElement.IsExpanded = false;
                Model?.RequestChangeRoles(rights);
            };

            // Clicks are ignored without a model; the clicked id is turned into a PrivacyEnum with
            // Public as the fallback value and sent to the model.
            privacyComboboxElement.Items.OnItemWasClicked += id =>
            {
                if (Model == null)
                    return;
                var privacy = EnumUtil.FromInt(id, PopupModel.PrivacyEnum.Public);
                Model.RequestChangePrivacyAsync(privacy);
            };
            messageController.Initialize();
            // Applies the initial visibility, so a popup that starts hidden still runs the
            // disappear hooks and disables its canvas.
            UpdateVisibility(IsVisible.Value);
        }
        /// <summary>
        /// Adapter overloads let SyncData subscribe to both typed OnChanged events while ignoring
        /// the payloads.
        /// </summary>
        private void SyncData(string progressMessage) => SyncData();
        private void SyncData(IReadOnlyCollection<MessagesController.MessageData> messages) => SyncData();
        /// <summary>
        /// Pushes model messages into the message controller only when a model exists and no
        /// privacy, role or team rights request is in flight; with a null model the comparison is
        /// false and nothing is assigned.
        /// </summary>
        private void SyncData()
        {
            if (Model?.IsAnyRequestSent == false)
                messageController.Models = Model.Messages.Value;
        }
        private void SetUnselectedTitle() => privacyComboboxElement.UnselecteLocalizedTitle = UserText.Multiple;

        /// <summary>
        /// Nothing is updated while hidden; when visible the context menu is ticked every frame and
        /// a pending repaint is performed once.
        /// </summary>
        private void Update()
        {
            if (!IsVisible.Value)
                return;
            projectMembersMenuElement.Update();
            if (_doesNeedRepaint)
            {
                Repaint();
                _doesNeedRepaint = false;
            }
        }
        /// <summary>
        /// Single-test entry point; wraps the test in a model and shows it.
        /// </summary>
        public void Show(IClashesTest clashTest, bool readonlyMode, Action closeHandler = null)
        {
            var model = new PopupModel(clashTest, membersCollectionView, readonlyMode);
            Show(model, closeHandler);
        }
        /// <summary>
        /// Multi-test entry point; the model aggregates privacy and member roles across all given
        /// tests.
        /// </summary>
        public void Show(IReadOnlyList<IClashesTest> clashTests, bool readonlyMode, Action closeHandler = null)
        {
            var model = new PopupModel(clashTests, membersCollectionView, readonlyMode);
            Show(model, closeHandler);
        }
        /// <summary>
        /// Stores the close handler and attaches the model before raising visibility, so the appear
        /// hooks repaint with the new data.
        /// </summary>
        private void Show(PopupModel model, Action closeHandler)
        {
            this.closeHandler = closeHandler;
            Model = model;
            IsVisible.Value = true;
        }
        /// <summary>
        /// Detaches and disposes the model and clears the displayed messages.
        /// </summary>
        private void Release()
        {
            Model = null;
            messageController.Models = null;
        }

        /// <summary>
        /// Shared access through the project's Singleton helper; IsViewInstantiated reports whether
        /// an instance has been created.
        /// </summary>
        public static ClashAccessRightsPopup Instance => Singleton<ClashAccessRightsPopup>.Instance;
        public static bool IsViewInstantiated => Singleton<ClashAccessRightsPopup>.IsInstantiated();

        /// <summary>
        /// Raised each time the popup appears.
        /// </summary>
        public event Action OnInteracted;

        private void InitializeHotkeys()
        {
            // Registers this popup as a key consumer; whether it receives input is gated by
            // IToggleConsumer.IsActive.
            LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
            hotkeys = GetTriggers();
        }
        private IEnumerable<input2.TriggerData> GetTriggers()
        {
            List<input2.TriggerData> triggers = new List<input2.TriggerData>();
            // Return and Escape are both bound to the OK element, with default options and no
            // modifier keys.
            triggers.Add(input2.TriggerData.Generate(okElement, new[] { new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.Default, Array.Empty<KeyCode>()) }));
            triggers.Add(input2.TriggerData.Generate(okElement, new[] { new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.Default, Array.Empty<KeyCode>()) }));
            return triggers;
        }
        /// <summary>
        /// Input goes first to the members list consumer, then to the context menu when it is
        /// expanded, then to the hotkeys; finally ConsumeAllData is called on the remaining input.
        /// </summary>
        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            Model?.ProjectMembersPresenter.Consumer?.Consume(inputData);
            if (projectMembersMenuElement.IsExpanded)
                projectMembersMenuElement.Consume(inputData);
            input2.Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }
        /// <summary>
        /// Writes the same chain of consumers and hotkeys into the input log, in the order they
        /// handle input.
        /// </summary>
        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            Model?.ProjectMembersPresenter.Consumer?.Fill(log);
            projectMembersMenuElement.Fill(log);
            log.Add(UnityHelpers.FullName(this));
            input2.TriggerData.Fill(log, hotkeys, true);
        }
        /// <summary>
        /// The popup consumes keys only while it is visible.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => IsVisible.Value;

        /// <summary>
        /// Holds the selected tests and the requests in flight, builds the member list, sends
        /// privacy and role changes, and turns the responses into user messages. It stays
        /// subscribed to team and clash API events until disposed.
        /// </summary>
        private sealed class PopupModel : IDisposable
        {
            public enum PrivacyEnum
            {
                /// <summary>
                /// Multiple stands for tests with mixed privacy; Public and Private are 0 and 1,
                /// matching the combo box item ids.
                /// </summary>
                Multiple = -1,
                Public,
                Private
            }

            /// <summary>
            ///     Fired when the essential data is changed.
            /// </summary>
            public event Action OnChanged;

            /// <summary>
            /// When true, IsInteactable is always false and the members presenter is built
            /// read-only.
            /// </summary>
            private readonly bool isReadonlyMode;
            /// <summary>
            /// Selected tests; set in the constructor and nulled by Reset, which makes IsValid
            /// false.
            /// </summary>
            private readonly IEventedProperty<IReadOnlyList<IClashesTest>> ClashTests = new EventedProperty<IReadOnlyList<IClashesTest>>();
            public readonly IEventedProperty<string> ProgressMessage = new EventedProperty<string>();
            public readonly IEventedProperty<IReadOnlyCollection<MessagesController.MessageData>> Messages = new EventedProperty<IReadOnlyCollection<MessagesController.MessageData>>();

            /// <summary>
            /// True while a privacy request or a role request is pending, or while the team manager
            /// is still fetching rights.
            /// </summary>
            public bool IsAnyRequestSent => requestedClashTestPrivacy.HasValue || membersWithRequestedRole != null || project.settings.ProjectTeamManager.Instance.IsRightsRequestInProgress;
            public bool IsInteactable => !isReadonlyMode && !IsAnyRequestSent;

            /// <summary>
            /// Wraps a single test into a one-element list so every code path handles a list of
            /// tests.
            /// </summary>
            public PopupModel(IClashesTest clashTest, ProjectMemberCollectionView collectionView, bool readonlyMode) : this(new List<IClashesTest>() { clashTest }, collectionView, readonlyMode) { }
            /// <summary>
            /// Builds the member list from the current project team, then subscribes to team and
            /// clash API events; Dispose removes the same subscriptions.
            /// </summary>
            public PopupModel(IReadOnlyList<IClashesTest> clashTests, ProjectMemberCollectionView collectionView, bool readonlyMode)
            {
                isReadonlyMode = readonlyMode;

                ClashTests.Value = clashTests;

                var membersCollection = FormProjectMembersCollection(project.settings.ProjectTeamManager.Instance.Team, clashTests);
                ProjectMembersPresenter = new ProjectMemberCollectionPresenter(clashTests, membersCollection, isReadonlyMode, collectionView);

                // Changes to tests, progress and messages all fold into the single OnChanged event
                // that the popup listens to.
                ClashTests.OnChanged += _ => OnChanged?.Invoke();
                ProgressMessage.OnChanged += _ => OnChanged?.Invoke();
                Messages.OnChanged += _ => OnChanged?.Invoke();

                project.settings.ProjectTeamManager.Instance.OnTeamChanged += RequestAdditionalDataAndReload;
                project.settings.ProjectTeamManager.Instance.OnTeamUserChanged += RequestAdditionalData;
                project.settings.ProjectTeamManager.Instance.OnWasChanged += RepaintPopupAndMembersPresenter;

                // The clash API subscription is skipped when no API instance exists, and Dispose
                // checks the same condition before unsubscribing.
                if (ClashesAPI.Instance != null)
                    ClashesAPI.Instance.OnChangedTest += ActualizeData;

                // Asks the team manager for rights, then repaints the member list with whatever
                // data is already there.
                RequestAdditionalData();
                FireRepaintMembersCollectionRequest();
            }

            /// <summary>
            /// Handles change notifications for any test; those not in the selection are ignored. A
            /// change to IsPublic or Editors while a matching request is pending counts down the
            /// waiting counter, and at zero or below the pending state is cleared and the data
            /// reloaded. Otherwise the change came from elsewhere and triggers a reload.
            /// </summary>
            private void ActualizeData(IClashesTest clashTest, ChangedField changedField)
            {
                if (FindClashTest(ClashTests.Value, clashTest.GUID) == null)
                    return;
                Debug.Log($"changes/approve of {changedField} recived\nfor CT: \"{clashTest.Name}\" / {clashTest.GUID}");

                bool needForReload = false;
                if (changedField.HasFlag(ChangedField.IsPublic))
                {
                    if (requestedClashTestPrivacy.HasValue)
                    {
                        // Example: a privacy request changes 3 tests; each confirmation lowers the
                        // counter from 3 to 2 to 1 to 0, and only the last one clears the
                        // requested privacy and reloads.
                        numberOfTestsWaitingResponce--;
                        if (numberOfTestsWaitingResponce <= 0)
                        {
                            requestedClashTestPrivacy = null;
                            ReloadDataAndRepaint();
                        }
                    }
                    else
                        needForReload = true;
                }
                if (changedField.HasFlag(ChangedField.Editors))
                {
                    if (membersWithRequestedRole != null)
                    {
                        numberOfTestsWaitingResponce--;
                        if (numberOfTestsWaitingResponce <= 0)
                        {
                            membersWithRequestedRole = null;
                            ReloadDataAndRepaint();
                        }
                    }
                    else
                        needForReload = true;
                }

                if (needForReload)
                    ReloadDataAndRepaint();
            }

            /// <summary>
            /// Team membership changed: fetch rights again and rebuild the member list from the new
            /// team.
            /// </summary>
            private void RequestAdditionalDataAndReload()
            {
                RequestAdditionalData();
                ReloadData();
            }
            /// <summary>
            /// Rebuilds members from the latest test data, clears the progress message and requests
            /// a popup repaint.
            /// </summary>
            private void ReloadDataAndRepaint()
            {
                ReloadData();
                ProgressMessage.Value = string.Empty;
                OnChanged?.Invoke();
            }
            /// <summary>
            /// Repaints without rebuilding: used when the team manager reports a change and after a
            /// request finishes without waiting for confirmations.
            /// </summary>
            private void RepaintPopupAndMembersPresenter()
            {
                FireRepaintMembersCollectionRequest();
                ProgressMessage.Value = string.Empty;
                OnChanged?.Invoke();
            }

            /// <summary>
            /// Keeps the user's checked members across the rebuild by passing the toggled ids to
            /// the presenter.
            /// </summary>
            private void ReloadData()
            {
                var toggledItemIds = ProjectMembersPresenter.GetToggledItemIds();
                var membersCollection = FormProjectMembersCollection(project.settings.ProjectTeamManager.Instance.Team, ClashTests.Value);
                ProjectMembersPresenter.ReloadData(membersCollection, toggledItemIds);
            }

            private void FireRepaintMembersCollectionRequest() => ProjectMembersPresenter.Repaint();

            /// <summary>
            ///     Resets data to defaults.
            /// </summary>
            private void Reset()
            {
                ClashTests.Value = null;
                numberOfTestsWaitingResponce = 0;
                Messages.Value = null;
                requestedClashTestPrivacy = null; // public/private
                membersWithRequestedRole = null;
                ProgressMessage.Value = string.Empty;
            }
            /// <summary>
            /// Resets state, disposes the members presenter and removes every event subscription
            /// added in the constructor.
            /// </summary>
            public void Dispose()
            {
                Reset();
                ProjectMembersPresenter.Dispose();

                project.settings.ProjectTeamManager.Instance.OnTeamChanged -= RequestAdditionalDataAndReload;
                project.settings.ProjectTeamManager.Instance.OnTeamUserChanged -= RequestAdditionalData;
                project.settings.ProjectTeamManager.Instance.OnWasChanged -= RepaintPopupAndMembersPresenter;

                if (ClashesAPI.Instance != null)
                    ClashesAPI.Instance.OnChangedTest -= ActualizeData;
            }

            /// <summary>
            /// Pairs each team user with the editor entries matching their email across all
            /// selected tests, plus the test count. Example: 2 tests with user X an editor on only
            /// one gives X a one-entry list and a count of 2. Returns null when the team is null or
            /// empty.
            /// </summary>
            private static IEnumerable<ProjectMember> FormProjectMembersCollection(IReadOnlyCollection<TeamUser> teamMembers, IReadOnlyCollection<IClashesTest> clashTests)
            {
                if (teamMembers == null || teamMembers.Count == 0)
                    return null;
                List<ProjectMember> collection = new List<ProjectMember>(teamMembers.Count);
                var clashUsersCache = FormClashUsersCache(clashTests);
                foreach (var item in teamMembers)
                {
                    List<SClashesTestEditor> clashTestParticipation = null;
                    // Users with no editor entry in any test keep a null participation list.
                    clashUsersCache?.TryGetValue(item.EMail, out clashTestParticipation);
                    var member = new ProjectMember(item, clashTestParticipation, clashTests.Count);
                    collection.Add(member);
                }
                return collection;
            }

            /// <summary>
            /// Groups editor entries by email, case-insensitively, across all tests; a user editing
            /// 3 tests gets 3 entries. Returns null when there are no tests or no editors.
            /// </summary>
            private static IDictionary<string, List<SClashesTestEditor>> FormClashUsersCache(IReadOnlyCollection<IClashesTest> clashTests)
            {
                if (clashTests == null || clashTests.Count == 0)
                    return null;
                Dictionary<string, List<SClashesTestEditor>> clashUsersCache = new Dictionary<string, List<SClashesTestEditor>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var clashTest in clashTests)
                {
                    if (clashTest.Editors != null)
                        foreach (var item in clashTest.Editors)
                        {
                            if (clashUsersCache.TryGetValue(item.Email, out List<SClashesTestEditor> cachedList))
                                cachedList.Add(item);
                            else
                                clashUsersCache.Add(item.Email, new List<SClashesTestEditor>() { item });
                        }
                }
                return clashUsersCache.Count > 0 ? clashUsersCache : null;
            }
            /// <summary>
            /// Returns the first editor whose email matches case-insensitively, or null when
            /// nothing matches or the input is missing.
            /// </summary>
            private static SClashesTestEditor? FindClashTestMember(IEnumerable<SClashesTestEditor> clashTestMembers, string email)
            {
                if (clashTestMembers == null || string.IsNullOrEmpty(email))
                    return null;
                foreach (var item in clashTestMembers)
                    if (string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase))
                        return item;
                return null;
            }
            /// <summary>
            /// Linear lookup by GUID; returns null for a null list or when the id is not selected.
            /// </summary>
            private static IClashesTest FindClashTest(IReadOnlyList<IClashesTest> clashTests, Guid clashTestId)
            {
                if (clashTests == null)
                    return null;
                foreach (var item in clashTests)
                    if (item.GUID == clashTestId)
                        return item;
                return null;
            }

            /// <summary>
            /// Handler for user-level team changes; the user argument is not used, and the whole
            /// team's rights are requested again.
            /// </summary>
            private void RequestAdditionalData(TeamUser member)
            {
                RequestAdditionalData();
                FireRepaintMembersCollectionRequest();
            }
            private void RequestAdditionalData() => project.settings.ProjectTeamManager.Instance.RequestTeamRightsAsync();

            /// <summary>
            /// The selection is valid only when the test list exists and is non-empty.
            /// </summary>
            public bool IsValid => ClashTests.Value?.Count > 0;
            /// <summary>
            /// One test shows its name; several show the localized plural format filled with the
            /// count, for example 3 tests give the format with 3; no tests give an empty string.
            /// </summary>
            public string ClashTestTitle => ClashTests.Value != null ? (ClashTests.Value.Count == 1 ? ClashTests.Value[0].Name : string.Format(UserText.ClashTests, ClashTests.Value.Count)) : string.Empty;
            /// <summary>
            /// While a privacy request is pending the requested value is reported, so the combo box
            /// reflects the choice at once; otherwise the tests' own flags are aggregated, with
            /// disagreement giving Multiple.
            /// </summary>
            public PrivacyEnum ClashTestPrivacy
            {
                get
                {
                    if (requestedClashTestPrivacy != null)
                        return requestedClashTestPrivacy.Value;
                    var privacy = AggregatedPrivacy(ClashTests.Value);
                    if (privacy.HasValue)
                        return privacy.Value ? PrivacyEnum.Public : PrivacyEnum.Private;
                    else
                        return PrivacyEnum.Multiple;
                }
            }

            /// <summary>
            /// Owns the member list view state: toggled members, context menu requests and input;
            /// created in the constructor and disposed with the model.
            /// </summary>
            public readonly ProjectMemberCollectionPresenter ProjectMembersPresenter;

            /// <summary>
            /// Number of tests whose change confirmation is still expected; shared by privacy and
            /// role requests and counted down both here and in ActualizeData.
            /// </summary>
            private int numberOfTestsWaitingResponce;

            private PrivacyEnum? requestedClashTestPrivacy;
            /// <summary>
            /// Ignores Multiple, an empty selection and a value equal to the current privacy.
            /// Otherwise sets the progress text, records the requested privacy, sends a request for
            /// each test whose flag differs and waits for all of them. Failed or local tests are
            /// counted down right away; the rest are left for ActualizeData, and if none remain the
            /// request is cleared and the popup repainted.
            /// </summary>
            public async void RequestChangePrivacyAsync(PrivacyEnum privacy)
            {
                if (privacy == PrivacyEnum.Multiple || !IsValid || privacy == ClashTestPrivacy)
                    return;

                Messages.Value = null;
                int numberOfAffectedTests = ClashTests.Value.Count;
                ProgressMessage.Value = privacy == PrivacyEnum.Public ? (numberOfAffectedTests == 1 ? UserText.SettingTheTestPublic : UserText.SettingTestsPublic) : (numberOfAffectedTests == 1 ? UserText.SettingTheTestPrivate : UserText.SettingTestsPrivate);
                requestedClashTestPrivacy = privacy;

                // In debug builds the request is delayed by one second before anything is sent.
                if (Debug.isDebugBuild)
                    await Task.Delay(1000);
                List<IClashesTest> changedTests = new List<IClashesTest>(numberOfAffectedTests);
                List<Task<ResultInfo>> tasks = new List<Task<ResultInfo>>(numberOfAffectedTests);
                foreach (var item in ClashTests.Value)
                {
                    // Only tests whose privacy differs are sent; with mixed tests set to Public,
                    // the already-public ones are skipped. changedTests and tasks keep the same
                    // order, so responses[i] belongs to changedTests[i].
                    if ((item.IsPublic ? PrivacyEnum.Public : PrivacyEnum.Private) != privacy)
                    {
                        var task = ClashesAPI.Instance.SetTestPublicAsync(CancellationToken.None, item, privacy == PrivacyEnum.Public);
                        tasks.Add(task);
                        changedTests.Add(item);
                    }
                }
                numberOfTestsWaitingResponce = changedTests.Count;
                var responses = await Task.WhenAll(tasks);

                // The model may have been disposed while awaiting; an empty selection means stop
                // without touching state.
                if (!IsValid)
                    return;

                Messages.Value = FormErrorMessageForChangePrivacyRequest(responses, changedTests, numberOfAffectedTests, privacy);
                for (int i = 0; i < responses.Length; i++)
                {
                    var response = responses[i];
                    var clashTest = changedTests[i];
                    // Failed requests and local tests are counted down here, so only successful
                    // requests on non-local tests remain for ActualizeData to count down.
                    if (response.IsOk == false || clashTest.IsLocal)
                        numberOfTestsWaitingResponce--;
                }

                if (numberOfTestsWaitingResponce == 0)
                {
                    requestedClashTestPrivacy = null;
                    RepaintPopupAndMembersPresenter();
                }
            }

            /// <summary>
            /// Builds user messages from the responses; returns null when the response and test
            /// counts differ or when nothing is worth reporting. numberOfAffectedTests is the whole
            /// selection size and chooses singular or plural wording.
            /// </summary>
            private static IReadOnlyCollection<MessagesController.MessageData> FormErrorMessageForChangePrivacyRequest(IReadOnlyList<ResultInfo> responses, IReadOnlyList<IClashesTest> clashTests, int numberOfAffectedTests, PrivacyEnum requestedPrivacy)
            {
                if (responses == null || responses.Count != clashTests?.Count)
                    return null;

                var (affectedTests, failedRequests) = AnalizeResponses(responses, clashTests);

                List<MessagesController.MessageData> messages = new List<MessagesController.MessageData>();
                // The success line is added only for a partial result, when some tests changed and
                // others failed.
                if (affectedTests.Count > 0 && failedRequests.Count > 0)
                {
                    string format = requestedPrivacy == PrivacyEnum.Public ? UserText.TestsWereSetPublic : UserText.TestsWereSetPrivate;

                    string testsNames = FormClashTestNames(affectedTests);
                    string message = string.Format(format, testsNames);

                    MessagesController.MessageData messageData =
                        new MessagesController.MessageData(MessagesController.MessageTypeEnum.Success, message);
                    messages.Add(messageData);
                }
                if (failedRequests.Count > 0)
                {
                    string format = requestedPrivacy == PrivacyEnum.Public ? (numberOfAffectedTests == 1 ? UserText.CantSetTheTestPublic : UserText.CantSetTheTestsPublic) : (numberOfAffectedTests == 1 ? UserText.CantSetTheTestPrivate : UserText.CantSetTheTestsPrivate);
                    // One error message per distinct failure code, formatted with the reason text
                    // and the names of the tests that failed with that code.
                    foreach (var item in failedRequests)
                    {
                        string requestError = SkipContextBase.GetReason(item.Key, string.Empty);
                        string testsNames = FormClashTestNames(item.Value);
                        string message = string.Format(format, requestError, testsNames);

                        MessagesController.MessageData messageData =
                            new MessagesController.MessageData(MessagesController.MessageTypeEnum.Error, message);
                        messages.Add(messageData);
                    }
                }
                return messages?.Count > 0 ? messages : null;
            }

            /// <summary>
            /// Splits responses by index into succeeded tests and failed tests grouped by result
            /// code. Example: responses ok, error A, error A for tests T1, T2, T3 give affected
            /// [T1] and failures {A: [T2, T3]}.
            /// </summary>
            private static (IReadOnlyList<IClashesTest> affectedTests, IDictionary<Result, IList<IClashesTest>> failedRequests) AnalizeResponses(IReadOnlyList<ResultInfo> responses, IReadOnlyList<IClashesTest> clashTests)
            {
                List<IClashesTest> affectedTests = new List<IClashesTest>();
                Dictionary<Result, IList<IClashesTest>> failedRequests = new Dictionary<Result, IList<IClashesTest>>();

                for (int i = 0; i < responses.Count; i++)
                {
                    var response = responses[i];
                    var clashTest = clashTests[i];
                    if (response.IsOk)
                        affectedTests.Add(clashTest);
                    else
                    {
                        if (failedRequests.TryGetValue(response.res, out var cachedList))
                            cachedList.Add(clashTest);
                        else
                        {
                            cachedList = new List<IClashesTest> { clashTest };
                            failedRequests.Add(response.res, cachedList);
                        }
                    }
                }
                return (affectedTests, failedRequests);
            }
            /// <summary>
            /// Builds a list of fake responses: each is either ResultOk or a random code from the
            /// range -50 to -4, with about even odds.
            /// </summary>
            private static IReadOnlyList<ResultInfo> GenerateRandomResponses(int numberOfClashTests)
            {
                List<ResultInfo> responses = new List<ResultInfo>(numberOfClashTests);
                for (int i = 0; i < numberOfClashTests; i++)
                {
                    Result mockRes = UnityEngine.Random.Range(0f, 1f) > .5f ? (Result)UnityEngine.Random.Range(-50, -3) : Result.ResultOk;
                    responses.Add(new ResultInfo(mockRes, null, null));
                }
                return responses;
            }

            /// <summary>
            /// Applies one role to every toggled member that does not already hold it, across all
            /// selected tests. Changed members get requestedRole set so the list can show them as
            /// pending, and a test is sent new editors only when its editor list really changes.
            /// The counting down and completion handling matches the privacy request.
            /// </summary>
            public async void RequestChangeRoles(ProjectMember.ClashTestRoleEnum role)
            {
                if (!IsValid)
                    return;

                Messages.Value = null;
                ProgressMessage.Value = string.Empty;

                var affectedMembers = ProjectMembersPresenter.GetToggledItems();
                // Counted before members already holding the role are removed, so the progress
                // text and messages use the full toggled count. Example: 3 toggled, 1 already
                // holding the role gives 2 updated members and a count of 3.
                int numberOfAffectedMembers = affectedMembers?.Count ?? 0;
                affectedMembers?.RemoveAll(e => e.ClashTestRole == role);

                // Nothing is sent when no toggled member needs a change; only the messages and
                // progress text have been cleared.
                if (affectedMembers == null || affectedMembers.Count == 0)
                    return;
                foreach (var item in affectedMembers)
                    item.requestedRole = role;
                FireRepaintMembersCollectionRequest();

                ProgressMessage.Value = string.Format(UserText.SettingRolesForMembers, numberOfAffectedMembers);

                // Marks a role request as pending, which makes IsAnyRequestSent true and locks the
                // UI until the confirmations arrive.
                membersWithRequestedRole = affectedMembers;

                int numberOfAffectedTests = ClashTests.Value.Count;
                List<IClashesTest> changedTests = new List<IClashesTest>(numberOfAffectedTests);
                List<Task<ResultInfo>> tasks = new List<Task<ResultInfo>>(numberOfAffectedTests);
                foreach (var item in ClashTests.Value)
                {
                    var currentTestUsers = item.Editors;

                    var updatedTestUsers = FormEditorsTakingPartInClashTest(currentTestUsers, affectedMembers, role);
                    // Same instance or both null means no change; otherwise a null list on one
                    // side, or a different sequence of editor entries, counts as a change.
                    if (!ReferenceEquals(currentTestUsers, updatedTestUsers))
                        if (updatedTestUsers == null || currentTestUsers == null || !updatedTestUsers.SequenceEqual(currentTestUsers))
                        {
                            changedTests.Add(item);
                            var task = ClashesAPI.Instance.SetTestEditorsAsync(CancellationToken.None, item, updatedTestUsers);
                            tasks.Add(task);
                        }
                }
                numberOfTestsWaitingResponce = changedTests.Count;
                if (Debug.isDebugBuild)
                    await Task.Delay(1000);
                var responses = await Task.WhenAll(tasks);

                // The model may have been disposed during the awaits; stop without touching state.
                if (!IsValid)
                    return;

                Messages.Value = FormErrorMessageForChangeRolesRequest(responses, changedTests, numberOfAffectedTests, numberOfAffectedMembers);
                for (int i = 0; i < responses.Length; i++)
                {
                    var response = responses[i];
                    var clashTest = changedTests[i];
                    // Failed and local tests are counted down at once; the rest wait for Editors
                    // notifications in ActualizeData.
                    if (response.IsOk == false || clashTest.IsLocal)
                        numberOfTestsWaitingResponce--;
                }

                if (numberOfTestsWaitingResponce == 0)
                {
                    membersWithRequestedRole = null;
                    RepaintPopupAndMembersPresenter();
                }
            }

            /// <summary>
            /// Collects the member's editor entry from each test where their email appears; returns
            /// null when there is none or the inputs are null.
            /// </summary>
            private static List<SClashesTestEditor> ActualizeEdtorsForProjectMember(ProjectMember member, IReadOnlyList<IClashesTest> clashTests)
            {
                if (member == null || clashTests == null)
                    return null;
                List<SClashesTestEditor> updated = new List<SClashesTestEditor>(clashTests.Count);
                foreach (var item in clashTests)
                {
                    var editor = FindClashTestMember(item.Editors, member.Email);
                    if (editor != null)
                        updated.Add(editor.Value);
                }
                if (updated?.Count <= 0)
                    return null;
                return updated;
            }

            /// <summary>
            /// Rebuilds one test's editor list for the role change, matching emails
            /// case-insensitively. Example: current [a as 0, b as 1], changed {B, c}, a
            /// non-administrator role gives [a as 0, b as 1, c as 1]; with NoRights it gives [a].
            /// Existing editors keep their position, newly added members are appended, and an empty
            /// result becomes null.
            /// </summary>
            private static List<SClashesTestEditor> FormEditorsTakingPartInClashTest(IEnumerable<SClashesTestEditor> currentTestUsers, IReadOnlyCollection<ProjectMember> changedMembers, ProjectMember.ClashTestRoleEnum newRole)
            {
                HashSet<string> changedMembersEmails = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var item in changedMembers)
                    changedMembersEmails.Add(item.Email);

                var newTestUsers = new List<SClashesTestEditor>();
                if (currentTestUsers != null)
                    foreach (var item in currentTestUsers)
                    {
                        string email = item.Email;
                        if (changedMembersEmails.Contains(email))
                        {
                            // Each matched email is removed so that only members not yet on the
                            // test are left for appending below.
                            changedMembersEmails.Remove(email);
                            if (newRole != ProjectMember.ClashTestRoleEnum.NoRights)
                            {
                                // Permission 0 is written for the test administrator role and 1
                                // for any other role that keeps rights.
                                int permission = newRole == ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator ? 0 : 1;
                                var editor = new SClashesTestEditor { Email = email, Permission = permission };
                                newTestUsers.Add(editor);
                            }
                        }
                        else
                            newTestUsers.Add(item);
                    }
                // NoRights only removes entries and never adds new editors.
                if (newRole != ProjectMember.ClashTestRoleEnum.NoRights)
                {
                    foreach (var item in changedMembersEmails)
                    {
                        int permission = newRole == ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator ? 0 : 1;
                        var editor = new SClashesTestEditor { Email = item, Permission = permission };
                        newTestUsers.Add(editor);
                    }
                }
                return newTestUsers.Count > 0 ? newTestUsers : null;
            }

            /// <summary>
            /// Members with a pending role request; non-null means a role request is in flight, and
            /// it is cleared when the confirmations finish.
            /// </summary>
            private IEnumerable<ProjectMember> membersWithRequestedRole;
            /// <summary>
            /// Builds user messages for a role request. Unlike privacy, a success line is added
            /// whenever any test succeeded; the per-test wording is chosen when more than one test
            /// is selected and something failed. Error lines are grouped by result code, as for
            /// privacy.
            /// </summary>
            private static IReadOnlyCollection<MessagesController.MessageData> FormErrorMessageForChangeRolesRequest(IReadOnlyList<ResultInfo> responses, IReadOnlyList<IClashesTest> clashTests, int numberOfAffectedTests, int numberOfAffectedMembers)
            {
                if (responses == null || responses.Count != clashTests?.Count)
                    return null;

                var (affectedTests, failedRequests) = AnalizeResponses(responses, clashTests);

                List<MessagesController.MessageData> messages = new List<MessagesController.MessageData>();
                if (affectedTests.Count > 0)
                {
                    string format = numberOfAffectedTests > 1 && failedRequests.Count > 0 ? UserText.TestsRolesWereSetForMembers : UserText.RolesWereSetForMembers;

                    string testsNames = FormClashTestNames(affectedTests);
                    string message = string.Format(format, numberOfAffectedMembers, testsNames);

                    MessagesController.MessageData messageData =
                        new MessagesController.MessageData(MessagesController.MessageTypeEnum.Success, message);
                    messages.Add(messageData);
                }
                if (failedRequests.Count > 0)
                {
                    string format = numberOfAffectedTests > 1 ? UserText.TestsCantSetRolesForMembers : UserText.CantSetRolesForMembers;
                    foreach (var item in failedRequests)
                    {
                        string testsNames = FormClashTestNames(item.Value);
                        string requestError = SkipContextBase.GetReason(item.Key, string.Empty);
                        string message = string.Format(format, numberOfAffectedMembers, requestError, testsNames);

                        MessagesController.MessageData messageData =
                            new MessagesController.MessageData(MessagesController.MessageTypeEnum.Error, message);
                        messages.Add(messageData);
                    }
                }
                return messages?.Count > 0 ? messages : null;
            }
            /// <summary>
            /// Joins quoted test names with a comma and a space; for tests named A and B the result
            /// is "A", "B", and a null or empty input gives an empty string.
            /// </summary>
            private static string FormClashTestNames(IEnumerable<IClashesTest> clashesTests)
            {
                if (clashesTests == null)
                    return string.Empty;
                string names = string.Empty;
                foreach (var item in clashesTests)
                {
                    string itemName = $"\"{item.Name}\"";
                    names += string.IsNullOrEmpty(names) ? itemName : $", {itemName}";
                }
                return names;
            }
        }
    }
}
