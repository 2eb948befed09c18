/*
 * Hosts the project properties tab and forwards each view lifecycle step to it after the base
 * screen has handled that step. While the tab has a request in progress, the screen shows
 * background activity and blocks interaction. Refresh applies the same mapping and then asks the
 * tab to reload. The nested Controller reaches the view through its singleton.
 */
using application.logic;
using UnityEngine;

namespace ui5
{
    public sealed class ProjectPropertiesSettingsScreen : EditProjectScreen
    {
        #region SerializeFields

        [SerializeField]
        private ProjectPropertiesTab contentPanelController;

        #endregion // SerializeFields

        protected override void Awake()
        {
            base.Awake();
            ScreenState = ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
        }

        protected override void Start()
        {
            base.Start();

            // Keeps the busy indicator and interactivity in step with each change of the tab's
            // request state.
            contentPanelController.OnIsRequestInProgressWasChanged += delegate
            {
                IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
                IsInteractable = !contentPanelController.IsRequestInProgress;
            };
        }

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

            // Refresh runs before the tab's ViewDidAppear, so the busy state is set and a reload
            // is requested first.
            Refresh();

            contentPanelController.ViewDidAppear();
        }

        protected override void ResetView()
        {
            base.ResetView();
            // Also resets the tab's model along with the base view.
            contentPanelController.ResetModel();
        }

        protected override void Refresh()
        {
            base.Refresh();

            IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
            IsInteractable = !contentPanelController.IsRequestInProgress;

            contentPanelController.FireReqestToRefresh();
        }

        public sealed class Controller : EditProjectScreen.BaseController
        {
            protected override EditProjectScreen View { get { return aux.Singleton<ProjectPropertiesSettingsScreen>.Instance; } }
            protected override bool IsViewInstantiated { get { return aux.Singleton<ProjectPropertiesSettingsScreen>.IsInstantiated(); } }

            public Controller() :
                base(ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN)
            {
            }
        }
    }
}
