/*
 * Runs the export-settings screen on top of the shared transfer-settings screen base, with a
 * project picker as its main child. The constructor fixes the screen id and the Export operation.
 * Start registers the picker for input, ties its interactability to the context, and subscribes to
 * its events. Enter hands the current context and options to the picker and then loads its list.
 * Both a finished list load and a user's selection go to the same base handler.
 */
using application.logic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer.export
{
    public class ExportSettingsScreen : BaseTransferSettingsScreen
    {
        [Header("Components")]
        [SerializeField]
        private Button exportBtn;

        [SerializeField]
        private ExportSettingsProjectPicker projectPicker;

        /// <summary>
        /// The picker's own close button is used as this screen's close button.
        /// </summary>
        protected override Button CloseButton { get { return projectPicker.CloseBtn; } }
        protected override Button ActionButton { get { return exportBtn; } }
        protected override string LogName { get { return "ExportSettingsScreen"; } }

        private ExportSettingsScreen()
            : base()
        {
            this.thisScreenEnum = ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN;
            this.thisOperation = TransferOperation.Export;
        }

        protected override void Start()
        {
            base.Start();
            this.childInputConsumers.Register(projectPicker);

            context.OUT.projectsInteractable.SetHandlerAndRefresh((value) =>
            {
                projectPicker.canvasGroup.interactable = value;
            });

            // Loading and selecting both call HandleProjectsSelectionChanged, so the base logic
            // re-checks both after a fresh list and after a user pick.
            projectPicker.OnLoaded += HandleProjectsSelectionChanged;
            projectPicker.OnProjectsSelected += HandleProjectsSelectionChanged;

            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }

        public override void Enter()
        {
            base.Enter();
            // Context and options are handed to the picker before its list is loaded.
            projectPicker.SetContext(context);
            projectPicker.SetOptions(options);
            projectPicker.LoadProjectList();
        }

        protected override void HandleUserCanceledLoadingRights()
        {
            // Cancelling the rights load clears the target projects in the options and deselects
            // them in the picker, so the two stay in step.
            options.SetTargetProjects(null);
            projectPicker.DeselectProjects();
        }

        protected override void Clear()
        {
            base.Clear();
            projectPicker.Clear();
        }
    }
}
