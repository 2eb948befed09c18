/*
 * Collects the projects that ProjectManager reports while a project-list request runs, then hands
 * back only the usable cloud ones. The constructor subscribes to the manager's add, change and
 * remove events, which keep a map keyed by project id, and starts the worker. When the worker
 * ends, the map is filtered to cloud projects that are valid and neither archived nor suspended,
 * wrapped, and passed to the callback once. Clear then drops every subscription and reference.
 * Cancel takes the same teardown path but suppresses the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static amazon.lib.RevisionControl;
using loader;
using static vim.WorkersQueue;

namespace settings.transfer {
	public class CloudProjectsLoader : ICancelable {
		private Action<List<ProjectWrapper>> callback;
		private Worker worker;
		private bool canceled = false;
		private Dictionary<string, ProjectItem> projects = new Dictionary<string, ProjectItem>();

		public CloudProjectsLoader(Action<List<ProjectWrapper>> callback) {
			this.callback = callback;

			ProjectManager.Instance.AddedProjects += HandleProjectsChanged;
			ProjectManager.Instance.ChangedProjects += HandleProjectsChanged;
			ProjectManager.Instance.RemovedProjects += HandleProjectsRemoved;

			worker = Request_GetProjectsList();
			worker.OnEnded += HandleWorkerEnded;
		}

		private void HandleProjectsChanged(List<ProjectItem> changedProjects) {
			foreach (ProjectItem project in changedProjects) {
				if (project != null) {
					// Indexing by Id keeps one entry per project, so a project reported by both
					// add and change events holds its latest state.
					projects[project.Id] = project;
				}
			}
		}

		private void HandleProjectsRemoved(List<ProjectItem> removedProjects) {
			foreach (ProjectItem project in removedProjects) {
				if (project != null) {
					projects.Remove(project.Id);
				}
			}
		}

		private void HandleWorkerEnded(Worker worker) {
			if (canceled) {
				return;
			}

			if (callback != null) {
				var filteredProjects = projects.Values.Where(x => x.IsCloud && x.IsValidCloud && !x.CloudArchived && !x.CloudSuspended);
				
				var projectWrappers = new List<ProjectWrapper>();
				foreach (ProjectItem item in filteredProjects) {
					if (item != null) {
						var wrapper = new ProjectWrapper(item);
						projectWrappers.Add(wrapper);
					}
				}
				callback(projectWrappers);
			}

			Clear();
		}

		public void Cancel() {
			canceled = true;
			Clear();
		}

		private void Clear() {
			// Worker is nulled at the end, so teardown runs only once, whether it is reached
			// through Cancel or the end handler.
			if (worker == null) {
				return;
			}
			worker.OnEnded -= HandleWorkerEnded;
			ProjectManager.Instance.AddedProjects -= HandleProjectsChanged;
			ProjectManager.Instance.ChangedProjects -= HandleProjectsChanged;
			ProjectManager.Instance.RemovedProjects -= HandleProjectsRemoved;

			projects.Clear();
			projects = null;
			worker = null;
			callback = null;
		}
	}
}
