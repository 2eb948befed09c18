/*
 * Narrows the project gallery to one storage category picked in a combo box. A pick goes from the
 * combo box into the StorageFiler setter, which first runs OnStorageFilerChanged (save the choice,
 * select it in the combo box) and then asks the gallery to filter again, which calls MatchFilter
 * for each element. Start attaches both handlers before it sets the first value, so that first
 * value is saved and shown like any later pick. Every category also depends on
 * ProjectHelper.IsV5Project, and the Active category hides detached copies of visible cloud
 * projects while it filters.
 */
using System;
using static amazon.lib.RevisionControl;
using UnityEngine;
using aux;
using ui.common;

namespace ui.screens.gallery.mvc
{
		public sealed class ProjectFilters : GalleryFilters
		{
				[SerializeField] private ExpandableComboBox storageFilterComboBox;
				/// <summary>
				/// None is -1, so Active is 0 and the later values count up from there; None means
				/// no category is chosen and IsActive is false.
				/// </summary>
				enum StorageFilerEnum
				{
						None = -1,
						Active,
						Cloud,
						Local,
						Shared,
						Inactive,
						/// <summary>
						/// Evvirel4 matches cloud projects that fail the V5 check. It is never
						/// written to PlayerPrefs and never restored at startup.
						/// </summary>
						Evvirel4
				}

				/// <summary>
				/// Starting at None means the first assignment in Start always differs and raises
				/// the change events.
				/// </summary>
				StorageFilerEnum _storageFiler = StorageFilerEnum.None;
				private StorageFilerEnum StorageFiler
				{
						get
						{
								return _storageFiler;
						}
						set
						{
								// Assigning the current value again raises nothing, so a value
								// that comes back unchanged, for example from the combo box
								// selection set below, stops here.
								if (_storageFiler == value)
										return;

								_storageFiler = value;

								// Listeners run before the gallery filters again, so the choice is
								// saved and shown first.
								if (OnStorageFilerChanged != null)
										OnStorageFilerChanged(_storageFiler);

								FireOnFilterValueChanged();
						}
				}

				private event Action<StorageFilerEnum> OnStorageFilerChanged;
				private const String ProjectStorageFilterKey = "ProjectsScreen.StorageFilterKey";
				public override bool AreFiltersPresent
				{
						get { return true; }
				}

				public override bool IsActive
				{
						get { return StorageFiler != StorageFilerEnum.None; }
				}

				public override string NoMatchesFoundMessage
				{
						get { return base.NoMatchesFoundMessage; }
				}

				protected override void Awake()
				{
						base.Awake();
				}

				protected override void Start()
				{
						base.Start();
						storageFilterComboBox.Items.OnSelectedItemWasChanged += (id) => {
								// Active is passed to EnumUtil.FromInt as the fallback value.
								StorageFiler = EnumUtil.FromInt<ProjectFilters.StorageFilerEnum>((int)id, ProjectFilters.StorageFilerEnum.Active);
						};

						this.OnStorageFilerChanged += storage => {
								// The Evvirel4 choice lasts only for the session, so a restart
								// never opens on it.
								if (storage != ProjectFilters.StorageFilerEnum.Evvirel4)
										UnityEngine.PlayerPrefs.SetInt(ProjectStorageFilterKey, (int)storage);
								storageFilterComboBox.Items.SelectedItem = (int)storage;
						};
			
						// Only the editor and debug builds restore the saved choice, and release
						// builds always open on Active. With no saved key, PlayerPrefs.GetInt
						// returns 0, which is Active.
						var storageFilter = (ProjectFilters.StorageFilerEnum)(Application.isEditor || Debug.isDebugBuild ? (int)EnumUtil.FromInt<ProjectFilters.StorageFilerEnum>(PlayerPrefs.GetInt(ProjectStorageFilterKey), ProjectFilters.StorageFilerEnum.Active) : (int)StorageFilerEnum.Active);
						if (storageFilter == ProjectFilters.StorageFilerEnum.Evvirel4)
								storageFilter = ProjectFilters.StorageFilerEnum.Active;
						// This goes through the setter, so the handlers attached above save the
						// value, select it in the combo box and filter the gallery.
						StorageFiler = storageFilter;
				}

				public override bool MatchFilter(GalleryElementModel item)
				{
						// Elements that are not projects, or that have no Project, never pass.
						var projectModel = item as ProjectElementModel;
						if (projectModel == null || projectModel.Project == null)
								return false;

						var project		= projectModel.Project;
			
						// Every storage case except Evvirel4 needs a V5 project. Evvirel4 needs
						// the opposite.
						var ok	= ProjectHelper.IsV5Project(project);
			
						switch (StorageFiler)
						{
								case StorageFilerEnum.Local:
										return !project.IsCloud && ok;
								// Cloud and Shared differ only in Reference.IsLocalStorage, and
								// both leave out archived or suspended projects.
								case StorageFilerEnum.Cloud:
										return ( project.IsCloud && project.Reference != null && !project.Reference.IsLocalStorage && !project.CloudArchived && !project.CloudSuspended) && ok;
								case StorageFilerEnum.Shared:
										return ( project.IsCloud && project.Reference != null && project.Reference.IsLocalStorage && !project.CloudArchived && !project.CloudSuspended) && ok;
								case StorageFilerEnum.Inactive:
										// Inactive compares access levels as integers, so it needs
										// at least ADMIN and an archived or suspended project;
										// IsCloud is not checked here.
										return ((int)project.CloudAccess >= (int)amazon.lib.ProjectAccess.ADMIN && (project.CloudArchived || project.CloudSuspended)) && ok;
								case StorageFilerEnum.Active:
										// A cloud project passes unless it is archived or
										// suspended, and its detached copies are hidden as a side
										// effect. A non-cloud project passes unless it was
										// detached and the element it came from is still in the
										// gallery.
										if (ok) {
												if (project.IsCloud)
												{
														if ((project.CloudArchived || project.CloudSuspended))
																return false;
								
														HideDetachedInstances(projectModel);
														return true;
												}
												
												// OpenProject could not be detached when added to gallery
												// see ProjectLoader.OnDetached()
												if (!project.HadBeenDetached)
														return true;

												// The lookup uses bucketNameBeforeDetaching as an
												// element id; if that element is still present, this
												// detached copy does not pass.
												return projectModel.Controller.Find(project.Parameters.bucketNameBeforeDetaching) == null;
										}
										
										return false;
								case StorageFilerEnum.Evvirel4:
									// Evvirel4 takes cloud projects that fail the IsV5Project
									// check, still leaving out archived or suspended ones.
									return project.IsCloud && !ok && !project.CloudArchived && !project.CloudSuspended;
						}

						// None, and any value not listed above, matches nothing.
						return false;
				}

				/// <summary>
				/// Hides each gallery element whose project was detached from the given model's id.
				/// MatchFilter calls it, so filtering also changes element visibility.
				/// </summary>
				void HideDetachedInstances(ProjectElementModel model)
				{
						if (model == null)
								return;

						Predicate<GalleryElementModel> predicate = delegate(GalleryElementModel element) {
								var projectModel = element as ProjectElementModel;
								if (projectModel == null)
										return false;

								if (!projectModel.Project.HadBeenDetached || projectModel.Project.IdBeforeDetaching != model.Id)
										return false;

								return true;
						};

						var controller = model.Controller;
						var list = controller.FindAll(predicate);
						// A null or empty result means there is nothing to hide.
						if (list == null || list.Count == 0)
								return;

						foreach (var element in list)
						{
								controller.HideElement(element);
						}
				}
		}
}
