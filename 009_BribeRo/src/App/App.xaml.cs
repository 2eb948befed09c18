/*
 * Runs the WPF process of the service GUI. OnStartup connects to the service as a share-GUI master
 * and waits for a role, exiting when the connection fails or no role arrives within 30 seconds.
 * HostStartup does the shared one-time setup once a role is known. OnExit tears down only what
 * HostStartup started, using is_host_inited as their shared flag. ResultExt carries the outcome of
 * a GUI step, and the static helpers load window icons and images.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using amazon.lib;
using DorviLin;
using vim;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using LogHelper = ralveto.Utils.LogHelper;
using Web = amazon.lib.Web;

namespace BribeRo
{
    /// <summary>
    /// The service GUI: the service (024) starts it as a child process; it joins the service as
    /// the share GUI (AppShareGUIMaster) and takes one role (export, link, night, uploader, ...)
    /// from the first request that the service hands it.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// This timer is created only in HostStartup. As a DispatcherTimer it fires on the UI
        /// thread, so the network client's Update always runs there.
        /// </summary>
        DispatcherTimer timerTick;
        // TimeSpan ticks are 100 ns: 0.1 s
        public const int TICK_PERIOD = 1000 * 1000;

        /// <summary>
        /// Null when the running application is not this App.
        /// </summary>
        public static App THIS => Application.Current as App;
        /// <summary>
        /// Read by appShare and appShareGUI. This file never assigns it, so both stay null until it
        /// is set.
        /// </summary>
        public static AppShareGUIMaster ShareGUI { get; set; }
        public static SynchronizationContext SynchronizationContextUI { get; private set; }
        /// <summary>
        /// Captured once, when the static members of App are first initialized.
        /// </summary>
        public static DateTime TimeStarted { get; } = DateTime.Now;

        public MarkersWindow markersWindow;
        public NightWindow nightWindow;
        public ClashesWindow clashesWindow;
        public ProjectsWindow projectsWindow;
        public AppShareMirrorClient appShare => ShareGUI?.appShare;
        /// <summary>The GUI's own settings: the clash presets used when only issues are saved.</summary>
        public readonly Config config = new Config();

        public class Config
        {
            public vim.SyncClashesPresets SyncClashesPresets { get; set; } = new vim.SyncClashesPresets();
        }
        public AppShareGUIMaster appShareGUI => ShareGUI;

        /// <summary>
        /// The answer of a GUI step: the RPC result, the operation result and a custom message.
        /// The default value is Ok.
        /// </summary>
        public struct ResultExt
        {
            public RPC.Result rpcRes;
            public ResultInfo resInfo;
            public string resCustom;

            /// <summary>
            /// A result given only as ResultInfo gets an Ok RPC part, and one given only as an RPC
            /// result gets ResultInfo.Ok.
            /// </summary>
            public ResultExt(ResultInfo resInfo) : this(RPC.Result.Ok, resInfo) { }
            public ResultExt(RPC.Result rpcRes) : this(rpcRes, ResultInfo.Ok) { }
            public ResultExt(RPC.Result rpcRes, ResultInfo resInfo, string resCustom = null)
            {
                this.rpcRes = rpcRes;
                this.resInfo = resInfo;
                this.resCustom = resCustom;
            }
            /// <summary>
            /// The caption is put in front of the message: caption "Upload" with message "no
            /// network" stores "Upload: no network".
            /// </summary>
            public ResultExt(string caption, ResultInfo resInfo, string resCustom)
                : this(RPC.Result.Ok, resInfo, caption + ": " + resCustom) { }

            /// <summary>
            /// Both parts must be Ok, so a transport success carrying a failed operation is not Ok.
            /// </summary>
            public bool IsOk => rpcRes == RPC.Result.Ok && resInfo.IsOk;

            public static readonly ResultExt Ok = new ResultExt(ResultInfo.Ok);
            public static readonly ResultExt UserCancel = new ResultExt(new ResultInfo(Result.UserCancel));
            public static readonly ResultExt Timeout = new ResultExt(new ResultInfo(Result.Timeout));

            /// <summary>The CAD's answer to rpcExport (ExportArgs) as a result.</summary>
            public static ResultExt Create(byte[] data)
            {
                ExportArgs args = ExportArgs.Deserialize(data);
                // The numeric res is cast straight to Result, and the user-facing message goes to
                // user_info beside the error text.
                return new ResultExt(new ResultInfo((Result)args.res, args.error_message) { user_info = args.user_message });
            }
        }

        /// <summary>
        /// OnExit also reads this flag, so logging, revision control and the network client are
        /// shut down only if they were started.
        /// </summary>
        bool is_host_inited = false;
        /// <summary>
        /// Starts what every role needs once: log under the role's key, working folder, network
        /// tick, statistics.
        /// </summary>
        public void HostStartup(string log_key, bool enableStats, bool checkConnect)
        {
            // Later calls return at once, even with different arguments, so the first log key and
            // options stay in effect.
            if (is_host_inited)
                return;
            is_host_inited = true;
            // The same working folder is given to the marker cache and the download cache, so it
            // is set before either is used.
            RevisionControl.cloudProjectsPath = GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);
            LogHelper.InitializeLog(log_key);
            // The instance is not kept here. OnExit reaches the client through
            // NetworkClient.Client.
            new NetworkClient();

            timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            timerTick.Tick += (sender, args) => amazon.lib.Notifier.NetworkBaseClient.Instance.Update();
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();

            if (enableStats)
                new Statistic(120);
            if (checkConnect)
                Web.CheckConnectStart(true);
        }

        /// <summary>Sends the statistics gathered so far (an export's).</summary>
        public void ReportExportStatistics()
        {
            Statistic.Send();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The resolver is attached before anything else, so assemblies embedded under the
            // BribeRo key can be found during the rest of startup.
            AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("BribeRo");
            // The process keeps running with no window open and ends only through Shutdown, which
            // is why every exit path calls OpAppExit.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            SynchronizationContextUI = new DispatcherSynchronizationContext(Dispatcher);
            // The dispatcher context becomes current for the UI thread, so work posted to it runs
            // on the UI thread.
            SynchronizationContext.SetSynchronizationContext(SynchronizationContextUI);
            HostApp.set(HostApp.Runtime.Windows, HostApp.Id.BribeRo);

            var master = new AppShareGUIMaster(new AppConfig { type = AppType.ShareGUI, major_version = 5, minor_version = 0 });

            // "-browser_protocol <url>": a beldelin:// link opened from the browser
            if (e.Args.Length > 1 && e.Args[0] == "-browser_protocol")
            {
                // When the link cannot be handled, the process exits with code 0 before ever
                // connecting to the service. Otherwise startup goes on.
                if (!master.ExecuteBrowserProtocol(e.Args[1]))
                {
                    OpAppExit(0);
                    return;
                }
            }

            ServiceClient.Singleton.Init(master, ServiceClient.NewAppMirror);
            ServiceClient.Singleton.Begin(30, true, isConnected =>
            {
                // The connection result is handled on the UI thread, where the timers and Shutdown
                // are used.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (!isConnected)
                    {
                        // A failed connection ends the process with exit code -3.
                        OpAppExit(-3);
                        return;
                    }
                    // the service hands a role within 30 s, else the GUI has nothing to do
                    var timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = new TimeSpan(0, 0, 30) };
                    timer.Tick += (sender, ee) =>
                    {
                        // The timer is stopped on its first tick, so the role check runs exactly
                        // once. If master.active is still false then, no role arrived and the
                        // process exits with -3.
                        timer.Stop();
                        if (!master.active)
                            OpAppExit(-3);
                    };
                    timer.Start();
                }));
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The service client is always ended, and the rest only after HostStartup ran.
            ServiceClient.Singleton.End();
            if (is_host_inited)
            {
                NetworkClient.Client?.OnApplicationQuit();
                RevisionControl.Terminate();
                LogHelper.CloseLog();
            }
        }

        public static void OpAppExit(int exitCode)
        {
            // Without a current Application nothing is logged or shut down.
            if (Application.Current != null)
            {
                SLog.Write("OpAppExit: {0}", exitCode);
                Application.Current.Shutdown(exitCode);
            }
        }

        public static void SetWindowIco(Window wnd)
        {
            string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvirel.ico");
            // A missing icon file leaves the window's default icon.
            if (File.Exists(ico))
                wnd.Icon = BitmapImageFromFile(ico);
        }

        public static BitmapImage BitmapImageFromFile(string path)
        {
            return BitmapImageFromByteArray(File.ReadAllBytes(path));
        }

        public static BitmapImage BitmapImageFromByteArray(byte[] data)
        {
            var image = new BitmapImage();
            using (var ms = new MemoryStream(data))
            {
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // MemoryStream is disposed. Freeze then makes it read-only and usable from other
                // threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }
    }
}
