using amazon.lib;
using Evvirel;
using System;
using System.Diagnostics;
using vim;
using vimexp;
using DorviLin;
using ralveto;

namespace MellaLor
{
    public class App : System.Windows.Application
    {
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", msg);
            Log.Flush();
            e.Handled = true;
            MainThreadActions.Add(() =>
            {
                msg += Log.FullLog();
                string deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                ExceptionSubmit.Send("ImportOBJ UnhandledException", msg, "editor", "1.0", deviceId, false);
            });
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            this.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            this.DispatcherUnhandledException += Dispatcher_UnhandledException;
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            HostApp.set(HostApp.Runtime.Native, HostApp.Id.ImportOBJ);
            ralveto.Utils.LogHelper.InitializeLog("obj", null, null, System.Windows.Forms.Application.ExecutablePath, null);
            SLog.Write("OBJ plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            ServiceClient.Singleton.Init(new AppMaster(), null);
            ServiceClient.Singleton.Begin(30, true, null);
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                if (ServiceClient.Singleton.WaitConnect(30) == false)
                {
                    DoExit(-1);
                    return;
                }
                importer = new Importer(e.Args);
            }));
        }
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            ServiceClient.Singleton.End();
        }
        public void DoExit(int exitCode)
        {
            Shutdown(exitCode);
        }
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            App app = new App();
            app.Run();
        }

        public Importer importer;
    }
}
