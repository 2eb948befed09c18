/*
 * Lists the application's screens, windows and popups as integer ids, for use wherever a screen
 * must be named or compared. Values run from 0 to 68 with no gaps. One alias shares a value with
 * another member, so names and numbers do not map one to one.
 */
namespace application.logic
{
    public enum ScreensEnum
    {
        /// <summary>
        /// NONE is 0, which is also the value of any uninitialized ScreensEnum field.
        /// </summary>
        NONE = 0,
        INITIALIZATiON = 1,
        AUTHENTIFICATION_DEVICE_LIMIT_SCREEN = 2,
        PROGRESS_SCREEN = 3,
        SCENE_SCREEN = 4,
        MODAL_SCREEN = 5,
        MODAL_BOX = 6,
        /// <summary>
        /// Value 7 also belongs to SEND_PROJECT_QUESTION_WINDOW, so the two names compare equal,
        /// cannot be separate switch cases, and Enum.ToString on 7 may return either name.
        /// </summary>
        MEASSAGE_BOX = 7,
        /// <summary>The send-project question of another generation is a message box.</summary>
        SEND_PROJECT_QUESTION_WINDOW = MEASSAGE_BOX,
        PROJECTS_GALLERY_SCREEN = 8,
        PROJECT_REVISINS_SCREEN = 9,
        SELECT_NAVIGATION_MODE_SCREEN = 10,
        SCREENSHOTS_GALLERY_SCREEN = 11,
        SCREENSHOT_FULLVIEW_SCREEN = 12,
        TRACKS_GALLERY_SCREEN = 13,
        TRACK_FULLVIEW_SCREEN = 14,
        EMBEDDED_VIEWER = 15,
        SETTINGS_SCREEN = 16,
        NEW_PROJECT_SCREEN = 17,
        PROJECT_SHARE_SETTINGS_SCREEN = 18,
        PROJECT_IMPORT_SETTINGS_SCREEN = 19,
        PROJECT_EXPORT_SETTINGS_SCREEN = 20,
        PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN = 21,
        PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN = 22,
        PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN = 23,
        PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN_V5 = 24,
        PROJECT_PROPERTIES_SETTINGS_SCREEN = 25,
        PROJECT_VISUAL_SETTINGS_SCREEN = 26,
        PROJECT_OPTIMIZATION_SETTINGS_SCREEN = 27,
        CREATE_MARKER_CAD = 28,
        RULER_SCREEN = 29,
        SECTION_CUT = 30,
        TUTORIAL_SCREEN = 31,
        REPORTING_SCREEN = 32,
        SHEETS_GALLERY_SCREEN = 33,
        SHEET_FULLVIEW_SCREEN = 34,
        SHEETS_IMPORT_SCREEN = 35,
        DOCUMENT_REVISIONS_SCREEN = 36,
        ABOUT_SCREEN = 37,
        MAP_SCREEN = 38,
        TRACK_RECORDER_SCREEN = 39,
        TRACK_VIEWER_SCREEN = 40,
        OBSERVER_SCREEN = 41,
        EDIT_ISSUES_TAGS_SCREEN = 42,
        MANAGE_STAMPS_SCREEN = 43,
        STAMPS_3D_SCREEN = 44,
        INTEGRATION_LIST_SCREEN = 45,
        CDE_GALLERY = 46,
        CONNECT_BOX_FOLDER_SCREEN = 47,
        PROCORE_INTEGRATION_SCREEN = 48,
        FORGE_INTEGRATION_SCREEN = 49,
        SELECT_LINKS_BEFORE_LOAD_3D = 50,
        SELECT_LINKS_FOR_RELOAD_3D = 51,
        MANAGE_CUSTOM_PROPERTIES = 52,
        CLASH_TEST_REVISION_SINGLE = 53,
        CLASH_TEST_REVISION_MULTI = 54,
        CLASH_TEST_ARCHIVED = 55,
        /// <summary>
        /// Every member carries an explicit number, so reordering lines keeps each id, while
        /// editing a number changes it.
        /// </summary>
        POSITION_3D_POINT = 56,
        /// <summary>
        /// The export settings' pages (ExportSettingsScreenLogic keeps history off between them), then the
        /// import settings' popups, which ImportSettingsScreenLogic takes as the range POPUP_CLOSE..POPUP_SIZE_CONFIRMATION.
        /// </summary>
        PROJECT_SETTINGS_SCREEN = 57,
        PROJECT_REPORTS_SCREEN = 58,
        PROJECT_STAMP_TEMPLATES_SCREEN = 59,
        VIEWPOINTS_SCREEN = 60,
        EXPORT_USERS_SCREEN = 61,
        EXPORT_TAGS_SCREEN = 62,
        EXPORT_CUSTOM_OBJECT_PROPERTIES_SCREEN = 63,
        EXPORT_SHARED_PRESETS_SCREEN = 64,
        EXPORT_DASHBOARDS_SCREEN = 65,
        EXPORT_CLASHSYNCSETTINGS_SCREEN = 66,
        /// <summary>
        /// An inclusive test from POPUP_CLOSE to POPUP_SIZE_CONFIRMATION matches exactly 67 and 68;
        /// a member appended as 69 falls outside it.
        /// </summary>
        POPUP_CLOSE = 67,
        POPUP_SIZE_CONFIRMATION = 68,
    }

}
