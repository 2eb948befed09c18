/*
 * Keeps the viewer mirror that an editor is linked to: onLink stores it, onUnlink clears it, and
 * onCancelLink leaves it unchanged unless a subclass overrides it.
 */
namespace DorviLin
{
    public class AppEditorMasterClient : AppMasterClient
    {
        public AppViewerMirrorClient appViewer = null;


        virtual public void onLink(AppViewerMirrorClient appViewer)
        {
            this.appViewer = appViewer;
        }
        virtual public void onCancelLink()
        {
        }
        virtual public void onUnlink()
        {
            this.appViewer = null;
        }
 
        public AppEditorMasterClient(AppConfig config) : base(config)
        {
        }
    }
}
