/*
 * Keeps the team and access-role data of the loaded project in sync with the revision-control
 * service. ProjectTeamManager is a lazily created singleton bound to the loaded project; it
 * subscribes to project and connection events, requests the team list, and owns a LicenseManager
 * that requests the license's role list. Both merge server lists into maps by updating existing
 * objects in place, then raise OnWasChanged. Request methods return an AsyncProcessRight that is
 * completed at once with Undefined when the manager is no longer current, or completed later by
 * the server callback. Callbacks that arrive after the manager stopped being the singleton are
 * dropped without completing their process.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using System.Collections.Generic;
using ralveto;
using static ralveto.Project;
using vim;
using @async;
using System;
using Web = amazon.lib.Web;

namespace project.settings
{
    using Marker = vim.Marker;

    public class LicenseManager : ILicenseManager, IChangeable
	{
		public ProjectTeamManager projectRights { get; private set; }

		/// <summary>
		/// Set while a role-list request is outstanding, so repeated requestUpdateRights calls
		/// collapse into one request.
		/// </summary>
		private bool updatingRights = false;

		public List<IRightLevelDescriptor> AssignableRights { get; private set; }

		/// <summary>
		/// Keyed by role id and null until the first successful role-list response; descriptors are
		/// updated in place on refresh, so references held elsewhere keep seeing current data.
		/// </summary>
		public IDictionary<int, IRightLevelDescriptor> RightDescriptorsMap { get; private set; }

        public List<TeamUser> Users { get; private set; }
		public Dictionary<string, TeamUser> UsersMap { get; private set; }

		public bool IsChanged
        { 
			get
            {
				return false;
			}
		}

		public event Action OnWasChanged;
		private void onWasChanged()
        {
			if (OnWasChanged != null)
            {
				OnWasChanged();
			}
		}
		/// <summary>
		/// Nothing is staged locally, so the returned process is already complete with an Undefined
		/// result.
		/// </summary>
		public IAsyncProcess ApplyChanges()
        {
			return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
		}
		public void Revert()
        {

		}

		/// <summary>
		/// Finds or registers the descriptor for the role's header id. An existing descriptor is
		/// refreshed in place; a new one is added to the map and, if assignable, appended to
		/// AssignableRights without re-sorting. The RightLevel pairs that shared descriptor with
		/// the full role.
		/// </summary>
		private RightLevel createLevel(EdAccessRole _role)
        {
			var id = _role.header.Id;
			RightLevelDescriptor par;
			if (RightDescriptorsMap.ContainsKey(id))
            {
				par = RightDescriptorsMap[id] as RightLevelDescriptor;
				par.set(_role.header);
            }
			else
            {
				par = new RightLevelDescriptor(_role.header);
				RightDescriptorsMap.Add(par.Id, par);
                if (par.IsAssignable)
                {
					AssignableRights.Add(par);
				}
            }
			return new RightLevel(par, _role);
		}

		public IAsyncProcess GetRightLevel(IRightLevelDescriptor header)
        {
			// With no current manager, or with license id 0, nothing is sent and the caller gets
			// an already completed process.
			if (!projectRights.IsCurrentInstance || projectRights.License_id == 0)
            {
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
            }

			var desc = header as RightLevelDescriptor;
			AsyncProcessRight process = new AsyncProcessRight();
			// The current-instance check is repeated in the callback because the project can
			// change while the request is pending; a stale response leaves the process incomplete.
			amazon.lib.RevisionControl.Request_LicenseRole(projectRights.License_id, desc.ed, (res, _role) =>
			{
				if (!projectRights.IsCurrentInstance)
					return;
				RightLevel level = null;
				if (res.IsOk)
				{
					level = createLevel(_role);
				}
				// A failed request still completes the process, with the error result and a null
				// level.
				process.setResult(res, level);
			});
			return process;
		}

		public IAsyncProcess CreateRightLevel(IRightLevel level)
		{
			if (!projectRights.IsCurrentInstance || projectRights.License_id == 0)
			{
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
			}

			var rigthLevel = level as RightLevel;
			var role = rigthLevel.get();
			AsyncProcessRight process = new AsyncProcessRight();
			amazon.lib.RevisionControl.Request_LicenseRoleCreate(projectRights.License_id, role, (res, _role) =>
			{
				if (!projectRights.IsCurrentInstance)
					return;
				RightLevel lvl = null;
				if (res.IsOk)
				{
					lvl = createLevel(_role);
					// A successful create also triggers a full role-list refresh, which re-sorts
					// AssignableRights.
					requestUpdateRights();
				}
				process.setResult(res, lvl);
			});
			return process;
		}

		public IAsyncProcess RemoveRightLevel(IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel)
		{
			if (!projectRights.IsCurrentInstance || projectRights.License_id == 0)
			{
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
			}

			int _srcId = header.Id;
			// A null replacement level is sent as id 0.
			int _dstId = 0;
			if (replacementLevel != null)
				_dstId = replacementLevel.Id;
			AsyncProcessRight process = new AsyncProcessRight();
			amazon.lib.RevisionControl.Request_LicenseRoleDelete(projectRights.License_id, _srcId, _dstId, (res) =>
			{
				if (!projectRights.IsCurrentInstance)
					return;
				process.setResult(res);
				if (res.IsOk)
                {
					// After a successful delete the role list is refreshed, the team is refreshed
					// only when a replacement level was given, and the viewer API is told that
					// permissions changed.
					requestUpdateRights();
					if (replacementLevel != null)
						projectRights.requestUpdateUsers();
                    Marker.api.PermissionUpdate();
                }
			});
			return process;
		}

		/// <summary>
		/// Merges a fresh user list keyed by email. Known users are updated in place, new ones are
		/// appended, and users missing from lst are removed. For example, Users {a, b} with lst {b,
		/// c} updates b, adds c and removes a. A duplicate email in lst updates the entry already
		/// present. OnWasChanged fires even when nothing differed.
		/// </summary>
		public void updateUsers(List<TeamUser> lst)
        {
			if (UsersMap == null)
				UsersMap = new Dictionary<string, TeamUser>();

			if (Users == null)
				Users = new List<TeamUser>();

			// Starts as a copy of every current user; each matched user is taken out, so whatever
			// remains afterwards is stale.
			var removedList = new List<TeamUser>(Users);

			foreach (var l in lst)
            {
				if (UsersMap.ContainsKey(l.EMail))
                {
					var u = UsersMap[l.EMail];
					u.set(l);
					removedList.Remove(u);
                }
                else
                {
					UsersMap.Add(l.EMail, l);
					Users.Add(l);
                }
            }

			foreach (var u in removedList)
            {
				UsersMap.Remove(u.EMail);
				Users.Remove(u);
            }

			onWasChanged();
		}

		public void requestUpdateRights()
        {
			// Skips when a refresh is already running or no license is loaded.
			if (updatingRights || projectRights.License_id == 0)
				return;

			updatingRights = true;
			Request_LicenseRoleList(projectRights.License_id, (resInfo, licenseId, list) =>
			{
				// Cleared before the checks, so a failed or stale response does not block later
				// refreshes.
				updatingRights = false;
				if (!projectRights.IsCurrentInstance || !resInfo.IsOk)
					return;

				if (RightDescriptorsMap == null)

					RightDescriptorsMap = new Dictionary<int, IRightLevelDescriptor>();

				if (AssignableRights == null)
					AssignableRights = new List<IRightLevelDescriptor>();

				// Holds every known id at first; ids present in the response are taken out, and
				// the rest are deleted after the loop.
				var removedList = new List<int>(RightDescriptorsMap.Keys);
				foreach (var l in list)
				{
					if (RightDescriptorsMap.ContainsKey(l.Id))
					{
						var r = RightDescriptorsMap[l.Id] as RightLevelDescriptor;
						r.set(l);
						removedList.Remove(r.Id);
						// Assignability can change between refreshes, so membership in
						// AssignableRights is re-evaluated for existing descriptors too.
						var bb = AssignableRights.Contains(r);
						if (!bb && r.IsAssignable)
							AssignableRights.Add(r);
						if (bb && !r.IsAssignable)
							AssignableRights.Remove(r);
					}
					else
					{
						var r = new RightLevelDescriptor(l);
						RightDescriptorsMap.Add(r.Id, r);
                        if (r.IsAssignable)
                        {
							AssignableRights.Add(r);
						}
					}
				}

				foreach (var r in removedList)
				{
					var rl = RightDescriptorsMap[r];
					RightDescriptorsMap.Remove(r);
					AssignableRights.Remove(rl);
				}

				// Sorted by name with string.Compare, which compares using the current culture.
				AssignableRights.Sort((x, y) =>
				{
					return string.Compare(x.Name, y.Name);
				});
				onWasChanged();
			});
        }

		public LicenseManager(ProjectTeamManager projectRights)
        {
			this.projectRights = projectRights;
		}
	}


	public class ProjectTeamManager : IProjectTeamManager, IChangeable, IDisposable
    {
        #region IChangeable
        public event Action OnWasChanged;

        private void FireOnWasChanged()
        {
            if (OnWasChanged != null)
                OnWasChanged();
        }

        public bool IsChanged
        {
            get
            {
                return false;
            }
        }

        public void Revert()
        {

        }
        #endregion //IChangeable

        /// <summary>
        /// Guards requestUpdateUsers so that only one team request is outstanding at a time.
        /// </summary>
        private bool updatingUsers = false;

        public ProjectReference ProjectReference { get; private set; }

        /// <summary>
        /// Read from the loaded project on every access; it is 0 when no project is loaded, and the
        /// license calls treat 0 as having no license.
        /// </summary>
        public int License_id { get
            {
                if (LoadedProject.Instance == null)
                    return 0;
                return LoadedProject.Instance.Params.license_id;
            } }

        public ILicenseManager LicenseManager { get; private set; }
        public TeamUser Owner { get; private set; }
        public List<TeamUser> Team { get; private set; }
        public Dictionary<string, TeamUser> TeamMap { get; private set; }

        #region ProjectTeamManagerApi
        /// <summary>
        /// True while either a team request or a team-rights batch is outstanding.
        /// </summary>
        public bool IsAnyRequestSent { get { return updatingUsers || IsRightsRequestInProgress; } }

        public IAsyncProcess ApplyChanges()
		{
			return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
		}
		/// <summary>
		/// Exact-key lookup with the dictionary's default comparer, so the email case must match;
		/// returns null before the first team load or when the email is unknown.
		/// </summary>
		public TeamUser Find(string email)
        {
			if (TeamMap == null)
				return null;
			TeamUser tu = null;
			if (TeamMap.TryGetValue(email, out tu))
				return tu;
			return null;
		}

		public IAsyncProcess Invite(IList<string> invitees, IRightLevelDescriptor level)
        {
			if (!IsCurrentInstance)
			{
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
			}

            // Records how many addresses this invite contains as a usage statistic before the
            // request is sent.
            var props = new Dictionary<string, string>
                {
                    { "users_per_request", invitees.Count.ToString() },
                    { "initiator", "type_emails" }
                };
            Statistics.AddStat(StatActionType.ProjectTeamInvites, props);


            AsyncProcessRight   process = new AsyncProcessRight();
			// Captured so the callback can tell whether this manager is still the singleton; a
			// replaced or disposed manager ignores the response.
			var inst = this;
			Request_ProjectTeamRoleInvite( ProjectReference, invitees, level.Id, (res, result) =>
			{
				if (inst != _instance)
					return;

				process.setResult(res, result);
				if (res.IsOk)
                {
					requestUpdateUsers();
					Marker.api.TeamUpdate();
                }
			});
			return process;
		}

		public IAsyncProcess RemoveInvitee(TeamUser user)
		{
			if (!IsCurrentInstance)
			{
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
			}

			AsyncProcessRight process = new AsyncProcessRight();
			var inst = this;
			Request_ProjectTeamRoleDelete( ProjectReference, user.MemberId.ToString(), (res) =>
			{
				if (inst != _instance)
					return;

				process.setResult(res);
				if (res.IsOk)
                {
					// When the current user removed their own membership, the loaded project is
					// cleared and no team refresh follows.
					if (string.Equals(user.EMail, UserInfo.CurrentUserEMail, StringComparison.CurrentCultureIgnoreCase))
                    {
						LoadedProject.Instance = null;
						return;
					}
					requestUpdateUsers();
					Marker.api.TeamUpdate();
				}
			});
			return process;
		}

		public IAsyncProcess Change(TeamUser user, IRightLevelDescriptor level)
		{
			if (!IsCurrentInstance)
			{
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
			}

			AsyncProcessRight process = new AsyncProcessRight();
			var inst = this;
			Request_ProjectTeamRoleEdit( ProjectReference, user.MemberId.ToString(), level.Id, (res) =>
			{
				if (inst != _instance)
					return;

				process.setResult(res);
				if (res.IsOk)
				{
					requestUpdateUsers();
					// Permissions are pushed to the viewer only when the current user's own role
					// changed and the viewer is open.
					if (string.Equals(user.EMail, UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase) && Marker.api.IsOpen())
                    {
						Marker.api.PermissionUpdate();
					}
				}
			});
			return process;
		}

		public IAsyncProcess ChangeOwner(TeamUser user, IRightLevelDescriptor level)
        {
			if (!IsCurrentInstance)
			{
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
			}

			AsyncProcessRight process = new AsyncProcessRight();
			var inst = this;
			Request_ProjectChangeOwner(ProjectReference, user.MemberId.ToString(), level.Id, (res) =>
			{
				if (inst != _instance)
					return;

				process.setResult(res);
				if (res.IsOk)
					requestUpdateUsers();
			});
			return process;
		}

		/// <summary>
		/// Merges a server team list. Owner becomes the last entry flagged IsOwner and is kept when
		/// none is flagged. Only InProjectTeam entries enter Team and TeamMap: existing members are
		/// updated in place, and members absent from lst are removed. Afterwards OnTeamChanged
		/// fires once, then OnTeamUserChanged fires for each existing member whose incoming data
		/// differed.
		/// </summary>
		private void updateUsers(List<TeamUser> lst)
        {
			if (TeamMap == null)
				TeamMap = new Dictionary<string, TeamUser>();

			if (Team == null)
				Team = new List<TeamUser>();

			var removedList = new List<TeamUser>(Team);
			var ownerChanged = new List<TeamUser>();
			foreach (var l in lst)
			{
				if (l.IsOwner)
				{
					if (Owner == null)
						Owner = l;
					else if (!Owner.Equals(l))
						Owner = l;
				}
				if (l.InProjectTeam)
				{
					if (TeamMap.ContainsKey(l.EMail))
					{
						var u = TeamMap[l.EMail];
						// The comparison has to happen before u is updated from l, otherwise every
						// member would look unchanged.
						if (!u.Equals(l))
							ownerChanged.Add(u);
						u.set(l);
						removedList.Remove(u);
					}
					else
					{
						TeamMap.Add(l.EMail, l);
						Team.Add(l);
					}
				}
			}

			foreach (var u in removedList)
            {
				TeamMap.Remove(u.EMail);
				Team.Remove(u);
			}

			// Handler exceptions are logged to the Unity console instead of propagating, so a
			// faulty listener does not abort the refresh.
			if (OnTeamChanged != null)
            {
                try
                {
                    OnTeamChanged();
                }
				catch(Exception e)
                {
					UnityEngine.Debug.LogException(e);
				}
            }

			if (OnTeamUserChanged != null)
            {
				foreach (var u in ownerChanged)
                {
                    try
                    {
                        OnTeamUserChanged(u);
                    }
					catch(Exception e)
                    {
						UnityEngine.Debug.LogException(e);
					}
                }
            }
		}

		/// <summary>
		/// Only one team request runs at a time. RequestProjectTeamResult is null while the request
		/// is pending and holds the server result once any response arrives, stale or not. On OK
		/// the list updates this manager, then the license manager's user copy, then raises
		/// OnWasChanged; a failure leaves the existing lists untouched.
		/// </summary>
		public void requestUpdateUsers()
        {
			if (updatingUsers)
				return;
			updatingUsers = true;

            var inst = this;
            RequestProjectTeamResult = null;
			Action<Result, ProjectReference, List<TeamUser>> action = (res, answerProject, lst) =>
               {
                   RequestProjectTeamResult = res;
                   updatingUsers = false;
                   if (inst != _instance)
                       return;

                   if (res != Result.OK)
                       return;

                   updateUsers(lst);
                   (LicenseManager as LicenseManager).updateUsers(lst);
                   FireOnWasChanged();
               };
            Request_ProjectTeam(ProjectReference, action, true);
        }

		public Result? RequestProjectTeamResult { get; private set; }

        public bool IsRequestProjectTeamSent
        {
            get
            {
                return updatingUsers;
            }
        }

        public void requestUpdateRights()
        {
			(LicenseManager as LicenseManager).requestUpdateRights();
		}
		/// <summary>
		/// Runs at construction and whenever the web connection or notifier room is established;
		/// each half does nothing while its own request is in flight.
		/// </summary>
		public void requestUpdateUsersAndRights()
        {
			requestUpdateUsers();
			requestUpdateRights();
		}
        #endregion //ProjectTeamManagerApi

        #region AccessRights

        /// <summary>
        /// Private, so creation goes through Instance, which checks that a project is loaded before
        /// this reads LoadedProject.Instance. The event subscriptions made here are removed again
        /// in Dispose.
        /// </summary>
        private ProjectTeamManager()
        {
			LoadedProject.OnProjectWillUnloaded += onProjectWillUnloaded;
			LoadedProject.OnProjectWasChanged += onProjectWasChanged;
			Web.OnNotifierRoomEstablished += requestUpdateUsersAndRights;
			Web.OnConnectionEstablished += requestUpdateUsersAndRights;

			ProjectReference = LoadedProject.Instance.GetProjectReference();
			LicenseManager = new LicenseManager(this);
			requestUpdateUsersAndRights();
		}

		/// <summary>
		/// Clears the singleton only if it is this instance, so the next Instance access builds a
		/// fresh manager and pending callbacks of this one see themselves as stale.
		/// </summary>
		public void Dispose()
        {
			if (IsCurrentInstance)
				_instance = null;
			LoadedProject.OnProjectWillUnloaded -= onProjectWillUnloaded;
			LoadedProject.OnProjectWasChanged -= onProjectWasChanged;
			Web.OnNotifierRoomEstablished -= requestUpdateUsersAndRights;
			Web.OnConnectionEstablished -= requestUpdateUsersAndRights;
		}
		private void onProjectWillUnloaded(Project prj, bool isQuit)
		{
			Dispose();
		}

		/// <summary>
		/// Disposes when the project is closed or replaced by one with a different reference; a
		/// change within the same project keeps the manager.
		/// </summary>
		private void onProjectWasChanged(Project from, Project to)
		{
			if (to == null || !to.GetProjectReference().Equals(ProjectReference))
				Dispose();
		}

		public bool IsCurrentInstance { get { return this == _instance; } }

        public System.Action<TeamUser> OnTeamUserChanged { get; set; }
        public System.Action OnTeamChanged { get; set; }

        private static ProjectTeamManager _instance;
		public static bool IsActive { get { return _instance != null; } }
		/// <summary>
		/// Created on first access while a project is loaded; returns null when no project is
		/// loaded.
		/// </summary>
		public static ProjectTeamManager Instance
        {
			get
            {
				if (_instance == null && LoadedProject.Instance != null)
					_instance = new ProjectTeamManager();
				return _instance;
            }
        }

		public static ILicenseManager LicenseManagerInstance
		{
			get
			{
				if (Instance == null)
					return null;
				return Instance.LicenseManager;
			}
		}

		#endregion //AccessRights

		#region AccessRights api calls

        /// <summary>
        /// Returns (Undefined, null) without sending anything when there is no license, or when the
        /// role id is not in the descriptor map, including while that map is still null. Otherwise
        /// it fetches the full role for the descriptor.
        /// </summary>
        static private async System.Threading.Tasks.Task<(Result, EdAccessRole)> RequestPermissions(int roleId)
		{
			var licenseId = Instance.License_id;
			if (licenseId == 0)
				return (Result.Undefined, null);

			IRightLevelDescriptor roleHeader = null;
			if (Instance.LicenseManager.RightDescriptorsMap?.TryGetValue(roleId, out roleHeader) != true)
				return (Result.Undefined, null);

			var wsHeader = roleHeader as RightLevelDescriptor;

			var (resInfo, answer) = await GetLicenseRoleAsync(licenseId, wsHeader.ed);
			return (resInfo.res, answer);
		}

        #endregion AccessRights api calls


        #region TeamRightsMap

        /// <summary>
        /// Collects distinct role ids, so members sharing a role trigger a single fetch.
        /// </summary>
        static IReadOnlyCollection<int> GetTeamRoleIds(IEnumerable<TeamUser> team)
        {
			if (team == null)
				return null;

			HashSet<int> ids = new HashSet<int>();
			foreach (var tu in team)
				ids.Add(tu.AccessRoleId);

			return ids;
		}

		/// <summary>
		/// True only while a batch task exists and has not finished; a null task counts as not in
		/// progress.
		/// </summary>
		public bool IsRightsRequestInProgress => teamRightsRequests?.IsCompleted == false;

		public Result? TeamRightsRequestResult { get; private set; }

		private System.Threading.Tasks.Task teamRightsRequests = default;

		public IReadOnlyDictionary<int, EdAccessRole> TeamRightsMap { get; private set; } = default;

		/// <summary>
		/// Declared async void, so callers cannot await it and learn the outcome through
		/// OnWasChanged and TeamRightsRequestResult.
		/// </summary>
		async public void RequestTeamRightsAsync()
        {
			{
				// Cleared on every call, including calls that then return early.
				TeamRightsRequestResult = null;
			}

			if (IsRightsRequestInProgress)
				return;

			// Nothing is requested before the team is loaded; NotConnected is recorded only when
			// the web connection is down, otherwise the result stays null.
			if (Team == null)
            {
				if (Web.IsConnected != true)
					TeamRightsRequestResult = Result.NotConnected;
				return;
			}

			// The using block resets teamRightsRequests when it exits, so
			// IsRightsRequestInProgress turns false again.
			using (new aux.ActionDisposer(() => teamRightsRequests = null))
			{
				var roles = GetTeamRoleIds(Team);
				var tasks = new List<System.Threading.Tasks.Task<(Result, EdAccessRole)>>(roles.Count);
				foreach (var roleId in roles)
				{
					var task = RequestPermissions(roleId);
					tasks.Add(task);
				}

				// Stored so IsRightsRequestInProgress and IsAnyRequestSent report the batch while
				// it is awaited.
				teamRightsRequests = System.Threading.Tasks.Task.WhenAll(tasks);
				await teamRightsRequests;

				var resultString = $"{nameof(RequestTeamRightsAsync)} results:";
				var _TeamRightsMap = new Dictionary<int, EdAccessRole>(tasks.Count);
				foreach (var r in tasks)
				{
					var (res, role) = r.Result;
					resultString += $"\n  {res}";

					// The first non-OK result in task order becomes the batch result, and OK is
					// set only when every request succeeded. For example, the results OK,
					// Undefined, NotConnected give Undefined. Failed requests add no map entry.
					if (!TeamRightsRequestResult.HasValue && res != Result.OK)
						TeamRightsRequestResult = res;

					if (role != null)
						_TeamRightsMap.Add(role.header.Id, role);
				}
				UnityEngine.Debug.Log(resultString);
				if (!TeamRightsRequestResult.HasValue)
					TeamRightsRequestResult = Result.OK;

				// The map is replaced wholesale, so roles no longer held by any member disappear
				// from it.
				TeamRightsMap = _TeamRightsMap;
			}
			FireOnWasChanged();
		}

        #endregion TeamRightsMap
    }



	/// <summary>
	/// A process that starts incomplete, with progress 0 and an Ok result; setResult marks it
	/// complete with progress 1. The setters return the process, so an already finished one can be
	/// built in a single expression.
	/// </summary>
	public sealed class AsyncProcessRight : IAsyncProcess, IDisposable
	{
		private float progress = 0f;
		private string information = string.Empty;

		/// <summary>
		/// Result reads Ok before setResult has run, so IsCompleted, not Result, shows whether an
		/// answer has arrived.
		/// </summary>
		private ResultInfo result = ResultInfo.Ok;
		private object resultObject = null;
		private bool isCompleted = false;

		public void Activate()
		{
		}

		public float Progress { get { return progress; } }
		public string Operation { get; private set; }
		public string Details { get { return information; } }

		public ResultInfo Result { get { return result; } }

		public bool IsCompleted { get { return isCompleted; } }
		public object ResultObject { get { return resultObject; } }

		public void Dispose()
		{
		}

		public AsyncProcessRight setProgress(float progress, string information)
        {
			this.progress = progress;
			this.information = information;
			return this;
		}

		public AsyncProcessRight setResult(ResultInfo result, object resultObject = null)
        {
			this.result = result;
			this.resultObject = resultObject;
			progress = 1f;
			isCompleted = true;
			return this;
		}
	}
}
