/*
 * Filters clashes by assignee. The selectable list holds a "Current user" entry, every known
 * account, every email reported by the missing-assignee tracker, and a "Not set" entry. Selection
 * is kept as a set of ids, which are emails except for the two reserved keys. ProcessFilter only
 * ever marks clashes as hidden, so it depends on the caller clearing filtered state beforehand.
 */
using System.Collections.Generic;
using System.Linq;
using services;
using aux;
using static ralveto.Project;


namespace ClashDetection.ResultsPanel
{
	public class AssigneeCoreFilter : IListCoreFilter<UserCoreFilterData>, ISimpleCoreFilter
	{
		/// <summary>
		/// Reserved ids for the two synthetic entries; they stay distinct from ordinary entries as
		/// long as no email equals them.
		/// </summary>
		private const string currentUserId = "_Current_User_Key_";
		private const string notSetUserId = "_NotSet_User_Key_";
		private const string currentUserCaption = "Current user";
		private const string notSetUserCaption = "Not set";
		private const ListFilterMode defaultMode = ListFilterMode.Any;

		private AccountController accountController;
		private MissingAssigneeTracker missingAssigneeTracker;
		
		public bool IsDefaultState => !selectedIds.Any();
		public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;
			
		private List<UserCoreFilterData> allUsers = new List<UserCoreFilterData>();
		
		private HashSet<string> selectedIds = new HashSet<string>();

		public AssigneeCoreFilter()
		{
			accountController = Singleton<AccountController>.Instance;
			missingAssigneeTracker = LSingleton<MissingAssigneeTracker>.Instance;
			
			RefreshAllUsers();
		}

		public IEnumerable<UserCoreFilterData> GetAllDatas() => allUsers;

		/// <summary>
		/// Only ids present in the current user list are returned, though a selected id missing
		/// from that list still takes part in filtering.
		/// </summary>
		public IEnumerable<UserCoreFilterData> GetSelectedDatas() => allUsers.Where(x => selectedIds.Contains(x.id));

		public void SetMode(ListFilterMode mode) => Mode = mode;

		public void SetSelection(IEnumerable<UserCoreFilterData> items, bool state)
		{
			foreach (var userData in items)
			{
				if (state)
				{
					selectedIds.Add(userData.id);
				}
				else
				{
					selectedIds.Remove(userData.id);
				}
			}
		}
		
		public void ProcessFilter(IClashData clashData)
		{
			bool shouldHide = false;

			var assignedUserEmail = clashData.TargetMarker?.Assigned;
			// A clash counts as selected in three ways: its assignee email is selected, it is
			// assigned to the signed-in user while "Current user" is selected, or it has no
			// assignee while "Not set" is selected. For example, an unassigned clash with only
			// "Not set" selected is kept in Any mode and hidden in NoneOf mode.
			bool isSelectedByMail = assignedUserEmail != null && selectedIds.Contains(assignedUserEmail);			
			bool isSelectedByCurrentUser = AccountController.IsSelf(assignedUserEmail) && selectedIds.Contains(currentUserId);
			bool isSelectedByNotSetUser = assignedUserEmail == null && selectedIds.Contains(notSetUserId);
			
			var totalSelected = isSelectedByMail || isSelectedByCurrentUser || isSelectedByNotSetUser;
			
			if (Mode == ListFilterMode.Any)
				shouldHide = !totalSelected;
			else if (Mode == ListFilterMode.NoneOf)
				shouldHide =  totalSelected;
			
			if (shouldHide)
			{
				clashData.SetIsFiltered(true);
				// Hiding a group also hides every child, so no subclash shows under a hidden
				// group.
				if (clashData is IClashGroupData clashGroup)
				{
					foreach (var subclash in clashGroup.Children)
					{
						subclash.SetIsFiltered(true);
					}
				}
			}
		}

		public void RefreshAllUsers()
		{
			allUsers.Clear();

			// The order key is the prefix followed by the caption, so entries sharing a prefix
			// sort among themselves by caption; for example, the current user entry gets
			// "___Current user".
			var currentUser = GetAssigneeData(currentUserId, currentUserCaption, "___", true);
			allUsers.Add(currentUser);

			foreach (var user in accountController.Users)
			{
				var adapted = GetAssigneeData(user.EMail, user.FullName, "__", false);
				allUsers.Add(adapted);
			}

			foreach (var missingAssignee in missingAssigneeTracker.Emails)
			{
				var adapted = GetAssigneeData(missingAssignee, missingAssignee, "_", false);
				allUsers.Add(adapted);
			}

			var notSet = GetAssigneeData(notSetUserId, notSetUserCaption, "X", true);
			allUsers.Add(notSet);
		}

		private UserCoreFilterData GetAssigneeData(string id, string caption, string orderPrefix, bool localizable)
		{
			string order = $"{orderPrefix}{caption}";

			return new UserCoreFilterData { id = id, caption = caption, order = order, localizable = localizable };
		}
		
		public bool ClearSelection()
		{
			bool result = selectedIds.Any();
			selectedIds.Clear();

			return result;
		}

		public bool Reset()
		{
			// ClearSelection must stay the left operand of || so it is always called.
			bool result = ClearSelection() || Mode != defaultMode;
			Mode = defaultMode;
			return result;
		}
	}
}
