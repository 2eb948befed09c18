/*
 * Models one project tile in the gallery. Setting Project stores a new ProjectItem built from the
 * given one, derives the id, title, modification date and status text, then rebuilds a
 * VisualStateAdapter snapshot that drives both the tile view and the project info popup.
 * ProjectAdapter raises a VisualState change only when the new snapshot differs from the old one,
 * so RefreshProjectState can be called after each preview load or cache change without extra
 * events. Spawn wires the view's status and gear events. The gear opens the info popup with
 * handlers for opening, loading the cache, clearing data and removing; each asks the user first
 * and, on success, may minimize the popup and remove this element from the controller.
 */
using System;
using System.Globalization;
using System.IO;
using amazon.lib;
using application.logic;
using async;
using aux;
using iGUI;
using RTLTMPro;
using UnityEngine;
using ui.common;
using ralveto;
using vim;
using Assets.Scripts.Menu.SidePanel;
using ProjectItem = amazon.lib.RevisionControl.ProjectItem;
using ClearCacheResults = amazon.lib.RevisionControl.ClearCacheResults;
using ClearCacheOptions = amazon.lib.RevisionControl.ClearCacheOptions;
using Web = amazon.lib.Web;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Value snapshot of what a project tile shows, compared with Equals so that an unchanged
	/// snapshot raises no change event.
	/// </summary>
	public struct VisualStateAdapter : IEquatable<VisualStateAdapter>
	{
		public ProjectItem item;
		public Texture preview;
		public bool IsUpdateAvailable;
		public bool IsProjectLoaded;
		public bool IsProjectDeletable;
		public bool IsCloudProject;
		public bool IsCacheClearable;
		public bool IsCacheLoadable;
		public bool IsProjectUnsubscribable;

		public string GetProjectTypeStr()
		{
			if (item == null)
				return string.Empty;
			// A cloud project with an invalid cloud record, or with no last connection, reads
			// Offline; otherwise Archived comes before Suspended, then local storage gives
			// SharedLocation, and anything else gives Cloud. A non-cloud project always reads
			// Local.
			return IsCloudProject
				? item.IsValidCloud && Web.LastConnected
					? item.CloudArchived
						? UserText.Archived
						: item.CloudSuspended
							? UserText.Suspended
							: item.Reference.IsLocalStorage
								? UserText.SharedLocation
								: UserText.Cloud
					: UserText.Offline
				: UserText.Local;
		}

		/// <summary>
		/// Evaluates to true when there is no viewer master instance or the call yields null.
		/// </summary>
		public bool IsBlockerLaunched => DorviLin.ViewerMaster.Instance?.IsBlockerLaunched(item?.Reference) ?? true;
		/// <summary>
		/// Compares the seven flags, then item and preview with the != operator; any mismatch
		/// returns false.
		/// </summary>
		public bool Equals(VisualStateAdapter other)
		{
			if(other.IsUpdateAvailable != IsUpdateAvailable)
				return false;
			if(other.IsProjectLoaded != IsProjectLoaded)
				return false;
			if(other.IsProjectDeletable != IsProjectDeletable)
				return false;
			if(other.IsCloudProject != IsCloudProject)
				return false;
			if(other.IsCacheClearable != IsCacheClearable)
				return false;
			if(other.IsCacheLoadable != IsCacheLoadable)
				return false;
			if(other.IsProjectUnsubscribable != IsProjectUnsubscribable)
				return false;
			if (other.item != item)
				return false;
			if (other.preview != preview)
				return false;
			return true;
		}
	}

	public sealed class ProjectElementModel : GalleryElementModel
	{
		ProjectItem _project;

		/// There types of tooltip: for cloud project or for file project.
		public string Tooltip
		{
			get
			{
				// && binds tighter than ||, so the path is shown for a cloud project that has a
				// cache, or for any detached project.
				if ( Project.IsCloud && Project.HasCache || Project.HadBeenDetached)
				{
					var extension = Path.HasExtension(Project.Reference.FilePath) ? Path.GetExtension(Project.Reference.FilePath) : string.Empty;
					// Strips only the final extension, e.g. "models/site.ext" becomes
					// "models/site"; a path with no extension is used as is.
					var filePath = !string.IsNullOrEmpty(extension) ? Project.Reference.FilePath.Remove(Project.Reference.FilePath.Length - extension.Length) : Project.Reference.FilePath;
					return $"Id: {Id} ({filePath})\n{ModificationDate:dd/MM/yyyy HH:mm:ss}";
				}
				return $"Id: {Id}\n{ModificationDate:dd/MM/yyyy HH:mm:ss}";
			}
		}

		/// Status of project locking, availability.
		public string DetailInformation { get; private set; }

		public ProjectItem Project
		{
			get => _project;
			set
			{
				// The previous item is kept so that UpdateContent and CheckFilter can compare its
				// preview link and its archive and suspend flags with the new one.
				var oldValue = _project;
				// From here on Project returns the newly built item, so later reference checks
				// such as the one in LoadCacheHandler compare against this instance.
				_project = new ProjectItem(value);
				Id = _project.Id;
				Title = _project.Title;
				DateTime modificationDate = default;
				// Project already returns the new item here, so the first clause means a cloud
				// project without a cache. In that case, or when lastOpenedProjects has no entry
				// for the Uri, or when the entry doesn't parse with the invariant culture, the
				// date falls back to CloudModified for a valid cloud record, otherwise to
				// CacheCreated.
				if (Project.IsCloud && !(_project.IsCloud && _project.HasCache) || !ProjectOpener.lastOpenedProjects.TryGetValue(_project.Uri, out var dateStr) || !DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, default, out modificationDate))
					modificationDate = _project.IsValidCloud ? _project.CloudModified : _project.CacheCreated;
				ModificationDate = modificationDate;
				// Same order as GetProjectTypeStr, but a WasUpdated step sits before
				// SharedLocation, so a project with a pending revision shows that instead of its
				// storage kind.
				DetailInformation = !_project.IsCloud
					? UserText.Local
					: !_project.IsValidCloud || !Web.LastConnected
						? UserText.Offline
						: _project.CloudArchived
							? UserText.Archived
							: _project.CloudSuspended
								? UserText.Suspended
								: IsUpdateAvailable
									? UserText.WasUpdated
									: _project.Reference.IsLocalStorage
										? UserText.SharedLocation
										: UserText.Cloud;
				// Runs after the id, title and date are set, because the adapter it builds reads
				// them and IsUpdateAvailable reads the new item.
				RefreshProjectState();
				// Update content in the case one was changed
				UpdateContent(oldValue, _project);
				CheckFilter(oldValue, _project);
			}
		} // Project

		/// Model instance constructor.
		/// <param name="data">Project's meta information.</param>
		/// <param name="_controller">Gallery scroll controller.</param>
		/// <param name="_viewPrefab">View prebab module for instantiate.</param>
		public ProjectElementModel(ProjectItem data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(_controller, _viewPrefab) { Project = data; }

		/// <summary>
		/// Preview links are compared ignoring case; when they differ, the loaded content is
		/// unloaded. When either item is null its link counts as empty.
		/// </summary>
		private void UpdateContent(ProjectItem from, ProjectItem to)
		{
			string oldLink = from != null ? from.SmallPreviewLink : string.Empty;
			string newLink = to != null ? to.SmallPreviewLink : string.Empty;
			if (string.Compare(oldLink, newLink, /*ignoreCase*/true) != 0)
				UnloadContent();
		}

		/// <summary>
		/// On the first assignment, made from the constructor, the old item is null, so no Kind
		/// change is raised then; afterwards only a flip of the archived or suspended flag raises
		/// one.
		/// </summary>
		private void CheckFilter(ProjectItem from, ProjectItem to)
		{
			if (from == null || to == null)
				return;
			if (from.CloudArchived != to.CloudArchived || from.CloudSuspended != to.CloudSuspended)
				FierOnDataChanged(ChangesEnum5.Kind);
		}
		
		/// <summary>
		/// Project tiles take no part in group selection, so Select and Unselect do nothing.
		/// </summary>
		public override bool IsSelectable => false;
		
		public override void Select() { }

		public override void Unselect() { }

		public override void Highlight() => VisualState |= VisualStateEnum.Highlighted;

		public override void Unhighlight() => VisualState &= ~VisualStateEnum.Highlighted;

		/// Opens the current project, or offers to convert it first when it has an older format.
		public override void Action()
		{
			// A null project reports the open failure with an empty name and stops.
			if (Project == null)
			{
				Trace.Error(string.Format(UserText.CantOpenProject, string.Empty));
				return;
			}
			// V5 projects open directly; others first show the conversion disclaimer, whose answer
			// is passed as the archive flag to doActionConvert425.
			if(ProjectHelper.IsV5Project(Project))
				doAction();
			else
				ConvertionDisclimerPopup.Instance.Show(ProjectAdapter, doActionConvert425);
		}

		private void doAction()
		{
			// On a successful open, input is blocked unless the current screen state is the
			// message box; on failure the feature state is reverted.
			if (ProjectOpener.Instance.Open(Project))
			{
				if (FeaturesController.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX) // if didn't come from preload, can block iteraction now
					UIHelper.IgnoreInput = true;
			}
			else
				FeaturesController.Instance.RevertState();
		}

		/// <summary>
		/// Same flow as doAction, but converts the project first with the user's archive choice.
		/// </summary>
		private void doActionConvert425(bool notAcrhive425)
		{
			if (ProjectOpener.Instance.Convert425(Project, notAcrhive425))
			{
				if (FeaturesController.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX) // if didn't come from preload, can block iteraction now
					UIHelper.IgnoreInput = true;
			}
			else
				FeaturesController.Instance.RevertState();
		}

		/// Removes information about project from meta-db and clean snapshot from cache if it necessary.
		public override bool Delete()
		{
			// Returns false without a project. A loaded project with the same id is unloaded
			// first; cloud projects are then removed through revision control, local ones have
			// their caches deleted.
			if (Project == null)
				return false;
			if (LoadedProject.Instance != null && LoadedProject.Instance.Id() == Project.Id)
				LoadedProject.Instance = null;
			if (Project.IsCloud)
				return amazon.lib.RevisionControl.RemoveProject(Project.Reference).IsOk;
			return amazon.lib.RevisionControl.DeleteCaches(Project.Reference);
		}

		/// <summary>
		/// Builds one localized line per failed clear step; an empty result means every step
		/// reported success, which ClearCacheHandler uses as its success test.
		/// </summary>
		private string results2string(ClearCacheResults results)
		{
			var message = string.Empty;
			if (!results.Delete.IsOk)
				message += string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"), UserText.GetLocalizedString("All"), SkipContextBase.GetReason(results.Delete, string.Empty));
			if (!results.ClearDB.IsOk)
				message += string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"), UserText.GetLocalizedString("Cached metadata"), SkipContextBase.GetReason(results.ClearDB, string.Empty));
			if (!results.ClearContent.IsOk)
				message += string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"), UserText.GetLocalizedString("Model, issues, documents"), SkipContextBase.GetReason(results.ClearContent, string.Empty));
			if (!results.ClearCDEsDB.IsOk)
				message += string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"), UserText.GetLocalizedString("Offline availability settings"), SkipContextBase.GetReason(results.ClearCDEsDB, string.Empty));
			if (!results.ClearCDEsContent.IsOk)
				message += string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"), UserText.GetLocalizedString("Model, issues, documents"), SkipContextBase.GetReason(results.ClearCDEsContent, string.Empty));
			if (!results.ClearMarkerssDB.IsOk)
				message += string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"), UserText.GetLocalizedString("Model, issues, documents"), SkipContextBase.GetReason(results.ClearMarkerssDB, string.Empty));
			if (!results.ClearMarkesContent.IsOk)
				message += string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"), UserText.GetLocalizedString("Model, issues, documents"), SkipContextBase.GetReason(results.ClearMarkesContent, string.Empty));
			return message;
		}

		protected override GalleryElementView Spawn()
		{
			var view = base.Spawn() as ProjectElementView;
			// Clicking the status button makes this element the controller's focused item.
			view.OnStatusClicked += () => Controller.FocusedItem = this;
			Action clearDataHandler = () =>
			{
				// Clear-data clears the cache for cloud projects and deletes local ones; remove
				// unsubscribes when allowed, otherwise deletes too.
				if (ProjectAdapter.IsCloudProject)
					ClearCacheHandler();
				else
					DeleteHandler();
			};
			Action removeHandler = () =>
			{
				if (ProjectAdapter.IsProjectUnsubscribable)
					UnsubscribeHandler();
				else
					DeleteHandler();
			};
			view.OnGearClicked += () => ProjectInfoPopup.Instance.Show(ProjectAdapter, Action, LoadCacheHandler, clearDataHandler, removeHandler);
			return view;
		}

		protected override void RequestPreview(Action<Texture> answer)
		{
			// The snapshot holds the preview texture, so the state is refreshed after each answer;
			// when the project has no preview link the answer is null.
			Action<Texture> callback = (texture) =>
			{
				answer(texture);
				RefreshProjectState();
			};
			if (!string.IsNullOrEmpty(Project.SmallPreviewLink))
				ProjectHelper.RequestToDownloadImage(Project.SmallPreviewLink, /*useCache*/true, FilterMode.Point, callback);
			else
				callback(null);
		}

		VisualStateAdapter _projectAdapter;

		public VisualStateAdapter ProjectAdapter
		{
			get => _projectAdapter;
			set
			{
				// Skips the assignment and the VisualState change event when the snapshot is equal
				// to the current one.
				if (_projectAdapter.Equals(value))
					return;
				_projectAdapter = value;
				FierOnDataChanged(ChangesEnum5.VisualState);
			}
		}

		private VisualStateAdapter CreateVisualStateAdapter()
		{
			// IsProjectDeletable holds for any local project, or for a valid cloud one that is
			// neither suspended nor archived and allows archiving. IsProjectUnsubscribable needs a
			// valid, unarchived cloud project with CloudUpdated set.
			return new VisualStateAdapter
			{
				item = Project,
				preview = PreviewTexture,
				IsProjectLoaded = ProjectHelper.Match(LoadedProject.Instance, Id, true),
				IsUpdateAvailable = IsUpdateAvailable,
				IsCloudProject = Project.IsCloud,
				IsProjectUnsubscribable = Project.IsCloud && Project.IsValidCloud && !Project.CloudArchived && Project.CloudUpdated,
				IsCacheClearable = Project.IsCloud && Project.HasCache,
				IsCacheLoadable = Project.IsCloud && Project.IsValidCloud,
				IsProjectDeletable = !Project.IsCloud || Project.IsValidCloud && !Project.CloudSuspended && !Project.CloudArchived && Project.CloudEnableArchive,
			};
		}

		public void RefreshProjectState()
		{
			ProjectAdapter = CreateVisualStateAdapter();
			var loadedProject = LoadedProject.Instance;
			// The loaded project's title is used when Match succeeds with true as its third
			// argument but fails with false; otherwise the item's own title is used.
			if (ProjectHelper.Match(loadedProject, Id, true) && !ProjectHelper.Match(loadedProject, Id, false))
				Title = loadedProject.Title;
			else
				Title = Project.Title;
			// An open info popup showing this project's id gets the new snapshot and refreshes its
			// data.
			if (ProjectInfoPopup.IsViewInstantiated && ProjectInfoPopup.Instance.IsActive && ProjectInfoPopup.Instance.Adapter.item.Id == Project.Id)
			{
				ProjectInfoPopup.Instance.Adapter = ProjectAdapter;
				ProjectInfoPopup.Instance.UpdateData();
			}
		}

		/// <summary>
		/// True only when the project is cloud-backed, both the cloud and cache records are valid,
		/// and their revisions differ.
		/// </summary>
		public bool IsUpdateAvailable => Project != null && Project.IsCloud && Project.IsValidCloud && Project.IsValidCache && Project.CloudRevizion != Project.CacheRevizion;

		private void DeleteHandler()
		{
			Action<bool> onAnswer = wasApproved =>
			{
				if (!wasApproved)
					return;
				if (!Delete())
					Trace.Error(string.Format(Project.IsCloud ? UserText.CantArchiveItem : UserText.CantDeleteItem, Title));
				else if (ProjectInfoPopup.IsViewInstantiated)
					ProjectInfoPopup.Instance.Minimized = true;
			};
			// Cloud projects use the archive wording and message, local ones the delete wording.
			var message = (Project.IsCloud ? UserText.reallyArchive : UserText.reallyDelete);
			MessageBoxPopup.Instance.ShowConfirmation(message, onAnswer);
		}
		
		private void ClearCacheHandler()
		{
			Action<ClearCacheOptions> answer = (options) =>
			{
				// The loaded project is unloaded before its caches are cleared when the ids match.
				if (LoadedProject.Instance?.Id() == Project?.Id)
					LoadedProject.Instance = null;
				var results = amazon.lib.RevisionControl.ClearCaches(Project?.Reference, options);
				var message = results2string(results);
				if (!string.IsNullOrEmpty(message))
					Trace.Error(message);
				else
				{
					RefreshProjectState();
					// A project with no valid cloud record and nothing left to clear is removed
					// from the gallery and its popup is minimized.
					if (!Project.IsValidCloud && !ProjectAdapter.IsCacheClearable)
					{
						if (ProjectInfoPopup.IsViewInstantiated)
							ProjectInfoPopup.Instance.Minimized = true;
						Controller.RemoveElement(this);
					}
				}
			};
			ClearCachePopup.Instance.Show(Title, answer);
		}
		
		private void UnsubscribeHandler()
		{
			Action<bool> onAnswer = wasApproved =>
			{
				if (!wasApproved)
					return;
				if (LoadedProject.Instance != null && LoadedProject.Instance.Id() == Project.Id)
					LoadedProject.Instance = null;
				// A loaded project with the same id is unloaded before unsubscribing; on success
				// the popup is minimized and the tile removed.
				if (!RevisionControl.Instance.UnsubscribeProject(Project.Reference))
					Trace.Error(string.Format(UserText.cantUnsubscribe, Title));
				else
				{
					if (ProjectInfoPopup.IsViewInstantiated)
						ProjectInfoPopup.Instance.Minimized = true;
					Controller.RemoveElement(this);
				}
			};
			MessageBoxPopup.Instance.ShowConfirmation(UserText.reallyUnsubscribe, onAnswer);
		}
		
		private void LoadCacheHandler()
		{
			var prj = Project;
			// The links arrive asynchronously; the current item is captured so that loading
			// happens only when Project still refers to the same instance, since the setter
			// replaces it on every assignment.
			ProjectHelper.RequestSelectedLoadLinks(Project.CloudUUID, (resInfo, loadLinks) =>
			{
				if (prj == Project)
					ProjectHelper.LoadFullCache(Project.Reference, Project.Title, loadLinks);
			});
		}

		public override void Repaint(float x, float y)
		{
			base.Repaint(x, y);
			var itemView = View as ProjectElementView;
			// Repaint pushes the full visual state, tooltip and status text, whereas
			// OnDataWasChangedHandler updates only the parts named by the change flags.
			itemView.Refresh(VisualState, ProjectAdapter);
			itemView.RefreshTooltip(Tooltip);
			itemView.RefreshStatus(DetailInformation);
		}

		public override void OnDataWasChangedHandler(ChangesEnum5 changes)
		{
			base.OnDataWasChangedHandler(changes);
			var itemView = View as ProjectElementView;
			// No view means the element isn't spawned, so there is nothing to update.
			if (itemView == null)
				return;
			if (changes.Has(ChangesEnum5.VisualState))
			{
				itemView.Refresh(VisualState, ProjectAdapter);
				itemView.RefreshStatus(DetailInformation);
			}
			// The tooltip is rebuilt on an Id change because it embeds the id.
			if (changes.Has(ChangesEnum5.Id))
				itemView.RefreshTooltip(Tooltip);
			if (changes.Has(ChangesEnum5.Title))
				itemView.Refresh(Title);
		}
	}
}
