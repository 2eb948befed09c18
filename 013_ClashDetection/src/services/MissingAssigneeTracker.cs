namespace services
{
	using aux;
	using System;
	using System.Collections.Generic;
	using ralveto;
	using vim;
	using static vim.Marker;

	/*
	 * Keep missing assignees for the ProBar
	 * to display available contributors in the GUI
	 */
	public class MissingAssigneeTracker
	{
		public static MissingAssigneeTracker Instance => LSingleton<MissingAssigneeTracker>.Instance;
		private HashSet<string> teamEmails;

		public event Action OnEmailsChanged;

		public HashSet<string> Emails { get; private set; }

		public MissingAssigneeTracker()
		{
			var projectLoader = Singleton<ProjectOpener>.Instance;
			projectLoader.AfterLoad += HandleProjectFullyLoaded;
			LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;

			var markers = Singleton<Markers2>.Instance;
			markers.OnMarkersAdded += HandleMarkersAdded;

			// all emails assigned in markers - and not found in the team - are considered
			// missing, meaning that they are not part of the currently connected team 
			var accountController = Singleton<AccountController>.Instance;
			accountController.TeamChanged += HandleTeamChanged;

			Emails = new HashSet<string>();
			teamEmails = new HashSet<string>();
		}

		void Initialize()
		{
			// must happen before scanning the markers
			var accountController = Singleton<AccountController>.Instance;
			// The team must be loaded before the markers are scanned, or every assignee would
			// count as missing.
			RefreshDataFromTeam(accountController.Users);

			var markers = Singleton<Markers2>.Instance;
			var allMarkers = markers.markers;
			AddDataFromMarkers(allMarkers);

			OnEmailsChanged?.Invoke();
		}

		void AddDataFromMarkers(List<MarkerComponent> markers)
		{
			// store all the unknown users assigned in markers
			foreach (var marker in markers)
			{
				string assigned = marker.data.Assigned;
				if (!string.IsNullOrEmpty(assigned))
				{
					// An assignee is missing when it is not in the current team; an address is
					// stored once, lowercased, and empty assignments are skipped.
					assigned = AccountController.ValidateEmail(assigned);
					if (!teamEmails.Contains(assigned))
					{
						Emails.Add(assigned);
					}
				}
			}
		}

		void RefreshDataFromTeam(List<Project.TeamUser> users)
		{
			// After the team is rebuilt the markers are scanned again, so someone who left the
			// team and is still assigned shows as missing again.
			teamEmails.Clear();

			foreach (var user in users)
			{
				// Addresses are lowercased so they match the marker side, which goes through the
				// same ValidateEmail.
				string mail = AccountController.ValidateEmail(user.EMail);
				Emails.Remove(mail);
				teamEmails.Add(mail);
			}

			AddDataFromMarkers(Singleton<Markers2>.Instance.markers);
		}

		void HandleProjectFullyLoaded(Project project, bool willLoad3d)
		{
			Initialize();
		}

		void HandleProjectUnloading(Project project, bool isOnAppQuit)
		{
			// On app quit nothing is cleared and listeners are not notified.
			if (!isOnAppQuit)
			{
				Clear();
			}
		}

		void HandleTeamChanged(List<Project.TeamUser> users)
		{
			RefreshDataFromTeam(users);
			OnEmailsChanged?.Invoke();
		}

		void HandleMarkersAdded(List<MarkerComponent> markers)
		{
			// Only the new markers are scanned; addresses already missing stay in the set.
			AddDataFromMarkers(markers);
			OnEmailsChanged?.Invoke();
		}

		void Clear()
		{
			Emails.Clear();
			teamEmails.Clear();
			OnEmailsChanged?.Invoke();
		}
	}

}
