/*
 * Drives a selectable, sortable and searchable list of project members for clash-test access
 * rights, with one private presenter per member feeding a GroupsListGeneric list controller. The
 * constructor wires the view's events, restores the sort mode from PlayerPrefs and loads the
 * members; Dispose releases items and the view, then saves the sort mode back. Toggle state lives
 * on each presenter, while ToggledItemsCounter keeps a running count that drives the select-all
 * block. Locked members, meaning administrators, the current user and everyone in read-only mode,
 * can't stay toggled. Each presenter's sort key joins a group prefix for the chosen mode with its
 * caption, and the search filter marks captions that don't match a wildcard pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using amazon.lib;
using static amazon.lib.RevisionControl;
using aux;
using input2;
using JetBrains.Annotations;
using project.settings;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using vim;
using EnumUtil = aux.EnumUtil;
using Vector2 = UnityEngine.Vector2;

namespace clashes
{
    public sealed class ProjectMemberCollectionPresenter : IDisposable
    {
        public enum WayOfSortingEnum
        {
            ByName = 0,
            ByCanView = 1,
            ByClashTestRole = 2,
            Default = ByClashTestRole
        }

        private readonly ProjectMemberCollectionView view;
        private GroupsListGeneric<ProjectMemberPresenter> itemController;
        private readonly List<ProjectMemberPresenter> itemPresenters = new List<ProjectMemberPresenter>();
        private readonly IEventedProperty<int> ToggledItemsCounter = new EventedProperty<int>();
        /// <summary>
        /// Changing the value calls UpdateSorting, which re-keys every presenter and reorders the
        /// list.
        /// </summary>
        private readonly IEventedProperty<WayOfSortingEnum> WayOfSorting = new EventedProperty<WayOfSortingEnum>(WayOfSortingEnum.Default);
        private const string wayOfSortingKey = "ClashAccessRightsPopup.WayOfSorting";

        public bool IsActive
        {
            get { return view.IsVisible(); }
            set
            {
                // Setting false also releases all item presenters, so a later activation needs
                // ReloadData to show members again.
                if (IsActive == value)
                    return;

                if (view != null)
                    view.ListBuilder.IsActive = value;
                
                if (!value)
                    Release();
            }
        }

        public bool Interactable
        {
            set
            {
                view.Interactable = value;
                // Items become passive whenever the list isn't interactable, and FullRefresh
                // redraws them with that state.
                itemPresenters.ForEach(p => p.IsPassive = value == false);
                itemController.FullRefresh(itemPresenters);
            }
        }

        public IConsumer Consumer => itemController;

        private readonly bool isReadonyMode;
        private readonly IReadOnlyList<IClashesTest> clashTests;

        public ProjectMemberCollectionPresenter(IReadOnlyList<IClashesTest> clashTests, [CanBeNull] IEnumerable<ProjectMember> members, bool readonlyMode, [CanBeNull] ProjectMemberCollectionView view)
        {
            this.clashTests = clashTests;
            this.isReadonyMode = readonlyMode;
            this.view = view;

            InitializeItemsController();

            // Runs before the OnChanged subscription below, so restoring the saved mode fires no
            // handler of this class; presenters created later read WayOfSorting directly.
            DeserializeInPersistentStorage();

            view.OnSelectAllClicked += SelectAllHandler;
            view.OnFilterValueChanged += FilterChangedHandler;

            view.OnRequestProjectMembers += () =>
            {
                // The repaint runs right after the request starts, so RepaintWarning can show the
                // loading text while rights are still in progress.
                ProjectTeamManager.Instance.RequestTeamRightsAsync();
                Repaint();
            };

            view.OnWayOfSortingClicked += wayOfSorting => WayOfSorting.Value = wayOfSorting;

            ToggledItemsCounter.OnChanged += RepaintSelectAll;
            WayOfSorting.OnChanged += UpdateSorting;

            // The first load starts with nothing toggled.
            LoadData(members, null);

            view.OnViewWillAppear();
        }

        private void SerializeInPersistentStorage()
        {
            // Stored as the enum's int value under wayOfSortingKey and read back by
            // DeserializeInPersistentStorage.
            var wayOfSortingAsText = (int)WayOfSorting.Value;
            PlayerPrefs.SetInt(wayOfSortingKey, wayOfSortingAsText);
        }

        private void DeserializeInPersistentStorage()
        {
            var wayOfSortingAsText = PlayerPrefs.GetInt(wayOfSortingKey, (int)WayOfSortingEnum.Default);
            var wayOfSorting = EnumUtil.FromInt<WayOfSortingEnum>(wayOfSortingAsText, WayOfSortingEnum.Default);
            WayOfSorting.Value = wayOfSorting;
        }

        public void ReloadData([CanBeNull] IEnumerable<ProjectMember> members, [CanBeNull] ICollection<string> selecetedMemberIds)
        {
            LoadData(members, selecetedMemberIds);
            // New presenters start unfiltered, so the current search text is applied again after
            // the reload.
            FilterChangedHandler(view?.SearchFilterValue);
        }

        private void LoadData([CanBeNull] IEnumerable<ProjectMember> members, [CanBeNull] ICollection<string> selecetedMemberIds)
        {
            // Release deactivates the list controller; it is reactivated only after the new
            // presenters are filled.
            Release();
            if (members != null)
                FillItemsController(clashTests, members, selecetedMemberIds);
            itemController.IsActive = true;

            Repaint();
        }

        private int InteracableItemsCounter { get; set; } = 0;

        /// <summary>
        /// Multi-operations are on, so Enter and clicks can affect several items, whose changes
        /// come back through ProccessToggledItems.
        /// </summary>
        private void InitializeItemsController()
        {
            itemController = new GroupsListGeneric<ProjectMemberPresenter>(view.ListBuilder);
            itemController.ToggleMultiOpertaions(true);
            itemController.OnItemsSelectedByEnter += this.ProccessToggledItems;
        }

        private void FillItemsController(IReadOnlyList<IClashesTest> clashTests, IEnumerable<ProjectMember> members, [CanBeNull] ICollection<string> toggledIds)
        {
            InteracableItemsCounter = 0;
            foreach (var model in members)
            {
                var id = model.Email;
                // Toggled state is matched by email, which also serves as the member id in
                // GetToggledItemIds.
                var isModelToggled = toggledIds?.Contains(id) ?? false;

                var presenter = CreateItemPresenter(model, clashTests, isModelToggled, isReadonyMode);
                itemPresenters.Add(presenter);
                if (!presenter.IsLocked)
                    InteracableItemsCounter += 1;
            }

            // Set from the id count; LoadData's following Repaint recounts the presenters that are
            // actually toggled.
            ToggledItemsCounter.Value = toggledIds?.Count ?? 0;
        }

        /// <summary>
        /// Recomputes everything that depends on roles, which can change once access rights arrive:
        /// locked presenters are forced off, both counters are recounted and sort keys are rebuilt
        /// before the full refresh.
        /// </summary>
        private void RepaintCollection()
        {
            InteracableItemsCounter = 0;
            int toggledItemsCounter = 0;
            foreach (var presenter in itemPresenters)
            {
                if (presenter.IsLocked)
                    presenter.Toggle(false);
                else
                    InteracableItemsCounter += 1;

                if (presenter.IsToggled)
                    toggledItemsCounter += 1;

                presenter.UpdateSorting(WayOfSorting.Value);
            }

            ToggledItemsCounter.Value = toggledItemsCounter;
            itemController.FullRefresh(itemPresenters);
        }

        private void RepaintSelectAll(int toggledItemsCounter)
        {
            // Passes the toggled, interactable and total counts so the view can draw the
            // select-all state.
            view?.RepaintSelectionBlock(toggledItemsCounter, InteracableItemsCounter, itemPresenters.Count);
        }

        private void UpdateSorting(WayOfSortingEnum wayOfSorting)
        {
            foreach (var presenter in itemPresenters)
                presenter.UpdateSorting(wayOfSorting);
            // Sort keys must be updated before ReOrder, since ordering reads each presenter's
            // orderInGroup.
            itemController.ReOrder();

            RepaintOrderVisualization(wayOfSorting);
        }

        private void RepaintOrderVisualization(WayOfSortingEnum wayOfSorting)
        {
            view?.RepaintOrderBlock(wayOfSorting);
        }

        private ProjectMemberPresenter CreateItemPresenter(ProjectMember data, IReadOnlyList<IClashesTest> clashTests, bool isToggled, bool readonlyMode)
        {
            var wayOfSorting = WayOfSorting.Value;
            var presenter = new ProjectMemberPresenter(data, clashTests, isToggled, wayOfSorting, readonlyMode, view.ItemPrefab);
            // The list controller turns the click into the set of affected items, which may be
            // null, and ProccessToggledItems applies them.
            presenter.OnClick += () => this.ProccessToggledItems(itemController.Presenter_OnClick(presenter));
            presenter.OnBeginHover += () => OnBeginHoverProjectMemberItem(presenter);
            presenter.OnEndHover += () => OnEndHoverProjectMemberItem(presenter);
            presenter.OnRightClick += () => OnRightClickHandler(presenter);
            return presenter;
        }

        private void RepaintWarning()
        {
            var loadingAccessRights = ProjectTeamManager.Instance.IsRightsRequestInProgress ? UserText.LoadingAccessRights : string.Empty;
            // The result is null while a request is running, when no result exists yet or when it
            // succeeded; only a failed result produces the error text.
            var result = ProjectTeamManager.Instance.IsRightsRequestInProgress || ProjectTeamManager.Instance.TeamRightsRequestResult is null or Result.Success ? null : ProjectTeamManager.Instance.TeamRightsRequestResult;
            var cantLoadAccessRights = result != null ? string.Format(UserText.CantLoadAccessRights, SkipContextBase.GetReason(result.Value, string.Empty)) : string.Empty;
            view?.RepaintCollectionBlock(loadingAccessRights, cantLoadAccessRights);
        }

        public void Repaint()
        {
            RepaintCollection();
            RepaintSelectAll(ToggledItemsCounter.Value);
            RepaintOrderVisualization(WayOfSorting.Value);
            
            RepaintWarning();
        }

        public void Release()
        {
            foreach (var item in itemPresenters)
                item.Release();
            itemPresenters.Clear();
            InteracableItemsCounter = 0;

            itemController.IsActive = false;
            // Resetting the counter notifies RepaintSelectAll through OnChanged.
            ToggledItemsCounter.Value = 0;
        }

        public void Dispose()
        {
            Release();
            view.Release();
            SerializeInPersistentStorage();
        }

        /// <summary>
        /// When nothing is toggled, every unlocked item is toggled on; otherwise everything is
        /// cleared. Example: five items with two locked and none toggled end with three toggled and
        /// a counter of 3; with any item toggled, the counter goes to 0. Nothing happens when every
        /// item is locked.
        /// </summary>
        private void SelectAllHandler()
        {
            if (InteracableItemsCounter > 0)
            {
                var state = ToggledItemsCounter.Value == 0;
                itemPresenters.ForEach(p => p.Toggle(state && !p.IsLocked));
                ToggledItemsCounter.Value = state ? InteracableItemsCounter : 0;
            }
        }

        /// <summary>
        /// Each entry's IsToggled is the requested state and the presenter's IsToggled is the old
        /// one. Locked entries are handed back their old state and skipped. The others change the
        /// counter by their difference: turning two on and one off adds 1.
        /// </summary>
        private void ProccessToggledItems([CanBeNull] IList<ToggleDataStruct<ProjectMemberPresenter>> affectedItems)
        {
            if (affectedItems is null)
                return;

            int toggledItemsDelta = 0;

            foreach (var tds in affectedItems)
            {
                var oldState = tds.data.IsToggled;
                if (tds.data.IsLocked)
                {
                    tds.Toggle(oldState);
                    continue;
                }
                var newState = tds.IsToggled;
                if (oldState != newState)
                {
                    if (newState)
                        ++toggledItemsDelta;
                    else
                        --toggledItemsDelta;
                }
                tds.data?.Toggle(newState);
            }

            ToggledItemsCounter.Value += toggledItemsDelta;
            Debug.Log($"recalculate toggled items, changed items: {affectedItems.Count}, toggled delta: {toggledItemsDelta}, toggled: {ToggledItemsCounter.Value}");
        }

        private void OnBeginHoverProjectMemberItem(ProjectMemberPresenter presenter)
        {
            if (presenter.IsLocked)
                return;
            
            itemController.SelectSpecificPresenterPassive(presenter);
        }

        private void OnEndHoverProjectMemberItem(ProjectMemberPresenter presenter)
        {
            if (presenter.IsLocked)
                return;

            itemController.DeselectSpecificPresenterPassive(presenter);
        }

        public event Action<Vector2> OnShowContextMenu;

        /// <summary>
        /// Right-clicking an untoggled item narrows the selection to that item alone so the context
        /// menu acts on it; a right-click on an already toggled item keeps the multi-selection.
        /// </summary>
        private void OnRightClickHandler(ProjectMemberPresenter presenter)
        {
            if (presenter.IsLocked)
                return;

            if (!presenter.IsToggled)
            {
                itemPresenters.ForEach(p => p.Toggle(false));
                presenter.Toggle(true);
                ToggledItemsCounter.Value = 1;
            }

            OnShowContextMenu?.Invoke(UnityHelpers.screenMousePosition);
        }

        /// <summary>
        /// Null when nothing is toggled; otherwise the list's capacity is taken from the running
        /// counter.
        /// </summary>
        [CanBeNull]
        public List<ProjectMember> GetToggledItems()
        {
            if (ToggledItemsCounter.Value == 0) return null;
            var data = new List<ProjectMember>(ToggledItemsCounter.Value);
            foreach (var p in itemPresenters)
                if (p.IsToggled)
                    data.Add(p.data);

            return data;
        }

        [CanBeNull]
        public ICollection<string> GetToggledItemIds()
        {
            if (ToggledItemsCounter.Value == 0) return null;
            var data = new HashSet<string>();
            foreach (var p in itemPresenters)
                if (p.IsToggled)
                    data.Add(p.data.Email);

            return data;
        }

        /// <summary>
        /// An empty or null value clears every mark. Otherwise the wildcard text becomes a
        /// case-insensitive regex, and presenters whose caption doesn't match get isFiltered set.
        /// </summary>
        private void FilterChangedHandler(string value)
        {
            Regex wildcardRegex = null;
            if (!string.IsNullOrEmpty(value))
                wildcardRegex = TypeHelper.WildcardToRegex(value, RegexOptions.IgnoreCase);

            foreach (var p in itemPresenters)
                p.isFiltered = wildcardRegex != null && GetIsFilteredBySearch(p, wildcardRegex);

            itemController?.ReOrder();
        }

        private bool GetIsFilteredBySearch(ProjectMemberPresenter presenter, Regex wildcardRegex)
        {
            var data = presenter.Caption;
            return !wildcardRegex.IsMatch(data);
        }

        private sealed class ProjectMemberPresenter : ListItemPresenter6<ProjectMemberView, ProjectMember>
        {
            public event Action OnRightClick;

            private readonly bool isReadonlyMode;
            private readonly IReadOnlyList<IClashesTest> clashTests;

            /// <summary>
            /// True for any known role except NoRights. For NoRights, a member without
            /// view_public_clash_test can't view, and otherwise
            /// ClashAccessRightsPopup.AggregatedPrivacy decides. With no role yet, the result is
            /// true when the member's test list covers every test, and null otherwise.
            /// </summary>
            public bool? CanView
            {
                get
                {
                    var role = ClashTestRole;
                    if (role.HasValue)
                    {
                        if (role != ProjectMember.ClashTestRoleEnum.NoRights)
                            return true;

                        var canView = data.Permissions?.view_public_clash_test;
                        if (canView != true)
                            return false;

                        return ClashAccessRightsPopup.AggregatedPrivacy(clashTests);
                    }
                    if (clashTests.Count == data.takingPartInClashTests.Count)
                        return true;

                    return null;
                }
            }

            public ProjectMember.ClashTestRoleEnum? ClashTestRole => data.ClashTestRole;

            /// <summary>
            /// Locks project administrators, all-tests administrators and the current user (matched
            /// by email, ignoring case), and locks everyone in read-only mode.
            /// </summary>
            public bool IsLocked
            {
                get
                {
                    var role = ClashTestRole;
                    var isAnAllTestsAdministrator = role == ProjectMember.ClashTestRoleEnum.AllTestsAdministrator;
                    var isAProjectAdministrator = role == ProjectMember.ClashTestRoleEnum.ProjectAdministrator;
                    var isLoggedUserAProjectAdministrator = isAProjectAdministrator || string.Equals(data.Email, UserInfo.CurrentUser.EMail, StringComparison.OrdinalIgnoreCase);
                    var isAnAdministrator = isAnAllTestsAdministrator || isLoggedUserAProjectAdministrator;
                    var isPermanentlyLocked = isAnAdministrator || isReadonlyMode;
                    return isPermanentlyLocked;
                }
            }

            public bool IsPassive { get; set; }

            public ProjectMemberPresenter(ProjectMember data, [NotNull] IReadOnlyList<IClashesTest> clashTests, bool isToggled, ProjectMemberCollectionPresenter.WayOfSortingEnum wayOfSorting, bool readonlyMode, [NotNull] ProjectMemberView prefab) : base(prefab, data, string.Empty)
            {
                this.clashTests = clashTests;
                isReadonlyMode = readonlyMode;
                isFiltered = false;
                // The toggle and sort key are set at construction, using the sort mode that was
                // current when the presenter was created.
                Toggle(isToggled);
                UpdateSorting(wayOfSorting);
            }

            protected override void SubscribeForView()
            {
                base.SubscribeForView();
                // Paired with the removal in UnsubscribeFromView, so recycled views don't keep
                // calling a released presenter.
                View.OnRightClick += RightClickDispatcher;
            }

            protected override void UnsubscribeFromView()
            {
                base.UnsubscribeFromView();
                View.OnRightClick -= RightClickDispatcher;
            }

            private void RightClickDispatcher() => OnRightClick?.Invoke();

            protected override string GetCaption()
            {
                return data.Name;
            }

            /// <summary>
            /// The key is a group prefix plus the caption. Example: sorting ByClashTestRole gives a
            /// test result editor captioned C the key role.03.C; ByName gives every item name.C, so
            /// the caption alone decides the order.
            /// </summary>
            public void UpdateSorting(ProjectMemberCollectionPresenter.WayOfSortingEnum wayOfSorting)
            {
                string order = wayOfSorting switch
                {
                    ProjectMemberCollectionPresenter.WayOfSortingEnum.ByName => "name",
                    ProjectMemberCollectionPresenter.WayOfSortingEnum.ByCanView => canview2order(CanView),
                    ProjectMemberCollectionPresenter.WayOfSortingEnum.ByClashTestRole => role2order(ClashTestRole),
                    _ => role2order(ClashTestRole)
                };

                orderInGroup = order + "." + Caption;
            }

            protected override void RefreshView()
            {
                if (View == null)
                    return;

                var footer = string.Empty;
                var role = role2string(ClashTestRole);

                View.Refresh(Caption, IsSelected, IsToggled, CanView, role, footer, IsLocked, IsPassive);
            }

            /// <summary>
            /// Members who can view come first, then those who can't, then undetermined ones.
            /// </summary>
            private static string canview2order(bool? canView)
            {
                if (!canView.HasValue)
                    return "can.view.2";

                return canView.Value ? "can.view.0" : "can.view.1";
            }

            /// <summary>
            /// Known roles get 00 to 09 and an undetermined role gets 99, so unresolved members
            /// group last.
            /// </summary>
            private static string role2order(ProjectMember.ClashTestRoleEnum? value)
            {
                return value switch
                {
                    ProjectMember.ClashTestRoleEnum.ProjectAdministrator => "role.00",
                    ProjectMember.ClashTestRoleEnum.AllTestsAdministrator => "role.01",
                    ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator => "role.02",
                    ProjectMember.ClashTestRoleEnum.TestResultEditor => "role.03",
                    ProjectMember.ClashTestRoleEnum.NoRights => "role.09",
                    _ => "role.99"
                };
            }

            /// <summary>
            /// A null role shows no text, while any value outside the enum shows the Unknown text.
            /// </summary>
            private static string role2string(ProjectMember.ClashTestRoleEnum? value)
            {
                return value switch
                {
                    ProjectMember.ClashTestRoleEnum.ProjectAdministrator => UserText.ProjectAdministrator,
                    ProjectMember.ClashTestRoleEnum.AllTestsAdministrator => UserText.ClashAdministrator,
                    ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator => UserText.TestAdministrator,
                    ProjectMember.ClashTestRoleEnum.TestResultEditor => UserText.ClashResultsEditor,
                    ProjectMember.ClashTestRoleEnum.NoRights => UserText.NoRights,
                    null => null,
                    _ => UserText.Unknown
                };
            }
        }
    }
}
