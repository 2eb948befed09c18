/*
 * Runs the scheduled export handler as a windowless WPF application. It sets the working folder
 * shared by revision control and the marker cache, starts logging and the network client, and
 * pumps the network client from a dispatcher timer. The AppWelraRioMaster given to the service
 * client handles requests and can end the process through its Shutdown delegate; a failed
 * connection ends it with code 4. OnExit releases the service, network and revision-control parts
 * before it closes the log.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;
using amazon.lib.Notifier;
using DorviLin;
using vim;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using LogHelper = ralveto.Utils.LogHelper;

namespace WelraRio
{
    /// <summary>
    /// The scheduled export handler: the service GUI has the service start it, and it answers
    /// the GUI's rpcExport (AppWelraRioMaster.OnExport), then shuts down.
    /// </summary>
    public partial class App : Application
    {
        DispatcherTimer timerTick;
        // TimeSpan ticks are 100 ns: 0.1 s
        public const int TICK_PERIOD = 1000 * 1000;

        protected override void OnStartup(StartupEventArgs e)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            HostApp.set(HostApp.Runtime.Windows, HostApp.Id.WelraRio);
            // Set first, because the next line hands the same folder to the marker cache.
            RevisionControl.cloudProjectsPath = GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            LogHelper.InitializeLog("welrario");
            new NetworkClient();
            Web.CheckConnectStart(true);

            timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            // The timer ticks on the dispatcher, so Update always runs on the UI thread, every 0.1
            // s.
            timerTick.Tick += (sender, args) => NetworkBaseClient.Instance.Update();
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();

            var master = new AppWelraRioMaster(Dispatcher) { Shutdown = () => Shutdown() };
            ServiceClient.Singleton.Init(master);
            // The shutdown is posted to the dispatcher so that it runs on the UI thread, whichever
            // thread reports the connection result.
            ServiceClient.Singleton.Begin(30, false, connected =>
            {
                if (!connected)
                    Dispatcher.BeginInvoke(new Action(() => Shutdown(4)));
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ServiceClient.Singleton.End();
            // Client may be null here, hence the null-conditional call.
            NetworkClient.Client?.OnApplicationQuit();
            RevisionControl.Terminate();
            // Closed last, so the earlier teardown steps can still write to the log.
            LogHelper.CloseLog();
        }
    }
}
