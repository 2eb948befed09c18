/*
 * The import-settings screen, built on the shared transfer screen base. It registers the project
 * picker for input and makes it interactive according to the context flag. Both picker events go
 * to the base selection handler. On enter, cancelled rights loading and clear, it resets
 * areProjectsSelected so the action button waits for a new selection.
 */
using application.logic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer.import
{
	public class ImportSettingsScreen : BaseTransferSettingsScreen
	{
		[Header("Components")]
		[SerializeField]
		private Button closeBtn;

		[SerializeField]
		private Button importBtn;

		[SerializeField]
		private ImportSettingsProjectPicker projectsPicker;

		protected override Button CloseButton => closeBtn;
		protected override Button ActionButton => importBtn;
		protected override string LogName => "ImportSettingsScreen";

		private ImportSettingsScreen()
		{
			// The screen identity and the operation are set in the constructor, so the base class
			// sees them before Awake runs.
			thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;

			thisOperation = TransferOperation.Import;
		}

		protected override void Awake()
		{
			base.Awake();
			// This is set after base.Awake so that it overrides any value the base assigns there.
			forceHideOnStart = false;
		}

		protected override void Start()
		{
			base.Start();

			childInputConsumers.Register(projectsPicker);

			context.OUT.projectsInteractable.SetHandlerAndRefresh(value =>
			{
				projectsPicker.canvasGroup.interactable = value;
			});
			projectsPicker.OnLoaded += HandleProjectsSelectionChanged;
			projectsPicker.OnProjectsSelected += HandleProjectsSelectionChanged;

			LSingleton<Input2>.Instance.RegisterMainLogic(this);
		}

		public override void Enter()
		{
			base.Enter();
			// Options have to reach the picker before loading, since the loaded results write the
			// target and source projects into them.
			projectsPicker.CurrentOptions = options;
			projectsPicker.LoadProjectList();

			context.IN.areProjectsSelected.Value = false;
		}

		protected override void HandleUserCanceledLoadingRights()
		{
			// Both the options and the combo box are cleared, so the two never disagree about the
			// source project.
			options.SetSourceProject(null);
			projectsPicker.DeselectProject();

			context.IN.areProjectsSelected.Value = false;
		}

		protected override void Clear()
		{
			base.Clear();

			projectsPicker.Clear();

			context.IN.areProjectsSelected.Value = false;
		}
	}
}
