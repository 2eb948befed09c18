using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;
using FbxWrapper;
using DorviLin;
using Evvirel;
using ralveto;
using vim;
using vim.Vimexp2;
using vimexp;


namespace ImportFBX
{
    public class App : Application
    {
        #region Main
        [STAThread]
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var application = new App();
            application.Run();
        }
        #endregion

        public Importer importer;

        #region overrides

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string err = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", err);
            Log.Flush();
            e.Handled = true;
            MainThreadActions.Add(()=>
            {
                err += Log.FullLog();

                string deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                ExceptionSubmit.Send("ImportFBX UnhandledException", err, "editor", "1.0", deviceId, false);
            });
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            DispatcherUnhandledException += Dispatcher_UnhandledException;

            System.Globalization.CultureInfo customCulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

            HostApp.set(HostApp.Runtime.PC, HostApp.Id.ImportFBX);
            ralveto.Utils.LogHelper.InitializeLog("fbx", null, null, System.Windows.Forms.Application.ExecutablePath);

            SLog.Write("FBX plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            ServiceClient.Singleton.Init(new DorviLin.AppMaster());
            ServiceClient.Singleton.Begin(30);

            Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (ServiceClient.Singleton.WaitConnect(30))
                    importer = new Importer(e.Args);
                else
                    DoExit(-1);
            }));
        }


        protected override void OnExit(ExitEventArgs e)
        {
            ServiceClient.Singleton.End();
        }

        public void DoExit(int exitCode)
        {
            Shutdown(exitCode);
        }
        #endregion
    }


    public class Importer : IProgressBarHolder
    {
        string imported_file_path;

        public ProgressBar exportProgress { get; set; }

        private void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            var tool = "FBX import";
            ExceptionSubmit.Send(isInfo? ExceptionSubmit.MakeSubjectString(tool): null, error_sb.ToString(), tool);
        }


        private void DoExport(string fbx_file_path, ExportArgs exportArgs, ProgressBar pb)
        {
            DorviLin.SLog.Flush();

            var result = vizFBX_Loader.Load_FBX(exportArgs, fbx_file_path, pb);

            var error_sb = new StringBuilder();
            Log.GetErrorsString(error_sb);
            if (!result.IsSucceeded)
            {
                error_sb.AppendLine(result.ToString());
                if (result.ex != null)
                    error_sb.AppendLine(result.ex.Message);
            }


            Log.ClearErrors();

            if (error_sb.Length > 0)
            {
                doSendReport(error_sb, result.ex == null);
                
            }

            pb.End(result);
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (exportProgress != null)
                {
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                ExportArgs exportArgs = null;
                try
                {
                    exportArgs = ExportArgs.Deserialize(data);
                }
                catch (Exception ex)
                {
                    string txtError = ex.ToString();
                    SLog.Write(txtError);
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = txtError }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                exportProgress = new ProgressBar(this, answer, progress);
                DoExport(imported_file_path, exportArgs, exportProgress);
            }));
        }

        public void OnActionExit(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                (Application.Current as App).DoExit(-1);
            }));
        }

        public void ExitApp(bool isOk)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                (Application.Current as App).DoExit(isOk ? 0 : -1);
            }));
        }


        public Importer(string[] args)
        {
            imported_file_path = args[0];
            (ServiceClient.Singleton.appMaster as AppMaster).PostAsBroadcast(new SMarkerApi()
            {
                code = SMarkerApi.Code.OnDocumentOpened,
                file_name = imported_file_path,
                result = 0
            });

        }
    }

}
