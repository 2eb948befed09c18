/*
 * Keeps the signed-in account's view of the current team, resolves display names from emails,
 * manages the current user's avatar texture and fetches other users' info. It is reached through a
 * singleton. Start wires it to outside events. Team changes and project loads reload the user
 * list. Unloading a project, except on app quit, empties it. Ticket changes reload the avatar, and
 * a logout re-reads the ticket and drops the loaded project. Every change to the list goes through
 * UpdateTeam, which rebuilds the email lookup before raising TeamChanged so that subscribers can
 * call FindUser right away.
 */
namespace services
{
	using amazon.lib;
	using amazon.lib.Notifier;
	using aux;
	using licenses;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
	using ui.common;
	using ralveto;
	using vim;
	using static vim.Marker;
	using RTLTMPro;

	public sealed class AccountController : MonoBehaviour
	{
		/// <summary>
		/// Fallback texture shown while no downloaded avatar is available. The Avatar setter never
		/// hands it back to TextureCache, so it stays usable after a logout.
		/// </summary>
		[SerializeField]
		private Texture defaultAvatar = null;

		Texture _avatar = null;

		public static AccountController Initialize()
		{
			return Instance;
		}

		public static AccountController Instance
		{
			get
			{
				return Singleton<AccountController>.Instance;
			}
		}

		public static string ValidateEmail(string email)
		{
			if (!string.IsNullOrEmpty(email))
			{
				return email.ToLowerInvariant();
			}
			return string.Empty;
		}

		void Start()
		{
			LicensesHelper.Instance.Initialize();
			api.OnTeamChanged += UpdateUsers;
			Singleton<ProjectOpener>.Instance.AfterLoad += (project, willLoad3d) => UpdateUsers();
			// On app quit the user list is left as it is. Otherwise it is emptied and TeamChanged
			// fires with an empty list.
			LoadedProject.OnProjectWillUnloaded += (project, onAppQuit) =>
			{
				if (!onAppQuit)
				{
					ClearUsers();
				}
			};

			var revision = Singleton<global::RevisionControl>.Instance;
			revision.TicketChanged += ticket => UpdateAvatar();
			UpdateAvatar();

			// A logout while the progress screen is current is ignored. On error the expiry text
			// is logged and ReadTicket gets a WrongValue result; otherwise it gets Ok.
			RevisionControl.OnCurrentUserLogout += doesErrorHappen =>
			{
				if (Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.PROGRESS_SCREEN)
				{
					return;
				}

				if (doesErrorHappen)
				{
					Trace.Error(UserText.loginInformationHasExpired);
				}

				var resInfo = doesErrorHappen ? new ResultInfo(Result.Status_WebQuery_WrongValue) : ResultInfo.Ok;
				Singleton<global::RevisionControl>.Instance.ReadTicket(resInfo);

				LoadedProject.Instance = null;
			};
		}

		void OnDestroy()
		{
			Avatar = null;
		}

		/// <summary>
		/// Compares the raw string with the current user's email exactly, without ValidateEmail.
		/// </summary>
		public static bool IsSelf(string email)
		{
			return UserInfo.IsLogin && email == UserInfo.CurrentUserEMail;
		}

		public string UserEmail
		{
			get
			{
				if (!UserInfo.IsLogin)
				{
					return string.Empty;
				}

				return UserInfo.CurrentUser.EMail;
			}
		}

		public Project.TeamUser LocalUser
		{
			get
			{
				return FindUser(UserEmail);
			}
		}

		/// <summary>
		/// Returns null for a null or empty email and for any email not in the current team. The
		/// key is lower-cased before the lookup.
		/// </summary>
		public Project.TeamUser FindUser(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				return null;
			}
			Project.TeamUser user;
			if (!email2user.TryGetValue(ValidateEmail(email), out user))
			{
				return null;
			}
			return user;
		}

		public string GetUserName(string email)
		{
			TryResolveUserName(email, out string userName);
			return userName;
		}

		public string TryResolveNotFoundUserName(string email)
		{
			TryResolveNotFoundUserName(email, out string userName);
			return userName;
		}

		/// <summary>
		/// Resolution order: the team member's full name (true), then the current user's full name
		/// on an exact email match (true), else the email itself (false). An empty email gives an
		/// empty string and false.
		/// </summary>
		public bool TryResolveUserName(string email, out string result)
		{
			if (string.IsNullOrEmpty(email))
			{
				result = string.Empty;
				return false;
			}

			Project.TeamUser user = FindUser(email);
			if (user != null)
			{
				result = user.FullName;
				return true;
			}

			return TryResolveNotFoundUserName(email, out result);
		}

		public bool TryResolveNotFoundUserName(string email, out string result)
		{
			if (UserInfo.CurrentUser != null && UserInfo.CurrentUser.EMail == email)
			{
				result = UserInfo.CurrentUser.FullName;
				return true;
			}

			result = email;
			return false;
		}

		public List<Project.TeamUser> Users
		{
			get
			{
				return users;
			}
		}

