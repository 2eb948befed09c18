/*
 * Shows the project revision history screen and keeps it in step with the app's screen state.
 * ProjectRevisionsScreenLogic listens for state changes and shows, delay-minimizes or closes the
 * singleton screen. Show hands the revisions panel a wrapper around the loaded project, and the
 * nested wrappers adapt either a loaded project or a project list item to one revision context.
 */
using static amazon.lib.RevisionControl;
using application.logic;
using aux;
using ui.common;
using ui.screens.revisions;
using UnityEngine;
using System;

namespace ui.screens
{
	public sealed class ProjectRevisionsScreenLogic
	{
		public ProjectRevisionsScreenLogic()
		{
			// The handler is removed only in the finalizer, and only while FeaturesController
			// still exists.
			FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
		}

		~ProjectRevisionsScreenLogic()
		{
			if(FeaturesController.Instance != null)
			{
				FeaturesController.Instance.CurrentStateChanged -= ProcessStateChanging;
			}
		}

		void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Switching to a message or modal box leaves this screen untouched.
			if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;

			if(to == ScreensEnum.PROJECT_REVISINS_SCREEN)
			{
				// Arriving from the progress, gallery or modal screen shows without animation;
				// from anywhere else it slides in from the left.
				var animation = from == ScreensEnum.PROGRESS_SCREEN || from == ScreensEnum.PROJECTS_GALLERY_SCREEN || from == ScreensEnum.MODAL_SCREEN
					? ui.common.Screen.AnimationEnum.None
					: ui.common.Screen.AnimationEnum.FromLeft;
				
				Singleton<ProjectRevisionsScreen>.Instance.Show(animation);
			} else if(to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN)
			{
				if(Singleton<ProjectRevisionsScreen>.IsInstantiated())
					Singleton<ProjectRevisionsScreen>.Instance.MinimizeWithDelay();
			} else
			{
				if(Singleton<ProjectRevisionsScreen>.IsInstantiated())
					Singleton<ProjectRevisionsScreen>.Instance.Close();
			}
		}
	}

	public sealed class ProjectRevisionsScreen : ui.common.Screen
	{
		[SerializeField]
		Area backElement;

		[SerializeField]
		Area panelHolder;

		[SerializeField]
		RevisionsHistoryPanel panel;

		protected override void Awake()
		{
			base.Awake();
			_originalState = true;
		}

		protected override void Start()
		{
			base.Start();

			// The panel area is hidden whenever the screen is minimized.
			OriginalStateChanged += delegate(bool minimized)
			{
				panelHolder.setEnabled(!minimized);
			};

			backElement.clickCallback += delegate
			{
				Singleton<FeaturesController>.Instance.RevertState();
			};
		}

		/// <summary>
		/// Kept empty so the base class does nothing on state changes; the logic class above drives
		/// this screen.
		/// </summary>
		protected override void ProcessStateChanging(ScreensEnum @from, ScreensEnum to)
		{

		}

		public override void Show()
		{
			var project = LoadedProject.Instance;

			// Without a loaded project nothing is shown and the state is left as is.
			if(project == null)
				return;
			
			panel.Context = new ProjectWrapper(project);

			// base.Show runs only when the state already is the revisions screen; otherwise only
			// the state is switched here.
			if(FeaturesController.Instance.CurrentState != ScreensEnum.PROJECT_REVISINS_SCREEN)
			{
				FeaturesController.Instance.CurrentState = ScreensEnum.PROJECT_REVISINS_SCREEN;
			} else
			{
				base.Show();
			}
		}

		public void MinimizeWithDelay()
		{
			var act = MinimizeWithDelay(0.3f);
			StartCoroutine(act);
		}

		public void Close()
		{
			Minimized = true;
		}

		/// <summary>
		/// Passes each property straight through to a project list item; null data throws.
		/// </summary>
		class ProjectRevisionWrapper : IProjectRevisionContext
		{
			readonly ProjectItem RawData;

			public string Id
			{
				get { return RawData.Id; }
			}

			public bool IsCloud
			{
				get { return RawData.IsCloud; }
			}

			public string Title
			{
				get { return RawData.Title; }
			}

			public bool IsCacheValid
			{
				get { return RawData.IsValidCache; }
			}

			public string CacheRevision
			{
				get { return RawData.CacheRevizion; }
			}

			public ralveto.ProjectReference Reference
			{
				get { return RawData.Reference; }
			}

			public ProjectRevisionWrapper(ProjectItem data)
			{
				if(data == null)
					throw new ArgumentNullException();

				RawData = data;
			}
		}

		sealed class ProjectWrapper : IProjectRevisionContext
		{
			readonly ralveto.Project RawData;

			public string Id
			{
				get
				{
					// A non-empty bucket name from before detaching wins over the helper-computed
					// id.
					if(string.IsNullOrEmpty(RawData.Params.bucketNameBeforeDetaching))
					{
						return aux.ProjectHelper.Id(RawData);
					} else
					{
						return RawData.Params.bucketNameBeforeDetaching;
					}
				}
			}

			public bool IsCloud
			{
				// A local project still counts as cloud if it kept a revision from before
				// detaching.
				get { return !RawData.IsLocal || !string.IsNullOrEmpty(RawData.Params.revisionBeforeDetaching); }
			}

			public string Title
			{
				get { return RawData.Title; }
			}

			public bool IsCacheValid
			{
				get { return true; }
			}

			public string CacheRevision
			{
				get { return RawData.Params.revision; }
			}

			public ralveto.ProjectReference Reference
			{
				get { return RawData.GetProjectReference(); }
			}

			public ProjectWrapper(ralveto.Project data)
			{
				if(data == null)
					throw new ArgumentNullException();

				RawData = data;
			}
		}
	}
}
