/*
 * Drives the project sharing screen, where the team is listed, new members are invited at a chosen
 * right level, existing members' rights are changed or removed, and server outcomes are shown as
 * messages. Team and license data come from ProjectTeamManager. Their change events, subscribed
 * only while the screen is visible, rebuild the right-level selector and the user list through
 * RefreshModel and RefreshUserList. User actions start asynchronous processes that are queued with
 * a callback. Update polls that queue each frame, runs callbacks as processes complete and locks
 * the screen while any are pending. The nested Controller ties the screen into the screen-state
 * flow and backs out of it when viewing permissions are lost.
 */
using @async;
using amazon.lib;
using application.logic;
using aux;
using project.settings;
using services;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using TeamUser = ralveto.Project.TeamUser;
using ProjectTeamRoleInviteResult = amazon.lib.RevisionControl.ProjectTeamRoleInviteResult;

namespace ui5
{
    using Marker = vim.Marker;
    public sealed class ShareProjectScreen2 : EditProjectScreen
    {
        [Header("specific")]
        [SerializeField] private CanvasGroup screenBlocker;
        [Space]
        [SerializeField] private InviteController inviteController;
        [SerializeField] private Button inviteElement;
        [Space]
        [SerializeField] private AssignRightsDropdown rigthLevelSelector2;
        /// <summary>
        /// Opens the screen for managing right levels; RefreshManageRightsLevelAccessability
        /// enables it.
        /// </summary>
        [SerializeField] private Button manageRightsLevel;
        [Space]
        [SerializeField] private FilteredScrollSharing usersList;
        [SerializeField] private MultilineMessageController messageController;

        /// <summary>
        /// Pending asynchronous operations, each paired with the callback that reports its outcome;
        /// Update drains this list.
        /// </summary>
        private List<Process> runningProcceses = new List<Process>();
        /// <summary>
        /// Queue size seen on the previous unminimized frame, so the busy and interactable flags
        /// are written only when the count changes.
        /// </summary>
        private int lastProcesses;

        protected override void Awake()
        {
            base.Awake();
            // These handlers are wired once and never removed, so they stay attached for the life
            // of the component.
            usersList.OnUserDelete += HandleRemoveUserClick;
            usersList.OnUserRightsChange += HandleUserRightsSelected;
            usersList.OnUserInfoClick += HandleUserInfoClick;
            rigthLevelSelector2.OnItemClicked += HandleRightsClicked;
            inviteElement.onClick.AddListener(InviteHandler);
            manageRightsLevel.onClick.AddListener(HandleManageRightLevels);
        }

        protected override void Start()
        {
            base.Start();
            ScreenState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
            // Registered for the component's lifetime and removed in OnDestroy, unlike the manager
            // events, which follow visibility.
            LoadedProject.OnProjectDidUnloaded += OnProjectWasUnloadedHandler;
            usersList.Init();
        }

        private void OnDestroy()
        {
            LoadedProject.OnProjectDidUnloaded -= OnProjectWasUnloadedHandler;
        }

        protected override void Refresh()
        {
            base.Refresh();
            // Without a team manager the blocker stays non-interactable, which keeps the sharing
            // controls unusable.
            screenBlocker.interactable = ProjectTeamManager.Instance != null;
            // A missing project yields false, so the selector is disabled rather than failing on
            // null.
            var access = LoadedProject.Instance?.IsEnable(Marker.OP.PERMISSIONS_ASSIGNMENT_EDIT, true) ?? false;
            rigthLevelSelector2.Interactable = access;

            inviteController.RefreshView();
        }

