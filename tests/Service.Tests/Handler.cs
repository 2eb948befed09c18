using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Microsoft.Win32;
using vim;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace Service.Tests
{
    /// <summary>
    /// The scheduled export handler (026 WelraRio) in its own application domain, started as its
    /// App starts it, less WPF's Application: AppWelraRioMaster on a dispatcher thread of its
    /// own, joined to the service. Shutdown records that the export's end asked the App to quit.
    /// </summary>
    public class Handler : MarshalByRefObject
    {
        /// <param name="dir">null: the default working folder, which a CAD's plug-in launched by the service shares</param>
        public static Handler Start(string dir, string cadId = null, string cadLocation = null, string timeoutLoadingCad = null)
        {
            var domain = AppDomain.CreateDomain("welrario-" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            var handler = (Handler)domain.CreateInstanceAndUnwrap(typeof(Handler).Assembly.FullName, typeof(Handler).FullName);
            handler.Connect(dir, cadId, cadLocation, timeoutLoadingCad);
            return handler;
        }

        public override object InitializeLifetimeService() => null;

        public bool ShutDown;

        public int PeerID => AppWelraRioMaster.Instance.PeerID;

        /// <summary>The handler's working folder (by default the one that a CAD's plug-in launched by the service shares).</summary>
        public string WorkingFolder => GlobalConfig.WorkingFolder;

        const string cadsKey = @"Software\Daltalia LLC\Beldelin\CADs\";

        void Connect(string dir, string cadId, string cadLocation, string timeoutLoadingCad)
        {
            if (dir != null)
                GlobalConfig.WorkingFolder = Path.Combine(dir, "welrario");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            // Where a CAD plug-in registers its program; beside the CADs, their loading timeout in minutes.
            if (cadId != null)
                using (var key = Registry.CurrentUser.CreateSubKey(cadsKey + cadId))
                    key.SetValue("Location", cadLocation);
            if (timeoutLoadingCad != null)
                using (var key = Registry.CurrentUser.CreateSubKey(cadsKey.TrimEnd('\\')))
                    key.SetValue("timeoutLoadingCad", timeoutLoadingCad);
            new Thread(() =>
            {
                while (true)
                {
                    WorkersQueue.update();
                    Thread.Sleep(5);
                }
            }) { IsBackground = true }.Start();
            Dispatcher dispatcher = null;
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.Wait();
            var master = new AppWelraRioMaster(dispatcher) { Shutdown = () => ShutDown = true };
            ServiceClient.Singleton.Init(master);
            ServiceClient.Singleton.Begin(10, false);
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!ServiceClient.Singleton.IsConnected && DateTime.UtcNow < until)
                Thread.Sleep(5);
        }

        /// <summary>
        /// The export into a new project of the working folder (Tests.Shared.ExportedProject), as the GUI
        /// prepares it for WelraRio: the project, its revision, document and branch folder.
        /// </summary>
        public byte[] NewExportArgs(string projectFolder)
        {
            global::Tests.Shared.ExportedProject.Create(projectFolder, out int revisionId, out int documentId);
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(projectFolder)))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                return ExportArgs.SerializeToBytes(new ExportArgs { project_folder_name = projectFolder, project_revision_id = revisionId, document_cad_id = documentId,
                    branch_folder = prj.CurrentBranchFolderPath(), export_params = new ExportParams { model3d = true } });
            }
        }

        /// <summary>The sheets that the handler asks the CAD to export in one batch (its setting, 10 unless set).</summary>
        public int SheetsPerExport { set => GlobalConfig.NumSheetsPerExport = value; }

        static readonly Type master = typeof(AppWelraRioMaster);
        static object read(string name) => master.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppWelraRioMaster.Instance);

        /// <summary>The export runs in the launched CAD (its batch was asked and the state file is watched).</summary>
        public bool Exporting => read("timer_export_params_state") != null;

        /// <summary>
        /// The watchdog's tick (Timer_Tick, which the timer runs on the dispatcher every TICK_PERIOD) twice as the timer does,
        /// then once more with the export's last progress and the CAD's last change of memory as long ago as the watchdog
        /// reads them (lastChangesDateTime, lastMemoryChangesDateTime): what a stall that long looks like to it.
        /// </summary>
        public void TickAfterStall(TimeSpan stall)
        {
            Action<Action> onDispatcher = action =>
            {
                var done = new ManualResetEventSlim();
                AppWelraRioMaster.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => { action(); done.Set(); }));
                done.Wait(20000);
            };
            onDispatcher(() => AppWelraRioMaster.Instance.Timer_Tick(null, EventArgs.Empty));
            onDispatcher(() => AppWelraRioMaster.Instance.Timer_Tick(null, EventArgs.Empty));
            onDispatcher(() =>
            {
                foreach (var name in new[] { "lastChangesDateTime", "lastMemoryChangesDateTime" })
                    master.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(AppWelraRioMaster.Instance, DateTime.Now - stall);
                AppWelraRioMaster.Instance.Timer_Tick(null, EventArgs.Empty);
            });
        }

        public void Disconnect(string cadId)
        {
            ServiceClient.Singleton.End();
            if (cadId != null)
                Registry.CurrentUser.DeleteSubKeyTree(cadsKey + cadId, false);
            using (var key = Registry.CurrentUser.CreateSubKey(cadsKey.TrimEnd('\\')))
                key.DeleteValue("timeoutLoadingCad", false);
        }
    }
}
