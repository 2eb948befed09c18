/*
 * Edits a project's rights level: it wires a ManageRightLevelController to three pop-up
 * controllers (edit warning, delete warning, new name) and shows one pop-up at a time. The
 * controller raises a show event with the affected level; the screen hands that level to the
 * matching pop-up and switches VisualState. Cancel or proceed in a pop-up returns to Common, and
 * proceed also calls back into the controller to apply, create or delete. A process controller is
 * ticked every frame, and each change of its current process triggers a full Refresh of the screen
 * and all pop-ups.
 */
using System;
using UnityEngine;

namespace ui5
{
	public sealed class ManageRightLevelScreen : EditProjectScreen
	{
		/// <summary>
		/// Starts at None rather than Common so that the first assignment of Common in
		/// ViewWillAppear passes the equality guard and sets the visibility of every pop-up.
		/// </summary>
		private ManageRightLevelScreen.VisualStateEnum _visualState = ManageRightLevelScreen.VisualStateEnum.None;
		[UnityEngine.SerializeField]
		private ManageRightLevelController controller;
		[UnityEngine.SerializeField]
		private ui5.rightslevel.WarningEditController warningEditController;
		[UnityEngine.SerializeField]
		private ui5.rightslevel.WarningDeleteController warningDeleteController;
		[UnityEngine.SerializeField]
		private ui5.rightslevel.NewNameController newNameController;
		protected override void Awake()
		{
			base.Awake();
		}
		protected override void Start()
		{
			base.Start();
			// Called after base.Start so this screen's enum value replaces whatever the base sets.
			base.ScreenState = application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN;
			// The controller is initialized before any of its events or its ProcessController are
			// subscribed to.
			this.controller.Initialize();
			this.controller.ProcessController.OnCurrentProcessChanged += new Action(this.Refresh);
			this.controller.OnShowEditWarning += delegate(project.settings.IRightLevel level)
			{
				this.warningEditController.Level = level;
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.WarningEdit;
			};
			this.controller.OnShowDeleteWarning += delegate(project.settings.IRightLevel level)
			{
				this.warningDeleteController.Level = level;
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.WarningDelete;
			};
			this.controller.OnShowNewName += delegate(project.settings.IRightLevel level)
			{
				this.newNameController.Level = level;
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.NewName;
			};
			this.warningEditController.Initialize();
			this.warningDeleteController.Initialize();
			this.newNameController.Initialize();
			this.warningEditController.OnCancelClicked += delegate
			{
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.Common;
			};
			this.warningDeleteController.OnCancelClicked += delegate
			{
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.Common;
			};
			this.newNameController.OnCancelClicked += delegate
			{
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.Common;
			};
			// An empty or null name means the edited level is changed in place; any other name
			// creates a new level with that name.
			this.warningEditController.OnProceedClicked += delegate(string newName)
			{
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.Common;
				if (string.IsNullOrEmpty(newName))
				{
					this.controller.ApplyChangesToRightLevel();
				}
				else
				{
					this.controller.CreateNewLevel(newName);
				}
			};
			this.warningDeleteController.OnProceedClicked += delegate(project.settings.IRightLevelDescriptor replacer)
			{
				this.VisualState = ManageRightLevelScreen.VisualStateEnum.Common;
				this.controller.DeleteRightLevel(replacer);
			};
			// This pop-up stays open until creation reports AResultOk, so on any other result the
			// user can still correct the name.
			this.newNameController.OnProceedClicked += delegate(string newName)
			{
				Action<amazon.lib.Result> aresult = delegate(amazon.lib.Result result)
				{
					if (result == amazon.lib.Result.AResultOk)
					{
						this.VisualState = ManageRightLevelScreen.VisualStateEnum.Common;
					}
				};
				this.controller.CreateNewLevel(newName, aresult);
			};
		}
		private void LateUpdate()
		{
			// Ticked in LateUpdate, so background process progress is polled once per frame after
			// all Update calls.
			this.controller.ProcessController.Tick();
		}
		protected override void ViewWillDisappear()
		{
			base.ViewWillDisappear();
			this.controller.WillDisappear();
		}
		protected override void ViewDidDisappear()
		{
			base.ViewDidDisappear();
			this.controller.DidDisappear();
			// Balances the Subscribe in ViewWillAppear, so the delete pop-up is subscribed only
			// while the screen is shown.
			this.warningDeleteController.Unsubscribe();
		}
		protected override void ViewWillAppear()
		{
			base.ViewWillAppear();
			this.controller.WillAppear();
			this.warningDeleteController.Subscribe();
			this.VisualState = ManageRightLevelScreen.VisualStateEnum.Common;
		}
		protected override void ViewDidAppear()
		{
			base.ViewDidAppear();
			this.controller.DidAppear();
		}
		public void Show(project.settings.IRightLevelDescriptor data)
		{
			// The descriptor is stored before the feature state changes, so the controller already
			// holds the level to edit when the screen is brought up.
			this.controller.RightLevelDescriptor = data;
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN;
		}
		protected override void RefreshTitle(ralveto.Project project)
		{
		}
		protected override void Refresh()
		{
			base.Refresh();
			// The busy flag follows whether the process controller currently has a process; a null
			// process clears it.
			base.IsBackgroundTaskInProgress = (this.controller.ProcessController.CurrentProcess != null);
			this.controller.Refresh();
			this.warningEditController.Refresh();
			this.warningDeleteController.Refresh();
			this.newNameController.Refresh();
		}
		private ManageRightLevelScreen.VisualStateEnum VisualState
		{
			get
			{
				return this._visualState;
			}
			set
			{
				// Repeated assignments of the same state do nothing, which also skips the Refresh
				// below.
				if (this._visualState == value)
				{
					return;
				}
				this._visualState = value;
				// Each pop-up is visible only for its own state, so Common or None hides all
				// three.
				this.warningEditController.IsVisible = (this._visualState == ManageRightLevelScreen.VisualStateEnum.WarningEdit);
				this.warningDeleteController.IsVisible = (this._visualState == ManageRightLevelScreen.VisualStateEnum.WarningDelete);
				this.newNameController.IsVisible = (this._visualState == ManageRightLevelScreen.VisualStateEnum.NewName);
				this.Refresh();
			}
		}
		private enum VisualStateEnum
		{
			None = -1,
			Common,
			WarningEdit,
			WarningDelete,
			NewName
		}
		/// <summary>
		/// Resolves its view through the ManageRightLevelScreen singleton, so it can be checked for
		/// instantiation before the screen is touched.
		/// </summary>
		public sealed class Controller : EditProjectScreen.BaseController
		{
			public Controller() : base(application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN)
			{
			}

			protected override EditProjectScreen View
			{
				get
				{
					return aux.Singleton<ManageRightLevelScreen>.Instance;
				}
			}

			protected override bool IsViewInstantiated
			{
				get
				{
					return aux.Singleton<ManageRightLevelScreen>.IsInstantiated();
				}
			}
		}
	}
}
