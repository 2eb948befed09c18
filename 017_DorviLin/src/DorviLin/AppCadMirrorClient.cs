/*
 * Tracks which document and model the mirrored CAD peer reports as active by decoding marker
 * messages routed to it. OnInputMsg passes each message to the base class first. It then decodes
 * only messages whose type has none of its low six bits set, updates documentActive and
 * modelActive through onDocumentActive, and hands the decoded message to the onInputMsg hook.
 * Subclasses react to a change of active document by overriding OnDocumentActive.
 */
using System.IO;

namespace DorviLin
{
    public partial class AppCadMirrorClient : AppMirrorClient
    {
        virtual protected void OnDocumentActive(string prevDoc, string newDoc, string newModel, bool renamed)
        {
        }

        public string documentActive { get; private set; }
        public string modelActive { get; private set; }
        /// <summary>The GUI's (009) name of the active document.</summary>
        public string application => documentActive;
        /// <summary>
        /// Uses the document name when no model name is known; e.g. modelActive null and
        /// documentActive "a/b.dgn" gives "b.dgn".
        /// </summary>
        public string ModelName { get { return Path.GetFileName(string.IsNullOrEmpty(modelActive)? documentActive : modelActive); } }

        void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            // A change is reported only when the document name differs, so a new model name that
            // arrives with the same document leaves modelActive as it was.
            if (!string.Equals(this.documentActive, documentActive))
            {
                var prevDoc = this.documentActive;
                this.documentActive = documentActive;
                this.modelActive = modelActive;
                OnDocumentActive(prevDoc, documentActive, modelActive, renamed);
            }
        }

        virtual protected void onInputMsg(vim.SMarkerApi sm)
        {
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);

            if ((msg.type & 63) != 0)
            {
                return;
            }

            try
            {
                var sm = vim.SMarkerApi.Deserialize(msg.buf);
                switch (sm.code)
                {
                    case vim.SMarkerApi.Code.OnDocumentOpened:
                        onDocumentActive(sm.file_name, sm.model_name, false);
                        break;
                    case vim.SMarkerApi.Code.OnDocumentRenamed:
                        // A rename or close of any document other than the active one is ignored.
                        if (string.Equals(documentActive, sm.file_name_prev))
                        {
                            onDocumentActive(sm.file_name, sm.model_name, true);
                        }
                        break;
                    case vim.SMarkerApi.Code.OnDocumentClosed:
                        if (string.Equals(documentActive, sm.file_name))
                        {
                            onDocumentActive(null, null, false);
                        }
                        break;

                }
                onInputMsg(sm); 
            }
            catch (System.Exception ex)
            {
                SLog.Write(ex.ToString());
            }
        }

        public AppCadMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
