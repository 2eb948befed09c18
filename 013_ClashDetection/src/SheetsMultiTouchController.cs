/*
 * Multi-touch controller for 2D document views: sheet full view, document revisions, the embedded
 * viewer, a scene opened with a screenshot, or a visible markup editor.
 */
using application.logic;
using ui.screens;


    public class SheetsMultiTouchController : MultiTouchController
    {
        public override bool ControllerIsActive()
        {
            // && binds tighter than ||, so the markup editor must be both instantiated and
            // visible.
            return aux.Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN ||
                aux.Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.DOCUMENT_REVISIONS_SCREEN ||
                aux.Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.EMBEDDED_VIEWER ||
                aux.LSingleton<SceneScreenLogic>.Instance.IsOpenedWithScreenshot() || 
                aux.LSingleton<MarkupEditor>.IsInstantiated() && aux.LSingleton<MarkupEditor>.Instance.Visible;
        }

        protected override bool IsActiveOverUIElement
        {
            get
            {
                return true;
            }
        }
    }
