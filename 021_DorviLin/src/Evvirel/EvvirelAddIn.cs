/*
 * Starts the exporter inside MicroStation and routes key-ins to it. Run sets the host, hooks
 * assembly resolution and logs the versions. It then builds the MarkersApp with its master client,
 * registers that master with the service client and starts it. Once that master connects, the
 * active document is announced on the MarkersApp dispatcher. KeyinCommands forwards each key-in to
 * whatever master the service client holds.
 */
using System;
using System.Windows.Threading;
using Bentley.MstnPlatformNET;
using DorviLin;
using vim;

namespace Evvirel
{
    /// <summary>
    /// The add-in MicroStation loads (MDL LOAD EvvirelMicroStation): Run starts the log, the
    /// exporter (MarkersApp) with its service client, and announces the active design file. The
    /// key-ins of Commands.xml call KeyinCommands.
    /// </summary>
    [AddIn(MdlTaskID = "EVVIREL", KeyinTree = "EvvirelMicroStation.Commands.xml")]
    internal sealed class EvvirelAddIn : AddIn
    {
        public static EvvirelAddIn Instance;

        private EvvirelAddIn(IntPtr mdlDesc) : base(mdlDesc)
        {
            Instance = this;
        }

        protected override int Run(string[] commandLine)
        {
            HostApp.set(HostApp.Runtime.Native, HostApp.Id.Bentley);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEmbeddedLocAssembly.GetEventHandler("EvvirelMicroStation"));
            SLog.Write("MicroStation plugin revision: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
            SLog.Write("MicroStation version: {0}", Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.Version);

            var markersApp = new MarkersApp();
            // The master is assigned first because Init and the connection handler below both read
            // it.
            markersApp.appMaster = new AppMicroStationMaster(AppType.Bentley, null, markersApp);
            ServiceClient.Singleton.Init(markersApp.appMaster, null);
            // Attached before Begin. Connections of other clients are ignored. BeginInvoke makes
            // PostDocumentActive run on the dispatcher captured when MarkersApp was constructed.
            markersApp.appMaster.ActionOnConnected += (AppClient app) =>
            {
                if (app == markersApp.appMaster)
                    markersApp.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(markersApp.PostDocumentActive));
            };
            ServiceClient.Singleton.Begin(30);
            LocaleUtils.InitLocale();
            return 0;
        }
    }

    /// <summary>
    /// The key-ins of the add-in's command table (EVVIREL EXPORT, EVVIREL ISSUES, EVVIREL NEWISSUE);
    /// each asks the local service.
    /// </summary>
    internal static class KeyinCommands
    {
        /// <summary>
        /// Read on every use. The cast gives null when the master is not an AppCadMasterClient.
        /// </summary>
        static AppCadMasterClient Master => ServiceClient.Singleton.appMaster as AppCadMasterClient;

        public static void Export(string unparsed)
        {
            Master.CmdExport(null);
        }

        public static void Issues(string unparsed)
        {
            Master.CmdActivate();
        }

        public static void NewIssue(string unparsed)
        {
            var client = Master;
            // While a command is busy the key-in is dropped without a message.
            if (client.isCmdBusy)
                return;
            // The link arrives in a callback. The issue is built on the MarkersApp dispatcher and
            // reported back only when TryCreateNewIssueRequest succeeds.
            client.RequestGetSwitchbackLink((switchbackLink) =>
            {
                MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (IssueTracker.TryCreateNewIssueRequest(switchbackLink, out var result))
                        client.CommandNewIssueExecuted(result);
                }));
            });
        }
    }
}
