/*
 * Starts the WPF process that hosts the 12d importer. OnStartup fixes the culture to en-US,
 * registers the host app id, sets up logging and starts the service client. It then waits on the
 * dispatcher for a connection and either creates the Importer from the command-line arguments or
 * exits with -1. Unhandled dispatcher exceptions are logged, marked handled and queued for
 * submission on the main thread. The process ends only through DoExit, because the shutdown mode
 * is explicit.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;
using DorviLin;
using static ralveto.Utils;

namespace Import12d
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public Importer importer;

        void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var errs = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", errs);
            Log.Flush();

            // Marking the exception handled keeps the process alive, and the report is sent later
            // from the queued action.
            e.Handled = true;

            vim.MainThreadActions.Add(() =>
            {
                // The full log is appended inside the queued action, so it also includes entries
                // written after the exception.
                errs += Log.FullLog();

                var device_id = GlobalConfig.DeviceId;
                ralveto.ExceptionSubmit.Send("ImportIFC UnhandledException", errs, "editor", "1.0", device_id);
            });

        }

        protected override void OnStartup(StartupEventArgs e)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            DispatcherUnhandledException += Dispatcher_UnhandledException;

            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            vim.HostApp.set(vim.HostApp.Runtime.Native, vim.HostApp.Id.Import12d);

            LogHelper.InitializeLog("Import 12d", null, null, System.Windows.Forms.Application.ExecutablePath);

            SLog.Write($"Import12d plugin revizion: {typeof(ralveto.Utils).Assembly.GetName().Version}");

            ServiceClient.Singleton.Init(new AppMaster());

            ServiceClient.Singleton.Begin(30);
            // The connection wait and Importer creation are deferred to the dispatcher, so
            // OnStartup returns before they run.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                if (ServiceClient.Singleton.WaitConnect())
                {
                    importer = new Importer(e.Args);
                } else
                {
                    DoExit(-1);
                }
            }));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Closes the service client started in OnStartup on every shutdown path, including
            // exits with -1.
            ServiceClient.Singleton.End();
        }

        public void DoExit(int exitCode)
        {
            this.Shutdown(exitCode);
        }
    }
}
