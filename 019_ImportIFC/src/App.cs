/*
 * Hosts the IFC import as a WPF application with no windows. Startup sets culture, logging and the
 * service connection, waits for the host to connect, then passes the command-line arguments to an
 * Importer, which handles the rest through service callbacks. The process runs until DoExit calls
 * Shutdown, and the service client is closed on exit. Unhandled dispatcher exceptions are logged
 * and reported instead of ending the process. SetParentTransform keeps a host-supplied matrix in a
 * static field shared across the process.
 */
using DorviLin;
using System;
using System.Windows;
using System.IO;
using amazon.lib;
using vim;
using vim.Rpc;
using ralveto;
using Evvirel;
using vim.Vimexp2;
using System.Windows.Forms;
using System.Threading;

namespace ImportIFC
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application, IPrepareExportSupporter
    {
        /// <summary>
        /// Set only after the service connection succeeds; stays null when startup exits early.
        /// </summary>
        public Importer importer;
        public static Matrix4 parent_transform;

        /// <summary>
        /// Marks the exception handled so the process keeps running; the report with the full log
        /// is queued on MainThreadActions rather than sent inside the handler.
        /// </summary>
        static void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", msg);
            Log.Flush();
            e.Handled = true;
            MainThreadActions.Add(() =>
            {
                msg += Log.FullLog(0);
                string sDevId = ralveto.Utils.GlobalConfig.DeviceId;
                ExceptionSubmit.Send("ImportIFC UnhandledException", msg, "editor", "1.0", sDevId, false);
            });

        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // With no windows to close, the process stays alive until DoExit calls Shutdown
            // explicitly.
            base.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // A fixed culture keeps number formatting the same on every machine.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            HostApp.set(HostApp.Runtime.Native, HostApp.Id.ImportIFC);
            ralveto.Utils.LogHelper.InitializeLog("ifc", strFatalPath: System.Windows.Forms.Application.ExecutablePath);
            DorviLin.SLog.Write("IFC plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            ServiceClient.Singleton.Init(new AppMaster());
            ServiceClient.Singleton.Begin(30, true);

            Current.Dispatcher.UnhandledException += Dispatcher_UnhandledException;

            // Deferred to the dispatcher so OnStartup returns first. The first argument must be
            // the IFC file path, and a missing argument or a connect that fails within the wait
            // both exit with -1.
            Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
            {
                if (e.Args.Length == 0)
                {
                    Log.Warning("Path to file should be passed as first argument");
                    this.DoExit(-1);
                    return;
                }
                if (ServiceClient.Singleton.WaitConnect(30))
                {
                    importer = new Importer(e.Args);
                }
                else
                {
                    this.DoExit(-1);
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ServiceClient.Singleton.End();
        }

        public void DoExit(int exitCode)
        {
            this.Shutdown(exitCode);
        }

        public SetParentTransformResponse SetParentTransform(SetParentTransformRequest request)
        {
            // A null transform leaves any earlier value in place, yet the reply still reports
            // Success.
            if (request.ParentTransform is not null)
            {
                Log.Write(string.Format("{0} : attempt to set {1}", "SetParentTransform", request.ParentTransform));
                parent_transform = new Matrix4(false);
                parent_transform.SetBasisX(request.ParentTransform.BasisX.x, request.ParentTransform.BasisX.y, request.ParentTransform.BasisX.z);
                parent_transform.SetBasisY(request.ParentTransform.BasisY.x, request.ParentTransform.BasisY.y, request.ParentTransform.BasisY.z);
                parent_transform.SetBasisZ(request.ParentTransform.BasisZ.x, request.ParentTransform.BasisZ.y, request.ParentTransform.BasisZ.z);
                parent_transform.SetPosition(new vim.Vector3d(request.ParentTransform.Orig.x, request.ParentTransform.Orig.y, request.ParentTransform.Orig.z));
            }
            return new SetParentTransformResponse()
            {
                Status = SetParentTransformStatus.Success,
            };
        }
    }
}
