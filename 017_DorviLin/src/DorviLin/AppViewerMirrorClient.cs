/*
 * Mirrors a viewer peer's window handle, open project, positioning and GUI readiness from its
 * messages and RPC calls. Changes to the project and positioning are forwarded to the master when
 * it is an AppCadMasterClient linked to this viewer, so the CAD side follows the viewer it is
 * linked to.
 */
using System;

namespace DorviLin
{
    public class AppViewerMirrorClient : AppMirrorClient
    {
        public UInt64 hwnd;

        // project
        public ProjectRef projectRef;
        public string projectTitle;
        public int projectPositioning;

        public bool isGuiReady;
        public Action<bool> OnGuiReadyChaged;

        public Action OnProjectOpenned;

        /// <summary>
        /// Also called on close with null values, so OnProjectOpenned fires for closes as well as
        /// opens.
        /// </summary>
        protected virtual void onProjectRef(ProjectRef projectRef, string projectTitle, int projectPositioning)
        {
            this.projectRef = projectRef;
            this.projectTitle = projectTitle;
            this.projectPositioning = projectPositioning;


            // Only the linked viewer updates the CAD master; any other viewer just keeps its own
            // state.
            var appCad = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            if(appCad != null)
            {
                if(appCad.linkedViewer == this)
                {
                    appCad.onViewerChangeProject(this, projectRef, projectPositioning);
                }
            }

            if(OnProjectOpenned != null)
            {
                OnProjectOpenned();
            }
        }
 
        protected virtual void onInputMsg(MsgViewer m)
        {
        }

        public void rpcOnPositioning(AppCommon from, byte[] data)
        {
            // Positioning is stored even when no CAD master is linked.
            this.projectPositioning = MsgArg.Deserialize(data).asInt.val;
            var appCad = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            if (appCad != null)
            {
                if (appCad.linkedViewer == this)
                {
                    appCad.ProjectPositioning = this.projectPositioning;
                }
            }
        }

        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            this.isGuiReady = MsgArg.Deserialize(data).asBool.val;
            if(OnGuiReadyChaged != null)
            {
                OnGuiReadyChaged(isGuiReady);
            }
        }
    

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);

            // Only messages whose type has none of its low six bits set are decoded as viewer
            // messages; all others reach only the base handler.
            if( (msg.type & 63) ==  0)
            { 
                try
                {
                    var m = MsgViewer.Deserialize(msg.buf);
                    switch (m.code)
                    {
                        case MsgViewer.Code.ProjectOpened:
                            onProjectRef(m.projectRef, m.projectTitle, m.projectPositioning);
                            break;
                        // A close is handled as opening no project, with positioning 0.
                        case MsgViewer.Code.ProjectClosed:
                            onProjectRef(null, null, 0);
                            break;
                        case MsgViewer.Code.HWND:
                            hwnd = m.hwnd;
                            break;

                    }
                    // The hook sees every decoded message, including codes not handled above;
                    // decoding errors are logged, not thrown.
                    onInputMsg(m);
                }
                catch (System.Exception ex)
                {
                    SLog.Write("{0}", ex.ToString());
                }
            }
        }


        public AppViewerMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