        protected override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            inviteController.ViewWillDisappear();
            usersList.WillDisappear();
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            // Detaching before the child views are hidden stops manager change events from
            // rebuilding a list that is no longer shown.
            Unsubscribe();
            inviteController.ViewDidDisappear();
            usersList.IsActive = false;
            rigthLevelSelector2.IsExpanded = false;
            messageController.ViewDidDisappear();
        }

        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            // Subscribing before the update request lets the change events from that request reach
            // RefreshModel; the direct RefreshModel call then shows whatever data is already
            // cached.
            Subscribe();
            ProjectTeamManager.Instance?.requestUpdateUsersAndRights(); // will refresh data
            usersList.IsActive = true;
            RefreshModel();
            inviteController.ViewWillAppear();
            messageController.ViewWillAppear();
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            inviteController.ViewDidAppear();
        }

        #region Data

        private void Subscribe()
        {
            // If the manager or its license manager is missing, nothing is subscribed and the
            // screen won't refresh on server changes; Unsubscribe uses the same guard, so the two
            // stay paired.
            if (ProjectTeamManager.Instance == null ||
                ProjectTeamManager.Instance.LicenseManager == null)
            {
                return;
            }
            ProjectTeamManager.Instance.OnWasChanged += RefreshModel;
            ProjectTeamManager.Instance.LicenseManager.OnWasChanged += RefreshModel;
            ProjectTeamManager.Instance.OnTeamUserChanged += HandleTeamUserChanged;
            ProjectTeamManager.Instance.OnTeamChanged += RefreshUserList;
        }

        private void Unsubscribe()
        {
            if (ProjectTeamManager.Instance == null ||
                ProjectTeamManager.Instance.LicenseManager == null)
            {
                return;
            }
            ProjectTeamManager.Instance.OnWasChanged -= RefreshModel;
            ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= RefreshModel;
            ProjectTeamManager.Instance.OnTeamUserChanged -= HandleTeamUserChanged;

            ProjectTeamManager.Instance.OnTeamChanged -= RefreshUserList;
        }

        private void HandleTeamUserChanged(TeamUser user)
        {
            RefreshUserList();
        }

        private void OnProjectWasUnloadedHandler()
        {
            // Clears messages and pending invitees so nothing from the unloaded project carries
            // over to the next one.
            messageController.ClearView();
            inviteController.RemoveAll();
        }

        private void RefreshModel()
        {
            // Null when there is no license manager; the list is then passed to the selector
            // unchanged.
            List<IRightLevelDescriptor> assignedRights = ProjectTeamManager.LicenseManagerInstance?.AssignableRights;
            IRightLevelDescriptor selectedItem = rigthLevelSelector2.SelectedItem;
	        if (assignedRights?.Count > 0)
	        {
	            if (selectedItem == null)
	            {
	                // With no prior selection the first assignable right becomes the default, e.g.
	                // a fresh screen opening with rights [A, B] preselects A.
	                selectedItem = assignedRights[0];
	            }
	            else
	            {
	                // Matching by Id swaps the cached descriptor for the instance just received
	                // from the server, so the selector holds current data.
	                IRightLevelDescriptor serverSelectedItem = assignedRights.Find(r => r.Id == selectedItem.Id);
	                if (serverSelectedItem != null || (selectedItem != null && selectedItem.IsAssignable))
	                {
	                   selectedItem = serverSelectedItem;
	                }
	                // same rigth was removed on server
	                if (selectedItem == null)
	                {
	                    selectedItem = assignedRights[0];
	                }
	            }
            }

            // Rebuilding the selector first matters because the manage-rights button state depends
            // on its selection, and the user list refresh follows.
            rigthLevelSelector2.UpdateData(assignedRights, selectedItem);
            RefreshManageRightsLevelAccessability();
            RefreshUserList();
        }

        private void RefreshUserList()
        {
            var usersMap = ProjectTeamManager.LicenseManagerInstance?.RightDescriptorsMap;
            var team = ProjectTeamManager.Instance?.Team;
            TeamUser owner = ProjectTeamManager.Instance?.Owner;

            // create new wrapper elements
            var list = new List<TeamUserWrapper>();
            if (team != null && usersMap != null)
            {
                foreach (TeamUser user in team)
                {
                    // Compares references through object casts, so any == overload on TeamUser is
                    // bypassed; the owner is left out here and passed to the list separately.
                    if ((object)user == (object)owner)
                    {
                        continue;
                    }
                    // A member whose role id has no descriptor in the map is left out of the list.
                    if (usersMap.TryGetValue(user.AccessRoleId, out var rights))
                    {
                        TeamUserWrapper wrapper = new TeamUserWrapper() { user = user, rights = rights };
                        // Rights are editable only for other users whose current level is
                        // assignable, so a user can never change their own level here.
                        wrapper.canEditRights = !AccountController.IsSelf(user.EMail) && rights.IsAssignable;
                        list.Add(wrapper);
                    }
                }
            }

            // update list with wrappers
            usersList.Refresh(owner, list);
        }

        #endregion
        private void HandleRightsClicked(IRightLevelDescriptor rights)
        {
            // The selection lives only in the selector; the next RefreshModel re-resolves it
            // against the server list.
            rigthLevelSelector2.SelectedItem = rights;
            RefreshManageRightsLevelAccessability();
        }


        #region Manage Rights Level
        private void RefreshManageRightsLevelAccessability()
        {
            var access = CanCurrentUserManageRights();
            manageRightsLevel.interactable = access;
        }

        private bool CanCurrentUserManageRights()
        {
            // Both a selected level and a loaded project are required; the role check does not
            // look at the selected level itself.
            if (rigthLevelSelector2.SelectedItem != null && LoadedProject.Instance != null)
            {
                UserInfo.UserRole loadedUserRole = LoadedProject.Instance.Params.license_role;
                return loadedUserRole == UserInfo.UserRole.Admin || loadedUserRole == UserInfo.UserRole.Manager;
            }
            return false;
        }

        #endregion

        #region Processes and minimization

        private void AddProcess(IAsyncProcess proc, Action<IAsyncProcess> callback)
        {
            // Nothing starts here; the process is only tracked until Update sees it complete.
            runningProcceses.Add(new Process() { process = proc, callback = callback });
        }

        private void Update()
        {
            // While minimized, every pending callback runs at once and the queue is emptied. The
            // handlers check IsCompleted, so unfinished operations just drop their report instead
            // of touching a view that is not active.
            if (IsMinimized)
            {
                if (runningProcceses.Count > 0)
                {
                    CallCallbackOnNotCompletedProcesses();
                    // lastProcesses is not reset here, so the next unminimized frame updates the
                    // flags only if the empty queue differs from the last recorded count.
                    IsBackgroundTaskInProgress = false;
                }
            }
            else
            {
                CheckForCompletedProcesses();
                // Touches the flags only when the count changes, e.g. 0 to 1 marks the screen busy
                // and non-interactable, and 1 to 0 restores it.
                if (lastProcesses != runningProcceses.Count)
                {
                    bool hasProcesses = runningProcceses.Count > 0;
                    IsBackgroundTaskInProgress = hasProcesses;
                    IsInteractable = !hasProcesses;
                }
                lastProcesses = runningProcceses.Count;
            }
        }

        private void CheckForCompletedProcesses()
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = runningProcceses.Count - 1; i >= 0; i--)
            {
                Process p = runningProcceses[i];
                if (p.process.IsCompleted)
                {
                    if (p.callback != null)
                    {
                        p.callback(p.process);
                    }
                    runningProcceses.RemoveAt(i);
                }
            }
        }

        // stop processes when window is minimized. It prevents from referencing to non-active view.
        private void CallCallbackOnNotCompletedProcesses()
        {
            // Callbacks run whether or not their process finished, and the list is then cleared in
            // one step rather than removed item by item.
            for (int i = runningProcceses.Count - 1; i >= 0; i--)
            {
                Process p = runningProcceses[i];
                if (p.callback != null)
                {
                    p.callback(p.process);
                }
            }
            runningProcceses.Clear();
        }

        #endregion

        #region Rights Change

        private void HandleUserRightsSelected(TeamUser user, IRightLevelDescriptor rights)
        {
            messageController.ClearView();
            // The result is reported by HandleUserRightsChangeFinished once Update sees the
            // process complete; a success shows nothing, and the list updates through manager
            // events.
            IAsyncProcess proc = ProjectTeamManager.Instance.Change(user, rights);
            AddProcess(proc, HandleUserRightsChangeFinished);
        }

        private void HandleManageRightLevels()
        {
            var instance = aux.Singleton<ManageRightLevelScreen>.Instance;
            // The button that calls this is enabled only when a level is selected.
            instance.Show(rigthLevelSelector2.SelectedItem);
        }

        private void HandleUserRightsChangeFinished(IAsyncProcess proc)
        {
            // Incomplete processes arrive here only through the minimized path and are ignored.
            if (proc.IsCompleted)
            {
                if (proc.Result.res != Result.OK)
                {
                    SetOneErrorMessage(NetworkHelper.ToMessage(proc.Result.res));
                }
            }
        }

        private void HandleUserInfoClick(TeamUserWrapper user)
        {
            messageController.ClearView();
            // Clearing first keeps old results from lingering behind the user info screen.
            aux.Singleton<UserRightLevelScreen>.Instance.Show(user);
        }

        #endregion

        #region Remove User
        private void HandleRemoveUserClick(TeamUser user)
        {
            messageController.ClearView();
            // Only a failure is reported; a successful removal appears in the list through the
            // team change event.
            IAsyncProcess proc = ProjectTeamManager.Instance.RemoveInvitee(user);
            AddProcess(proc, HandleRemoveUserFinished);
        }

        private void HandleRemoveUserFinished(IAsyncProcess proc)
        {
            if (proc.IsCompleted)
            {
                if (proc.Result.res != Result.OK)
                {
                    SetOneErrorMessage(NetworkHelper.ToMessage(proc.Result.res));
                }
            }
        }
        #endregion


        #region Invite
        private void InviteHandler()
        {
            messageController.ClearView();

            // An empty or null invitee list, or no selected level, ends the action before any
            // request is sent.
            List<string> invitees = inviteController.GetInvitees();
            if (invitees == null || invitees.Count == 0)
            {
                return;
            }
            IRightLevelDescriptor level = rigthLevelSelector2.SelectedItem;
            if (level == null)
            {
                return;
            }
            Debug.Log("will be invited: " + level.Name + " " + level.Id + " " + ListUtil.FormString(invitees));
            IAsyncProcess invitation = ProjectTeamManager.Instance.Invite(invitees, level);
            // The lambda captures this level, so the reported name stays the one used for the
            // request even if the selection changes before completion.
            AddProcess(invitation, (proc) => { HandleInviteProcessFinished(proc, level.Name); });
        }

        // rights -> right level
        private void HandleInviteProcessFinished(IAsyncProcess proc, string rights)
        {
            if (!proc.IsCompleted)
            {
                return;
            }
            // Without a result object only the status code can be reported, and a success then
            // shows nothing.
            if (proc.ResultObject == null)
            {
                if (proc.Result.res != Result.OK)
                {
                    SetOneErrorMessage(NetworkHelper.ToMessage(proc.Result.res));
                }
                return;
            }
            ProjectTeamRoleInviteResult res = proc.ResultObject as ProjectTeamRoleInviteResult;
            // Any other result type ends handling silently and leaves the pending invitees in
            // place.
            if (res == null)
            {
                return;
            }


            List<MessageController.MessageData> msg = new List<MessageController.MessageData>();
            Result commonErr;
            // common errors
            ResultInfo ri = proc.Result;
            commonErr = ri.res;
            // Unsigned range checks: commonErr + 38 within 0..3 and commonErr + 28 within 0..1
            // select status values -38..-35 and -28..-27, which are shown as one common message
            // ahead of the per-member messages.
            if ((uint)(commonErr + 38) <= 3u || (uint)(commonErr + 28) <= 1u)
            {
                msg.Add(new MessageController.MessageData() { text = NetworkHelper.ToMessage(commonErr) });
            }

            Debug.Log("team size " + res.slots_busy + "/" + res.slots_total);

            // With no member list only the common message is shown, and every pending invitee is
            // cleared.
            if (res.members == null)
            {
                inviteController.RemoveAll();
                SetMessage(msg);
                return;
            }


            string inviteesSt = string.Empty;
            foreach (ProjectTeamRoleInviteResult.Member m in res.members)
            {
                inviteesSt += "\n" + m.email + " " + m.category.ToString() + " " + m.result.ToString();
            }
            Debug.Log("members:  " + res.members.Count + " \n " + inviteesSt);

            var licenseMgr = ProjectTeamManager.LicenseManagerInstance;

            List<string> users;

            //---- success invites
            users = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Invited, Result.OK, res.members);

            if (users.Count > 0)
            {
                string invitesText = OkPrefix + " ";
                invitesText += FormUsersColoredString(users);
                invitesText += " " + UserText.GetLocalizedString("TeamInviteInvited");
                msg.Add(new MessageController.MessageData() { text = invitesText });
            }

            //---- success add
            users = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Added, Result.OK, res.members);

            if (users.Count > 0)
            {
                string addsText = OkPrefix + " ";
                addsText += FormUsersColoredString(users);
                addsText += " " + UserText.GetLocalizedString("TeamInviteAdded");
                // The team size text takes busy and total slots, e.g. 4 and 5 would fill it as
                // 4/5.
                addsText += " " + string.Format(UserText.GetLocalizedString("TeamInviteTeamSize"), res.slots_busy, res.slots_total);
                msg.Add(new MessageController.MessageData() { text = addsText });
            }


            //---- guests
            users = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Guests, Result.OK, res.members);
            if (users.Count > 0)
            {
                string guestsText = OkPrefix + " ";
                guestsText += UserText.GetLocalizedString("TeamInviteGuest1");
                guestsText += " " + FormUsersColoredString(users);
                guestsText += " " + UserText.GetLocalizedString("TeamInviteGuest2");
                msg.Add(new MessageController.MessageData() { text = guestsText });
            }
            //---- success rigth change
            users = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Changed, Result.OK, res.members);
            if (users.Count > 0)
            {
                string changedUsers = FormUsersColoredString(users);
                string rigthsChanged = OkPrefix + " ";
                // The format receives the level name captured at invite time, the number of
                // changed users and their colored names.
                rigthsChanged += string.Format(UserText.TeamInviteRightsChangedForUsers, rights, users.Count, changedUsers);
                msg.Add(new MessageController.MessageData() { text = rigthsChanged });
            }
            //---- Change owner access to super admin. Server error.
            users = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Changed, Result.Error_AlreadyExists, res.members);
            if (users.Count > 0)
            {
                TeamUser teamOwner = null;
                if (ProjectTeamManager.Instance != null)
                {
                    teamOwner = ProjectTeamManager.Instance.Owner;
                }
                // Works because GetUsersListByCategory returns FullNameOrEmail for known users,
                // the same form used for the owner here.
                if (teamOwner != null && users.Contains(TypeHelper.FullNameOrEmail(teamOwner)))
                {
                    string ownerRemovingMessage = FailPrefix + " ";
                    ownerRemovingMessage += string.Format(UserText.TeamInviteNoOwnerChange, TypeHelper.FullNameOrEmail(teamOwner));
                    msg.Add(new MessageController.MessageData() { text = ownerRemovingMessage });
                }
                else
                {
                    // Any other users in this state are only logged; the user sees no message for
                    // them.
                    Debug.LogError("strange error list: " + ListUtil.FormString(users));
                }
            }

            // ---- Team overflow
            users = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Added, Result.Error_TeamLimit, res.members);
            if (users.Count > 0)
            {
                string failedToInvite = FormUsersColoredString(users);
                string denyMessage = FailPrefix + " ";
                denyMessage += string.Format(UserText.InviteLicenseOverflow, users.Count, failedToInvite);
                string linkToManage = "<color=#FFFFFFFF>" + UserText.GetLocalizedString("TeamInviteLinkToManage") + "</color>";
                // The span is measured before the link text is appended, so it covers exactly that
                // text; a 40-character message and a 30-character link give the range 40 to 70,
                // pointing at res.link.
                var link = new UIHelper.Link(UIHelper.LinkTypeEnum.Web, denyMessage.Length, denyMessage.Length + linkToManage.Length, res.link);
                denyMessage += linkToManage;
                denyMessage += ").";
                msg.Add(new MessageController.MessageData() { text = denyMessage, links = new List<UIHelper.Link>() { link } });
            }

            // ---- Invalid rights
            users = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Added, Result.AccessDenied, res.members);
            if (users.Count > 0)
            {
                string failedToInvite = FormUsersColoredString(users);
                string denyMsg = FailPrefix + " ";
                denyMsg += string.Format(UserText.InvitesDeniedByRights, failedToInvite);
                msg.Add(new MessageController.MessageData() { text = denyMsg });
            }

            // All pending invitees are cleared, then those refused for the team limit are put back
            // so the user can retry once slots are freed.
            inviteController.RemoveAll();
            if (res.members != null)
            {
                List<string> failedGroupInvitees = res.members.FindAll(m => (m.result == Result.Error_TeamLimit) && (m.category == ProjectTeamRoleInviteResult.Member.Category.Added)).ConvertAll(m2 => m2.email);
                if (failedGroupInvitees.Count > 0)
                {
                    Debug.LogWarning("add invitee back: " + ListUtil.FormString(failedGroupInvitees));
                    inviteController.AddInvitee(failedGroupInvitees);
                }

            }
            SetMessage(msg);
        }

        #endregion
        private string FormUsersColoredString(List<string> list)
        {
            // Wraps the comma-formatted names in a rich-text color tag for the message view.
            return "<color=#FFFFFFFF>" + ListUtil.FormString(list) + "</color>";
        }

        private List<string> GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category category, Result result, List<ProjectTeamRoleInviteResult.Member> members)
        {
            // Starts empty, so without a license manager every member is reported by email.
            Dictionary<string, TeamUser> usersMap = new Dictionary<string, TeamUser>();
            if (ProjectTeamManager.LicenseManagerInstance != null)
            {
                usersMap = ProjectTeamManager.LicenseManagerInstance.UsersMap;
            }

            List<string> users = new List<string>();
            // Filters on both category and result, so one category can feed several messages, e.g.
            // Added with OK, Error_TeamLimit or AccessDenied.
            List<ProjectTeamRoleInviteResult.Member> newMemebers = members.FindAll(m => m.category == category && m.result == result);
            if (usersMap != null)
            {
                TeamUser elem = null;
                foreach (ProjectTeamRoleInviteResult.Member m in newMemebers)
                {
                    if (usersMap.TryGetValue(m.email, out elem))
                    {
                        // Known users are shown by full name or email; unknown addresses are shown
                        // as returned by the server.
                        users.Add(TypeHelper.FullNameOrEmail(elem));
                    }
                    else
                    {
                        users.Add(m.email);
                    }
                }
            }
            else
            {
                // When the license manager exists but has no user map, raw emails are used.
                users = newMemebers.ConvertAll(m => m.email);
            }
            return users;
        }

        private void SetOneErrorMessage(string str)
        {
            messageController.ClearView();
            // Replaces the whole message view with a single plain text line.
            messageController.Information = str;
        }

        private void SetMessage(IList<MessageController.MessageData> messages)
        {
            // An empty list still clears the view, which leaves no message shown.
            messageController.ClearView();
            foreach (var d in messages)
            {
                messageController.AddMessage(d);
            }
        }

        private string OkPrefix
        {
            // Rebuilt on each access, so it reflects the current localized text.
            get { return MessageController.ColoriseWithGreen(UserText.Info); }
        }

        private string FailPrefix
        {
            get { return MessageController.ColoriseWithRed(UserText.Warning); }
        }

        /// <summary>
        /// Pairs a tracked process with its completion callback; the callback may be null, and such
        /// processes are just dropped once completed.
        /// </summary>
        private class Process
        {
            public IAsyncProcess process;
            public Action<@async.IAsyncProcess> callback;
        }

        #region Flow Controller

        public sealed class Controller : BaseController
        {
            private ShareProjectScreen2 ViewInstance => Singleton<ShareProjectScreen2>.Instance;

            protected override EditProjectScreen View => ViewInstance;
            /// <summary>
            /// Checks instantiation without touching Instance, so ProcessStateChanging can test
            /// visibility safely.
            /// </summary>
            protected override bool IsViewInstantiated => Singleton<ShareProjectScreen2>.IsInstantiated();

            public Controller()
                : base(ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN)
            {
                // Permission changes are watched for as long as the controller lives, whatever
                // screen is shown.
                Marker.api.OnPermissionsChanged += ValidateScreenState;
            }

            ~Controller()
            {
                // Detaches only when the garbage collector finalizes the controller.
                Marker.api.OnPermissionsChanged -= ValidateScreenState;
            }
            protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                // Going to the user info screen only hides the messages and skips base handling,
                // so the share screen is treated as still in place under it.
                if (from == ScreenState && to == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN)
                {
                    ViewInstance.messageController.ViewDidDisappear();
                    return;
                }
                // Coming back to an already visible share screen, such as from user info, brings
                // the messages back.
                if (to == ScreenState && IsViewInstantiated && ViewInstance.IsVisible)
                {
                   ViewInstance.messageController.ViewWillAppear();
                }
                base.ProcessStateChanging(from, to);
            }

            protected override bool NeedUpdateStateHistory(ScreensEnum from, ScreensEnum to)
            {
                // Transitions into the two sharing sub-screens are always recorded, so reverting
                // from them lands on the share screen.
                if (from != ScreenState)
                    return true;
                if (to == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN || to == ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN)
                    return true;
                return base.NeedUpdateStateHistory(from, to);
            }

            private void ValidateScreenState()
            {
                if (Singleton<FeaturesController>.Instance == null)
                    return;

                ScreensEnum screen = Singleton<FeaturesController>.Instance.CurrentState;
                // Acts only while the sharing screen or one of its two sub-screens is current.
                if (screen != ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN &&
                    screen != ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN &&
                    screen != ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN)
                {
                    return;
                }

                Project currentProject = LoadedProject.Instance;
                if (currentProject != null && currentProject.IsEnable(Marker.OP.PERMISSIONS_VIEW, true))
                {
                    return;
                }

                // One revert leaves the share screen; from a sub-screen the first revert only
                // returns to the share screen, so a second one is needed to leave sharing
                // entirely.
                Singleton<FeaturesController>.Instance.RevertState();

                if (screen == ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN ||
                    screen == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN)
                {
                    Singleton<FeaturesController>.Instance.RevertState();
                }
            }
        }

        #endregion
    }
}
