/*
 * Keeps the set of distinct, non-empty department names among the team users of the current
 * project. It subscribes in its constructor to project-load, project-unload and team-change
 * events. A load rebuilds the set from the account's users, an unload empties it unless the app is
 * quitting, and a team change adds any new names.
 */
using aux;
using System;
using System.Collections.Generic;
using ralveto;

namespace services
{
    public class DepartmentsTracker
    {
        public event Action OnDepartmentsChanged;

        public HashSet<string> Departments { get; private set; }

        public DepartmentsTracker()
        {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Singleton<AccountController>.Instance.TeamChanged += HandleTeamChanged;

            Departments = new HashSet<string>();
        }

        private void Initialize()
        {
            Departments.Clear();

            AccountController acc = Singleton<AccountController>.Instance;
            RefreshDataFromTeam(acc.Users);

            OnDepartmentsChanged?.Invoke();
        }

        /// <summary>
        /// Adds but never removes, so departments of removed users remain until the next project
        /// load rebuilds the set.
        /// </summary>
        private void RefreshDataFromTeam(List<Project.TeamUser> users)
        {
            foreach (Project.TeamUser user in users)
            {
                if (!string.IsNullOrEmpty(user.Department))
                {
                    Departments.Add(user.Department);
                }
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            // On application quit the set is kept and no change event is raised.
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        /// <summary>
        /// The event fires only when the count grows, because this path only adds names.
        /// </summary>
        private void HandleTeamChanged(List<Project.TeamUser> users)
        {
            var prevCount = Departments.Count;

            RefreshDataFromTeam(users);

            if (prevCount != Departments.Count)
            {
                OnDepartmentsChanged?.Invoke();
            }
        }

        private void Clear()
        {
            Departments.Clear();
            OnDepartmentsChanged?.Invoke();
        }

    }
}
