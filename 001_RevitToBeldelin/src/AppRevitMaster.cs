/*
 * Builds the Revit flavour of the CAD master client and sends one RPC, the file-description
 * request, onto the exporter's dispatcher thread. GetAppConfig's result goes to the base
 * constructor. After connecting, a mirror-share client's online event fills UserEMail. A request
 * that arrives while another is active gets a null answer.
 */
using System;
using System.Windows.Threading;
using amazon.lib;
using Autodesk.Revit.DB;
using ralveto.db;

namespace RevitToBeldelin
{
    using DorviLin;

    /// <summary>
    /// CAD-application master implementation.
    /// </summary>
    internal class AppRevitMaster : AppCadMasterClient
    {
        #region Public members
        public AppRevitMaster(string cadCustomId, ICadExporter cadExporter) : base(GetAppConfig(cadCustomId), cadExporter)
        {
        }
        public string UserEMail { get; private set; }

        /// <summary>
        /// The service GUI's request for the open model's description, answered by the plug-in's OnGetFileDesc on Revit's thread.
        /// </summary>
        public void rpcRequestGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // When setRpcActive returns false a null answer is sent at once, and the active flag
            // is not cleared on this path.
            if (!setRpcActive()) answer(null);
            else
            {
                // The wrapped answer clears the active flag before replying, so the next request
                // can be accepted as soon as this one is answered.
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };
                // BeginInvoke only queues the call, so this method returns before OnGetFileDesc
                // runs and the answer comes later from the dispatcher thread.
                CadExporter.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => ((Evvirel.RevitToEvvirel)CadExporter).OnGetFileDesc(from, data, doAnswer)));
            }
        }
        #endregion

        #region AppMaster overridable member implementation
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            ConnectOnlineWebShare(app);
        }
        #endregion

        #region Private members
        private static AppConfig GetAppConfig(string cadCustomId)
        {
            AppConfig appConfig =  new AppConfig(cadCustomId)
            {
                type = AppType.Revit,
                major_version = 5,
                minor_version = 0,
            };
            return appConfig;
        }

        private void ConnectOnlineWebShare(AppClient app)
        {
            // Only a mirror-share client raises the online event; for other clients UserEMail
            // keeps its previous value.
            if (app is AppShareMirrorClient appShare)
                appShare.eventOnOnline += (MsgOnline msgOnline) =>
                {
                    UserEMail = msgOnline.email;
                };
        }
        #endregion
    }
}
