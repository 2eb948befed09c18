/*
 * Keeps the set of distinct, non-empty location names of the current project's team users. The
 * constructor hooks the project-load, project-unload and team-change events. Loading a project
 * rebuilds the set from the account's users, unloading clears it unless the app is quitting, and
 * team changes add newly seen locations.
 */
using aux;
using System;
using System.Collections.Generic;
using ralveto;

namespace services
{
    public class LocationsTracker
    {
        public event Action OnLocationsChanged;

        public HashSet<string> Locations { get; private set; }

        public LocationsTracker()
        {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Singleton<AccountController>.Instance.TeamChanged += HandleTeamChanged;

            Locations = new HashSet<string>();
        }

        private void Initialize()
        {
            Locations.Clear();

            AccountController acc = Singleton<AccountController>.Instance;
            RefreshDataFromTeam(acc.Users);

            OnLocationsChanged?.Invoke();
        }

        /// <summary>
        /// Names are only added here, so locations of users who left the team remain until the next
        /// project load.
        /// </summary>
        private void RefreshDataFromTeam(List<Project.TeamUser> users)
        {
            foreach (Project.TeamUser user in users)
            {
                if (!string.IsNullOrEmpty(user.Location))
                {
                    Locations.Add(user.Location);
                }
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            // When unloading because the app quits, the set is kept and no event is raised.
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        /// <summary>
        /// Raises the change event only when new locations raised the count.
        /// </summary>
        private void HandleTeamChanged(List<Project.TeamUser> users)
        {
            var prevCount = Locations.Count;

            RefreshDataFromTeam(users);

            if (prevCount != Locations.Count)
            {
                OnLocationsChanged?.Invoke();
            }
        }

        private void Clear()
        {
            Locations.Clear();
            OnLocationsChanged?.Invoke();
        }

    }
}
