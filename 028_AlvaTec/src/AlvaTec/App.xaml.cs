/*
 * Runs as the WPF application object. OnStartup installs assembly resolution and a dispatcher
 * crash handler, builds the shared AppSP from the command line, and then either runs a one-off
 * "-project" import and exits or starts the service client with a connection watchdog. HostStartup
 * does one-time host setup (locale, registry-backed capability callbacks, working folders,
 * logging, networking, a polling timer and statistics), guarded by is_host_inited, and HostExit
 * undoes it from OnExit. Dispatcher and MainThreadActions exceptions both end in
 * UnhandledExceptionEnd, which submits a report with the full log and exits with -3.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;
using ralveto;
using static ralveto.Utils;
using System.Threading;
using System.Globalization;
using vim;
using static vim.MarkerAPI.Cache;
using DorviLin;
using Utils = ralveto.Utils;
using FolderStorage = vim.MarkerAPI.Cache.FolderStorage;
using Web = amazon.lib.Web;
using ProjectParams = ralveto.ProjectParams;

namespace AlvaTec
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created and started in HostStartup; it drives Timer_Tick, which pumps the network
        /// notifier.
        /// </summary>
        DispatcherTimer timerTick;
        /// <summary>
        /// 1,000,000 ticks of 100 ns give an interval of 100 ms, so Timer_Tick runs about ten times
        /// a second.
        /// </summary>
        public const int TICK_PERIOD = 1000 * 1000; // in 100-nanosecond ticks

        /// <summary>
        /// Returns the running App, or null when Application.Current is missing or is not an App.
        /// The null case is logged, and any failure while logging is swallowed so the getter does
        /// not throw.
        /// </summary>
        public static App THIS
        {
            get
            {
                App app = Application.Current as App;
                if (app == null)
                {
                    try
                    {
                        Log.Write("Application.Current is null");
                    }
                    catch
                    { }
                }
                return app;
            }
        }

        /// <summary>
        /// Built once in OnStartup from the command-line arguments and passed to the service
        /// client.
        /// </summary>
        public static AppSPMaster AppSP
        {
            get;
            private set;
        }

        /// <summary>
        /// Exceptions from the notifier update are logged and swallowed, so one failing poll
        /// neither stops the timer nor reaches the dispatcher crash handler.
        /// </summary>
        public void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                amazon.lib.Notifier.NetworkBaseClient.Instance.Update();
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Appends the full log to the exception text and submits it synchronously with the build
        /// number and device id. Only then does it shut down with exit code -3, so the report is
        /// sent before shutdown starts.
        /// </summary>
        private void UnhandledExceptionEnd(Exception e)
        {
            string err_str = e.ToString();
            err_str += Log.FullLog();

            string deviceID = GlobalConfig.DeviceId;
            Action reportTask = () =>
            {
                ExceptionSubmit.Send(ExceptionSubmit.MakeSubjectString("AlvaTec"), err_str, "editor", RevisionControl.BuildNumber, deviceID);
            };
            Action action = () =>
                   {
                       reportTask();
                       OpAppExit(-3);
                   };
            action();
        }

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var unobservedTaskException = e.Exception;
            string err_str = unobservedTaskException.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", err_str);
            // Flushed first so the entry is on disk even if reporting fails.
            Log.Flush();
            // Marking the exception handled stops WPF from tearing the process down here, which
            // leaves room for the report and an orderly shutdown.
            e.Handled = true;
            // Deferred through BeginInvoke so the report runs after this handler has returned.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => 
            {
                UnhandledExceptionEnd(e.Exception);
            }));
        }

        /// <summary>
        /// Installs the delegates through which Utils reads and stores the Issues and ScreenSharing
        /// capabilities as 0/1 values under the current user's registry key.
        /// </summary>
        private static void initUserCapsReadWriteCallbacks()
        {
            const string ViewerRegKey = @"Software\Daltalia\Evvirel";
            string IssuesKey = "cloud.issues_h3295540016";
            string screenSharingKey = "cloud.screenSharing_h4156002526";
            Utils.ReadUserCapsFunc = (ref UserInfo.Capabilities caps) =>
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ViewerRegKey))
                {
                    // A missing key leaves caps unchanged, and the reader still returns true.
                    // Absent values default to 0, which reads as false.
                    if (key != null)
                    {
                        caps.Issues = (int)key.GetValue(IssuesKey, 0) != 0;
                        caps.ScreenSharing = (int)key.GetValue(screenSharingKey, 0) != 0;
                    }
                }
                return true;
            };
            Utils.WriteUserCapsFunc = (UserInfo.Capabilities caps) =>
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ViewerRegKey, true))
                {
                    // If the key does not exist nothing is written, because OpenSubKey does not
                    // create it.
                    if (key != null)
                    {
                        key.SetValue(IssuesKey, caps.Issues ? 1 : 0);
                        key.SetValue(screenSharingKey, caps.ScreenSharing ? 1 : 0);
                    }
                }
            };
        }

        bool is_host_inited = false;
        /// <summary>
        /// Runs only once until HostExit clears the flag. The locale is set first, and the working
        /// folder is assigned before folder storage and the download cache are pointed at it.
        /// </summary>
        public void HostStartup(string log_key, bool enableStats = true)
        {
            if (is_host_inited)
                return;
            is_host_inited = true;
            HostApp.set(HostApp.Runtime.VisionApp, HostApp.Id.evvirel_solibri);
            InitLocale();
            initUserCapsReadWriteCallbacks();
            RevisionControl.cloudProjectsPath = GlobalConfig.GetWorkingFolder();            
            FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);
            LogHelper.InitializeLog(log_key);
            Win.Configure();
            new NetworkClient();
            new ProjectParams();

            timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            timerTick.Tick += Timer_Tick;
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();
            
            // Exceptions reported by MainThreadActions are posted to the UI thread and take the
            // same crash path as dispatcher exceptions.
            MainThreadActions.AddExceptionListener((Exception ex) =>
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    UnhandledExceptionEnd(ex);
                }));
            });

            if (enableStats)
                new Statistic(120);

            Web.CheckConnectStart(true);
        }

        /// <summary>
        /// Does nothing unless HostStartup ran. Clearing the flag lets HostStartup run again
        /// afterwards.
        /// </summary>
        void HostExit()
        {
            if (!is_host_inited)
                return;
            is_host_inited = false;
            Statistic.Send();
            NetworkClient.Client.OnApplicationQuit();
            RevisionControl.Terminate();
            LogHelper.CloseLog();
        }

        /// <summary>
        /// Maps a locale code to a culture name; for example, the Germany value gives "de-DE". Any
        /// unlisted value falls back to the neutral "en", which CreateSpecificCulture turns into
        /// "en-US".
        /// </summary>
        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case (int)ArcGISAdd.VSMLocale.VSM_Locale_ChinaPRC:
                    return "zh-CN";
                case (int)ArcGISAdd.VSMLocale.VSM_Locale_France:
                    return "fr-FR";
                case (int)ArcGISAdd.VSMLocale.VSM_Locale_Germany:
                    return "de-DE";
                case (int)ArcGISAdd.VSMLocale.VSM_Locale_Japan:
                    return "ja-JP";
                case (int)ArcGISAdd.VSMLocale.VSM_Locale_Portugal:
                    return "pt-PT";
                case (int)ArcGISAdd.VSMLocale.VSM_Locale_Russian:
                    return "ru-RU";
                case (int)ArcGISAdd.VSMLocale.VSM_Locale_Spain:
                    return "es-ES";
                default:
                    return "en";
            }
        }

        /// <summary>
        /// With no stored language the process keeps the system culture. The defaults cover threads
        /// created later, and the current thread needs its own assignment because it already
        /// exists.
        /// </summary>
        static void InitLocale()
        {
            string _subKey = @"Software\Daltalia\Evvirel";
            string keyName = "CurrentLanguage_h413354046";
            object regValue = getRegistryValue(_subKey, keyName);

            if (regValue != null)
            {
                CultureInfo newCulture = CultureInfo.CreateSpecificCulture(GetLanguageNameByLocale((int)regValue));
                CultureInfo.DefaultThreadCurrentCulture = newCulture;
                CultureInfo.DefaultThreadCurrentUICulture = newCulture;
                Thread.CurrentThread.CurrentCulture = newCulture;
                Thread.CurrentThread.CurrentUICulture = newCulture;
            }
        }

        /// <summary>
        /// Returns null when the key or value is absent or when reading throws. Exceptions are
        /// logged rather than passed on.
        /// </summary>
        private static object getRegistryValue(string _subKey, string keyName)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_subKey))
                {
                    if (key != null)
                    {
                        object o = key.GetValue(keyName);
                        return o;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
            return null;
        }


        /// <summary>
        /// The resolve handler is attached first so that assemblies loaded later in startup can be
        /// resolved.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("BribeRo");
            Dispatcher.CurrentDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);

            // Closing windows does not end the app; it runs until Shutdown is called, normally
            // through OpAppExit.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            AppSP = new AppSPMaster(e.Args);

            // Batch import mode: "-project folder 3" imports with MaxDepth 3, while a missing or
            // non-numeric third argument keeps depth 1. The app then exits with 0 without starting
            // the service client.
            if (e.Args.Length > 1 && e.Args[0] == "-project")
            {
                string FolderPath = e.Args[1];
                int MaxDepth = 1;
                int depth;
                if (e.Args.Length > 2 && int.TryParse(e.Args[2], out depth))
                    MaxDepth = depth;
                AppSP.dbgImport(FolderPath, MaxDepth);
                OpAppExit(0);
                return;
            }

            DorviLin.ServiceClient.Singleton.Init(AppSP, DorviLin.ServiceClient.NewAppMirror);
            // The callback is marshalled to the UI thread. If not connected, the app exits with
            // -3. If connected, a one-shot 30-second timer exits with -3 unless AppSP has become
            // active by then.
            DorviLin.ServiceClient.Singleton.Begin(30, true, (isConnected) =>
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (isConnected)
                    {
                        var timer = new DispatcherTimer(DispatcherPriority.Normal)
                        {
                            Interval = new TimeSpan(0, 0, 30)
                        };
                        timer.Tick += (object sender, EventArgs ee) =>
                        {
                            // Stopped first so the activity check runs only once.
                            timer.Stop();
                            if (!AppSP.Active)
                                OpAppExit(-3);
                        };
                        timer.Start();
                    }
                    else
                        OpAppExit(-3);
                }));
            });
        }

        /// <summary>
        /// Host services shut down before the service client ends. The handler is removed with a
        /// new delegate instance, which works because delegates compare equal by target and method.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            HostExit();
            DorviLin.ServiceClient.Singleton.End();
            Dispatcher.CurrentDispatcher.UnhandledException -= new DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);
        }

        /// <summary>
        /// Does nothing when there is no current application; otherwise it logs the code and shuts
        /// down with it.
        /// </summary>
        public static void OpAppExit(int exitCode)
        {
            if (Application.Current != null)
            {
                Log.Write("OpAppExit: {0}", exitCode);
                (Application.Current as App).Shutdown(exitCode);
            }
        }
    }
}
