/*
 * Sets up the project optimization settings screen. Awake tags it with its screen state, the title
 * falls back to a localized label when no project is given, and the nested Controller reaches the
 * view through its singleton.
 */
using application.logic;

namespace ui5
{
    public sealed class ProjectOptimizationScreen : TabedEditProjectScreen
    {
        protected override void Awake()
        {
            base.Awake();
            ScreenState = ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN;
        }

        /// <summary>
        /// Uses the project's own title when there is one, else the localized default heading.
        /// </summary>
        protected override void RefreshTitle(ralveto.Project project)
        {
            string title = project == null ? aux.UserText.GetLocalizedString("Project optimization") : project.Title;
            RefreshTitle(title);
        }

        public sealed class Controller : EditProjectScreen.BaseController
        {
            protected override EditProjectScreen View { get { return aux.Singleton<ProjectOptimizationScreen>.Instance; } }
            protected override bool IsViewInstantiated { get { return aux.Singleton<ProjectOptimizationScreen>.IsInstantiated(); } }

            public Controller() :
                base(ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN)
            {
            }
        }
    }
}
