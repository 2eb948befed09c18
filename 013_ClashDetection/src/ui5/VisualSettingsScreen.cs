/*
 * Edit-project screen for the project's visual settings, following the same pattern as the tabbed
 * screens but with a ProjectVisualsTab panel. Each lifecycle step and the view reset run on the
 * base screen first and then on the panel. The nested Controller reaches the screen through its
 * singleton.
 */
using application;
using application.logic;
using aux;
using ui5;
using UnityEngine;

namespace ui5
{
	#region Screen

	public sealed class VisualSettingsScreen : EditProjectScreen
	{
		#region Controller

		public new sealed class Controller : EditProjectScreen.BaseController
		{
			public Controller(): base(ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN)
			{
            }

			protected override EditProjectScreen View
			{
				get
				{
					return Singleton<VisualSettingsScreen>.Instance;
				}
			}

			protected override bool IsViewInstantiated
			{
				get
				{
					return Singleton<VisualSettingsScreen>.IsInstantiated();
				}
			}
		}

		#endregion

		[SerializeField]
		private ProjectVisualsTab contentPanelController = null;

		protected override void Awake()
		{
			base.Awake();
			// The screen state is assigned in Awake, before Start runs, unlike the rights screen,
			// which assigns it in Start.
			ScreenState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
		}

		protected override void Start()
		{
			base.Start();
		}

		#region EditProjectScreen
		protected override void ViewWillDisappear()
		{
            base.ViewWillDisappear();			
			contentPanelController.ViewWillDisappear();
		}

		protected override void ViewDidDisappear()
		{
            base.ViewDidDisappear();			
			contentPanelController.ViewDidDisappear();
		}

		protected override void ViewWillAppear()
		{
            base.ViewWillAppear();			
			contentPanelController.ViewWillAppear();
		}

		protected override void ViewDidAppear()
		{
            base.ViewDidAppear();
            contentPanelController.ViewDidAppear();
		}

		protected override void ResetView()
		{
            base.ResetView();
			contentPanelController.ResetModel();
		}

		protected override void Refresh()
		{
            base.Refresh();			
		}
		#endregion
	}

	#endregion
}
