/*
 * Starts a WPF background service and keeps it running. At startup it holds a lock file open in
 * the working folder, retrying, and when run with the info argument it lets the user pick another
 * folder. It then starts the service server, fixes the culture and host identity, installs
 * registry-backed capability callbacks and crash reporting, and points the caches and the log at
 * the working folder. After that, a dispatcher timer drives the network client's update while
 * holding a lock on the service server singleton, and a self-requeuing action logs large changes
 * in free memory and disk space. OnExit shuts these parts down.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows;
using System.Linq;
using amazon.lib;
using amazon.lib.Notifier;
using ralveto;
using vim;
using static ralveto.Utils;
using Application = System.Windows.Application;
using ShutdownMode = System.Windows.ShutdownMode;
using MessageBox = System.Windows.MessageBox;
using threadingDispatcher = System.Windows.Threading.Dispatcher;
using Path = System.IO.Path;
using Utils = ralveto.Utils;
using ProjectParams = ralveto.ProjectParams;

namespace DorviLin
{
   public partial class App : System.Windows.Application {
      private System.Windows.Threading.DispatcherTimer timerTick;
      /// <summary>
      /// Used as TimeSpan ticks of 100 ns each, so 1,000,000 ticks gives a 100 ms timer interval.
      /// </summary>
      public const int TICK_PERIOD = 1000000;

       public void Timer_Tick(object sender, EventArgs e)
      {
         // Locks the service server singleton, so the network update cannot run at the same time
         // as other code that locks the same object.
         lock( ServiceServer.Singleton )
         {
            try
            {
	           NetworkBaseClient.Instance.Update();
	        }
	        catch( Exception ex )
	        {
		       // The exception is logged and swallowed, so the timer keeps firing on later ticks.
		       Log.WriteError(nameof(Timer_Tick), ex);
	        }
         }
      }

      private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
      {
         string msg = e.Exception.ToString();

         Log.Write("Dispatcher_UnhandledException: {0}", msg);
         Log.Flush();

         // Marking the exception handled keeps the dispatcher running instead of ending the app;
         // the report is queued on MainThreadActions rather than sent here.
         e.Handled = true;

         MainThreadActions.Add(() => 
         {
            // The full log is read when the queued action runs, not when the exception is raised.
            msg += Log.FullLog();
            
            var devId = GlobalConfig.DeviceId;
            
            ExceptionSubmit.Send("DorviLin UnhandledException", msg, "editor", 
                                 RevisionControl.BuildNumber, devId);
         });
      }

      /// <summary>
      /// Installs delegates that store two capability flags as integer values under a current-user
      /// registry key. If the key is missing, reading leaves the caps unchanged and writing does
      /// nothing.
      /// </summary>
      private static void initUserCapsReadWriteCallbacks()
      {
          string ViewerRegKey = @"Software\Daltalia\Beldelin";
          string IssuesKey = "cloud.issues_h3295540016";
          string screenSharingKey = "cloud.screenSharing_h4156002526";
          ralveto.Utils.ReadUserCapsFunc = (ref UserInfo.Capabilities caps) =>
          {
              using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ViewerRegKey))
              {
                  if (key != null)
                  {
                      // A missing value defaults to 0 and reads as false; any nonzero integer
                      // reads as true.
                      caps.Issues = (int)key.GetValue(IssuesKey, 0) != 0;
                      caps.ScreenSharing = (int)key.GetValue(screenSharingKey, 0) != 0;
                  }
              }
              // Returns true whether or not the key exists.
              return true;
          };
          ralveto.Utils.WriteUserCapsFunc = (UserInfo.Capabilities caps) =>
          {
              using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ViewerRegKey, true))
              {
                  if (key != null)
                  {
                      key.SetValue(IssuesKey, caps.Issues ? 1 : 0);
                      key.SetValue(screenSharingKey, caps.ScreenSharing ? 1 : 0);
                  }
              }
          };
      }
      
      FileStream lockStream;
      // Kept by the router, which names no WPF type, so that it runs where WPF does not.
      internal static string errorMessage { get => RouterServer.errorMessage; set => RouterServer.errorMessage = value; }

      /// <summary>
      /// The loop runs with tryCount 2, 1 and 0, which makes three attempts, with a 10 ms sleep
      /// between attempts but none after the last. The opened stream is kept in lockStream, so the
      /// lock lasts as long as the handle stays open. FileShare.Read lets other processes read the
      /// file but blocks a second writer.
      /// </summary>
      bool lockWorkingFolder()
      {
         int tryCount = 3;
         while(--tryCount >= 0)
         {
            try
            {
               var lockFileName = Path.Combine(Utils.WindowsWorkingFolder(), ".lock");
               lockStream = new FileStream(lockFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

               errorMessage = null;
               return true;
            }
            catch(Exception ex)
            {
               // Keeps the text of the latest failure, which the error dialogs append.
               errorMessage = ex.Message;

               if(tryCount > 0)
                  Thread.Sleep(10);
            }
         }
         return false;
      }

      /// <summary>
      /// Returns true only when the user answers Yes. If reading the working folder throws, that
      /// message is appended in place of the rest.
      /// </summary>
      bool showErrorMessageYesNo(string msg)
      {
         try
         {
            msg += "\n";
            msg += errorMessage;
            msg += "\n\nCurrent working folder: '";
            msg += Utils.WindowsWorkingFolder() + "'";
            msg += "\n\nWorking folder is used to store the local cache of the models. You can define the new location for the working folder to resolve the problem. All local projects and unsynced changes will not be available in Evvirel after that, but you can copy the contents from the old working folder manually.";
            msg += "\n\nDo you wish to change the working folder location now?";
         }
         catch(Exception ex)
         {
            msg += " : " + ex.Message;
         }
         return MessageBox.Show("Startup error : " + msg, "DorviLin", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
      }

      void showErrorMessage(string msg)
      {
         try
         {
            msg += "\n";
            msg += errorMessage;
            msg += "\n\nCurrent working folder: '";
            msg += Utils.WindowsWorkingFolder() + "'";
         }
         catch(Exception ex)
         {
            msg += " : " + ex.Message;
         }
         MessageBox.Show("Startup error : " + msg, "DorviLin");
      }

      protected override void OnStartup(StartupEventArgs e)
      {
         // Contains matches whole arguments, so the app is interactive only when one argument is
         // exactly info. Without it, a lock failure exits at once with code -1.
         bool interractive = e != null && e.Args != null && e.Args.Length > 0 && e.Args.Contains("info");
         
         while(!lockWorkingFolder())
         {
            if(!interractive || !showErrorMessageYesNo("Working folder is locked."))
            {
               OnServerExit(-1);
               return;
            }
            
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Specify the new working folder location. This must not be a network location.";
            
            if(dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
               OnServerExit(-1);
               return;
            }

            // The loop then tries to lock the newly chosen folder.
            Utils.SetWindowsWorkingFolder(dialog.SelectedPath);
         }
         
         if(!ServiceServer.Singleton.Begin())
         {
            showErrorMessage("Unexpected error.");
            OnServerExit(-1);
            return;
         }

         // With this mode the app does not quit when its windows close; it ends only through
         // Shutdown, as called by OnServerExit.
         ShutdownMode = ShutdownMode.OnExplicitShutdown;

         // Fixes number and date formatting to en-US, whatever the machine's locale.
         System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
         System.Threading.Thread.CurrentThread.CurrentCulture   = new System.Globalization.CultureInfo("en-US");

         HostApp.set(HostApp.Runtime.Windows, HostApp.Id.Editor);
         
         initUserCapsReadWriteCallbacks();
         
         threadingDispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;

         // The same working folder is passed to revision control, the marker cache and the web
         // download cache.
         RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
         MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);

         amazon.lib.Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);

         LogHelper.InitializeLog("service");

         ralveto.Web.SecuretyProtocolUpdate();
         // auth
         var net = new NetworkClient();
         
         var par = new ProjectParams(); // fetch parameters first

         // The timer belongs to the current dispatcher, so Timer_Tick runs on the UI thread.
         timerTick = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
         timerTick.Tick += Timer_Tick;
         timerTick.Interval = new TimeSpan(TICK_PERIOD);
         timerTick.Start();

         ServiceServer.Singleton.appShare.OnlineStart();

         MainThreadActions.Add(() => 
         {
            ServiceServer.Singleton.appShare.launchImportSheduler(false);
         });

         //memory and disk space control
         long prevFreeSpace = 0, prevMem = 0;
         Action memoryWatcher = null;
         // Declared first and assigned here so the lambda can requeue itself; prevMem and
         // prevFreeSpace are captured and shared across runs.
         memoryWatcher = () => 
         {
             string s;
             long freeSpace = 0;
             try
             {
                 var drive = new DriveInfo(GlobalConfig.GetWorkingFolder());
                 freeSpace = drive.AvailableFreeSpace;
                 s = $"{freeSpace.ToMBString()} on {drive.Name}";
             }
             catch(Exception ex)
             {
                 //will not fail, but just in case...
                 s = $"disk space n/a ({ex.Message})";
             }

             var mem = DeviceInfo.GetAvailMem();
             // Logs only when memory or free space has moved by more than 100 MiB (104,857,600
             // bytes) since the last log. Both start at 0, so the first run logs if either value
             // is already above that. A failed disk query leaves freeSpace at 0.
             if ((Math.Abs(mem - prevMem) > 100 * 1024 * 1024) || (Math.Abs(prevFreeSpace - freeSpace) > 100 * 1024 * 1024))
             {
                 prevMem = mem;
                 prevFreeSpace = freeSpace;
                 SLog.Write($"available: {mem.ToMBString()} RAM, {s}");
             }

             // Requeues itself with the argument 15, so the check keeps repeating.
             MainThreadActions.Add(15, memoryWatcher);
         };
         MainThreadActions.Add(memoryWatcher);
      }

      /// <summary>
      /// The log is closed after the server, network client and revision control have ended, so
      /// their shutdown can still write to it.
      /// </summary>
      protected override void OnExit(ExitEventArgs e)
      {
         ServiceServer.Singleton.End();
         NetworkClient.Client?.OnApplicationQuit();
         RevisionControl.Terminate();
         LogHelper.CloseLog();
         threadingDispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
      }

      /// <summary>
      /// Startup failures pass -1 here.
      /// </summary>
      public void OnServerExit(int exitCode)
      {
         Shutdown(exitCode);
      }
   }
}
