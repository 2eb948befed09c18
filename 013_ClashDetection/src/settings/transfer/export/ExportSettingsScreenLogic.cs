/*
 * Shows or hides the export settings view as the feature controller's current screen changes. It
 * also answers whether a screen transition should update navigation history. Both handlers are
 * subscribed in the constructor.
 */
using application.logic;
using aux;

namespace settings.transfer.export
{
    public class ExportSettingsScreenLogic
    {
        ExportSettingsScreen view { get { return Singleton<ExportSettingsScreen>.Instance; } }
        bool isViewExist { get { return Singleton<ExportSettingsScreen>.IsInstantiated(); } }

        const ScreensEnum thisScreenEnum = ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN;

        public ExportSettingsScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;
        }

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Switches to a message or modal box are ignored, so the view's visibility is left
            // unchanged.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            // A minimized view counts as hidden. Enter or Exit runs only when the wanted
            // visibility differs from the current one; for example, if the view is already visible
            // and the target is this screen, nothing happens.
            bool isViewVisible = this.isViewExist && !view.IsMinimized;
            bool shouldViewBeVisible = to == thisScreenEnum;

            if (shouldViewBeVisible != isViewVisible)
            {
                if (shouldViewBeVisible)
                    view.Enter();
                else
                    view.Exit();
            }
        }

        /// <summary>
        /// Returns false only when leaving this screen for one of the listed export-related
        /// screens, so those moves are kept out of history. Every other transition returns true.
        /// </summary>
        bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            if (from != ScreensEnum.PROJECT_EXPORT_SETTINGS_SCREEN)
                return true;

            if (to == ScreensEnum.PROJECT_SETTINGS_SCREEN || to == ScreensEnum.PROJECT_REPORTS_SCREEN || to == ScreensEnum.PROJECT_STAMP_TEMPLATES_SCREEN || to == ScreensEnum.VIEWPOINTS_SCREEN || to == ScreensEnum.EXPORT_USERS_SCREEN || to == ScreensEnum.EXPORT_TAGS_SCREEN || to == ScreensEnum.EXPORT_CUSTOM_OBJECT_PROPERTIES_SCREEN || to == ScreensEnum.EXPORT_SHARED_PRESETS_SCREEN || to == ScreensEnum.EXPORT_DASHBOARDS_SCREEN  || to == ScreensEnum.EXPORT_CLASHSYNCSETTINGS_SCREEN)
                return false;

            return true;
        }
    }
}
