/*
 * Screen that hosts a RightLevelInfoController for one team member and forwards each appear and
 * disappear step to it after the base screen has handled it. Start initializes the controller and
 * refreshes the screen whenever the controller's process queue changes its current process.
 * LateUpdate ticks that queue every frame, so its requests only advance while this component
 * updates.
 */
using application.logic;
using aux;
using ui;
using ui.common;
using UnityEngine;

namespace ui5
{
	#region UserRightLevelScreen

	public sealed class UserRightLevelScreen : EditProjectScreen
	{
		#region Controller

		/// <summary>
		/// Binds this screen's state to the singleton instance of the screen.
		/// </summary>
		public new sealed class Controller : EditProjectScreen.BaseController
		{
			public Controller(): base(ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN)
			{
			}

			protected override EditProjectScreen View
			{
				get
				{
					return Singleton<UserRightLevelScreen>.Instance;
				}
			}

			protected override bool IsViewInstantiated
			{
				get
				{
					return Singleton<UserRightLevelScreen>.IsInstantiated();
				}
			}
		}

		#endregion

		[SerializeField]
		private RightLevelInfoController controller = null;

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
			ScreenState = ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN;
			controller.Initialize();
			controller.ProcessController.OnCurrentProcessChanged += this.Refresh;
		}

		private void LateUpdate()
		{
			controller.ProcessController.Tick();
		}

		protected override void ViewWillDisappear()
		{
			base.ViewWillDisappear();
			controller.WillDisappear();
		}

		protected override void ViewDidDisappear()
		{
			base.ViewDidDisappear();
			controller.DidDisappear();
		}

		protected override void ViewWillAppear()
		{
			base.ViewWillAppear();
			controller.WillAppear();
		}

		protected override void ViewDidAppear()
		{
            base.ViewDidAppear();
			controller.DidAppear();
		}

		public void Show(TeamUserWrapper data)
		{
			// User is set first, which resolves a descriptor from its role id; the passed rights
			// then replace that descriptor, and an equal descriptor causes no second download.
			controller.User = data.user;
			controller.RightLevelDescriptor = data.rights;

			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN;
		}

		protected override void Refresh()
		{
			base.Refresh();
			// The background-task indicator stays on while the controller's queue holds a current
			// process.
			IsBackgroundTaskInProgress = controller.ProcessController.CurrentProcess != null;
			controller.Refresh();
		}		
	}

	#endregion
}
