/*
 * Keeps the set of distinct, non-empty company names of the current project's team users. The
 * constructor subscribes to the project-load, project-unload and team-change events. After a load
 * the set is rebuilt from the account's users. On unload it is emptied, except when the
 * application is quitting. On team change new names are added to it.
 */
using aux;
using System;
using System.Collections.Generic;
using ralveto;

namespace services
{
    public class CompaniesTracker
    {
        public event Action OnCompaniesChanged;

        public HashSet<string> Companies { get; private set; }

        public CompaniesTracker()
        {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Singleton<AccountController>.Instance.TeamChanged += HandleTeamChanged;

            Companies = new HashSet<string>();
        }

        private void Initialize()
        {
            Companies.Clear();

            AccountController acc = Singleton<AccountController>.Instance;
            RefreshDataFromTeam(acc.Users);

            OnCompaniesChanged?.Invoke();
        }

        /// <summary>
        /// Only adds names, so a company that no longer has users stays listed until the next
        /// project load.
        /// </summary>
        private void RefreshDataFromTeam(List<Project.TeamUser> users)
        {
            foreach (Project.TeamUser user in users)
            {
                if (!string.IsNullOrEmpty(user.Company))
                {
                    Companies.Add(user.Company);
                }
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            // When the app is quitting, the set is left as is and listeners are not notified.
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        /// <summary>
        /// Notifies only if the count changed. Since names are only added, that means at least one
        /// new company appeared.
        /// </summary>
        private void HandleTeamChanged(List<Project.TeamUser> users)
        {
            var prevCount = Companies.Count;

            RefreshDataFromTeam(users);

            if (prevCount != Companies.Count)
            {
                OnCompaniesChanged?.Invoke();
            }
        }

        private void Clear()
        {
            Companies.Clear();
            OnCompaniesChanged?.Invoke();
        }

    }
}