		// all locally shareable users
		readonly Dictionary<string, Project.TeamUser> email2user = new Dictionary<string, Project.TeamUser>();
		List<Project.TeamUser> users = new List<Project.TeamUser>();

		/// <summary>
		/// Two team emails that differ only in case share one key, and the later user in the list
		/// wins.
		/// </summary>
		void UpdateTeam()
		{
			// Update email to user (must happen before firing TeamChanged event)
			email2user.Clear();
			users.ForEach(u => email2user[ValidateEmail(u.EMail)] = u);

			if (TeamChanged != null)
			{
				TeamChanged.Invoke(Users);
			}
		}

		public event System.Action<List<Project.TeamUser>> TeamChanged;

		/// <summary>
		/// Because UpdateTeam sits in finally, TeamChanged fires even when GetTeam throws, with
		/// whatever users then holds.
		/// </summary>
		void UpdateUsers()
		{
			try
			{
				api.GetTeam(out users);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				UpdateTeam();
			}
		}

		void ClearUsers()
		{
			users.Clear();
			UpdateTeam();
		}

		public Texture Avatar
		{
			get
			{
				return _avatar;
			}
			// Assigning the current texture does nothing. Otherwise the old texture is released to
			// TextureCache unless it is the default, and AvatarWasChanged is raised with the new
			// value.
			private set
			{
				if (_avatar == value)
				{
					return;
				}

				// do not release default texture
				// we might need it again in case of 'Log out' @see OnDestroy
				if (_avatar != null && _avatar != defaultAvatar)
				{
					TextureCache.UnUse(_avatar);
				}

				_avatar = value;

                if (AvatarWasChanged != null)
                {
                    AvatarWasChanged(_avatar);
                }
            }
		}

        public event System.Action<Texture> AvatarWasChanged;

        public void UpdateAvatar()
		{
			var user = UserInfo.CurrentUser;
			string url = user != null ? user.AvatarUrl : string.Empty;
			UpdateAvatar(url);
		}

		/// <summary>
		/// Resetting to the default first releases any earlier downloaded avatar and shows the
		/// default until the download ends. An empty URL stops there.
		/// </summary>
		void UpdateAvatar(string url)
		{
			Avatar = defaultAvatar;

			if (string.IsNullOrEmpty(url))
			{
				return;
			}

			// A null texture keeps the default. If the object is inactive, the texture is handed
			// back to the cache instead of being kept.
			Action<Texture> action = texture =>
			{
				if (texture == null)
				{
					return;
				}

				if (!gameObject.activeSelf)
				{
					TextureCache.UnUse(texture);
					return;
				}

				Avatar = texture;
			};

			ProjectHelper.RequestToDownloadImage(url, true /* can be rejected */, FilterMode.Bilinear, action);
		}

		/// <summary>
		/// Coroutine that answers after at least one frame. A null or empty id gives action(null).
		/// Otherwise it waits while another request for the same id is in flight, then tries the
		/// cache, then a room user that has an avatar URL, and only then asks AccountManager. The
		/// action receives the returned user even when the request failed, but only an Ok result
		/// with a non-null user is cached.
		/// </summary>
		public IEnumerator GetUserInfo(string userId, System.Action<UserInfo> action)
		{
			yield return new WaitForEndOfFrame();

			if (string.IsNullOrEmpty(userId))
			{
				if (action != null)
				{
					action(null);
				}

				yield break;
			}

			while (userInfoRequests.Contains(userId))
			{
				yield return new WaitForEndOfFrame();
			}

			UserInfo info = null;
			if (userInfoCache.TryGetValue(userId, out info))
			{
				if (action != null)
				{
					action(info);
				}

				yield break;
			}

			if (Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom != null)
			{
				var user = Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom.GetUser(userId);
				if (user != null && user.AvatarUrl != null)
				{
					UserInfo uinfo = new UserInfo(userId, user.FirstName, user.LastName, user.AvatarUrl, user.EMail);
					userInfoCache[userId] = uinfo;
					if (action != null)
					{
						action(uinfo);
					}
					yield break;
				}
			}

			userInfoRequests.Add(userId);

			// Request
			AccountManager.RequestGetUserInfo(userId, (resInfo, user, CompletedSynchronously) =>
			{
				if (resInfo.res == Result.Status_Ok && !userInfoCache.ContainsKey(userId))
				{
					if (user != null)
					{
						userInfoCache[userId] = user;
					}
				}

				userInfoRequests.Remove(userId);

				if (action != null)
				{
					action(user);
				}
			});
		}

		/// <summary>
		/// Static, so it is shared by all instances. Nothing in this class removes entries.
		/// </summary>
		static IDictionary<string, UserInfo> userInfoCache = new Dictionary<string, UserInfo>();
		/// <summary>
		/// Ids with a server request in flight: added before RequestGetUserInfo and removed in its
		/// callback, so one id is requested at most once at a time.
		/// </summary>
		static HashSet<string> userInfoRequests = new HashSet<string>();
	}
}
