/*
 * Holds the project link for a CAD peer and sets it to null, forcing a full reconnect, when the
 * active document switches or a clear-link action arrives.
 */
using Notifier;
using Notifier.protocol;
using amazon.lib;
using amazon.lib.Notifier;
using amazon.lib.WebStorage;
using System;
using System.Net.Sockets;
using ralveto;
using vim;
using static amazon.lib.Web;

namespace DorviLin
{
    public class AppCadMirror : AppCadMirrorClient
    {
        public ProjectReference projectReference;

        protected override void OnDocumentActive(string prevDoc, string newDoc, string newModel, bool renamed)
        {
            // A rename, or an activation with no previous document, leaves the link in place.
            if(!renamed)
            {
                lock (this)
                {
                    if (!String.IsNullOrEmpty(prevDoc)) {
                        //set undefined link - full reconnect demand
                        projectReference = null;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the link whatever the data argument holds.
        /// </summary>
        public void rpcActionClearLink(AppCommon from, byte[] data) {
            //set undefined link - full reconnect demand
            projectReference = null;
        }

        public AppCadMirror(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
