/*
 * Runs the RVM importer as a windowless WPF application. It fixes the thread culture, registers
 * the host, starts logging and the service client with an AppMaster, then waits on the dispatcher
 * for the connection before it creates the Importer. The Importer receives the command-line
 * arguments, a callback that queues work on this dispatcher, and DoExit, which is the only way the
 * process ends. A failed connection exits with -1.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using DorviLin;
using vim;

namespace ImportRVM
{
    /// <summary>
    /// The RVM importer program. The service GUI starts it with the model path as its argument; it
    /// connects to the local service, whose export request reaches the importer through AppMaster.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// WPF requires the main thread to be a single-threaded apartment; Run blocks until
        /// Shutdown is called.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var application = new App();
            application.Run();
        }

        /// <summary>
        /// Stays null until the service connection succeeds.
        /// </summary>
        public Importer importer;

        protected override void OnStartup(StartupEventArgs e)
        {
            // No window is ever opened, so the process ends only through Shutdown, which DoExit
            // calls.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // en-US fixes number and date formatting and parsing on this thread, whatever the
            // machine's locale is.
            var customCulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

            HostApp.set(HostApp.Runtime.PC, HostApp.Id.ImportRVM);
            ralveto.Utils.LogHelper.InitializeLog("rvm", null, null, System.Windows.Forms.Application.ExecutablePath);

            ServiceClient.Singleton.Init(new AppMaster());
            ServiceClient.Singleton.Begin(30);

            // Queued so that OnStartup returns before the connection wait; the wait itself still
            // runs on the dispatcher thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (ServiceClient.Singleton.WaitConnect(30))
                    importer = new Importer(e.Args, action => Dispatcher.BeginInvoke(DispatcherPriority.Normal, action), DoExit);
                else
                    DoExit(-1);
            }));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs on every shutdown path, including the one taken after a failed connection.
            ServiceClient.Singleton.End();
        }

        public void DoExit(int exitCode)
        {
            Shutdown(exitCode);
        }
    }
}
