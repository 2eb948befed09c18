/*
 * Runs one export request against an external CAD tool. OnExport checks the request, doLaunchCad
 * asks the share peer to start the tool, and tryLoadingCad polls on the dispatcher until the
 * expected document is active. doExport then sends rpcExport again and again, one sheet batch at a
 * time, and relaunches the tool when memory looks short. Timer_Tick reads a second handle on the
 * same state file to spot stalled progress and restart or fail the export. Results go back through
 * ExportRequest.Exit, which answers the caller and shuts the master down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Runtime;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Linq;

using Microsoft.Win32;

using LocResources;

using ralveto;
using amazon.lib;
using BribeRo;
using vim;
using vimexp;

namespace DorviLin
{
  /// <summary>
  /// Holds the current request's arguments, reply callback, progress interface and connected CAD
  /// client. It is a struct kept in a field, so methods called on that field update it in place.
  /// </summary>
  internal struct ExportRequest
  {

    public ExportHandlerArgs    args;
    public Action<byte[]>       answer;
    public ProgressAsyncInterface progress;
    public AppCadMirrorClient   appCad;

    public void ExitOk(){ Exit(Result.SUCCESS, "", null); }
    /// <summary>
    /// Reads the state file in the log directory first. A non-empty user_info there turns SUCCESS
    /// into ERROR, is logged, and the file is deleted. The reply carries user_info with
    /// user_message appended in parentheses: user_info "A" and user_message "B" give "A (B)". The
    /// master shuts down afterwards, so each request ends here.
    /// </summary>
    public void Exit(Result result, string error_message, string user_message)
    {
      ExportStateFile export_params_state = new ExportStateFile(ralveto.Utils.MakeLogDirPath());
      if(!String.IsNullOrEmpty(export_params_state.user_info))
      {
        if(result == Result.SUCCESS)
          result = Result.ERROR;

        SLog.Write("state.userInfo = '{0}'",export_params_state.user_info);

        ExportStateFile.Delete(ralveto.Utils.MakeLogDirPath());
      }

      var exit = $"Exit: res={result}";
      if(!string.IsNullOrEmpty(error_message))
      {
        exit += $" error=" + error_message;
      }
      if(!string.IsNullOrEmpty(user_message))
      { 
        exit += $" user_info=" + user_message;
      } 
      SLog.Write(exit);

      answer(vim.ExportArgs.SerializeToBytes( 
        new ExportArgs{res = (int) result, 
                       error_message = error_message, 
                       user_message = export_params_state.user_info
                       + (String.IsNullOrEmpty(user_message)?"":$" ({user_message})" ) } 

                       ));
      AppWelraRioMaster.Instance.Shutdown();
    }
  }

  public partial class AppWelraRioMaster : AppCadMasterClient, ICadExporter, IDirectImportReceiver
  {
    /// <summary>
    /// Starts null; ExportRequest.Exit dereferences it, so it must be assigned before any request
    /// ends.
    /// </summary>
    public static AppWelraRioMaster Instance = null;

    /// <summary>
    /// The current request; its appCad is null whenever no CAD peer is attached.
    /// </summary>
    ExportRequest  export_request;
    /// <summary>
    /// Two handles on one branch-folder state file, one for the export loop and one for Timer_Tick.
    /// Each is re-read on its own, so changedOnReopen reports changes since that reader's last
    /// read.
    /// </summary>
    ExportStateFile export_params_state;
    ExportStateFile timer_export_params_state;
    /// <summary>
    /// Last progress snapshot seen by Timer_Tick; null means the next tick only takes a baseline.
    /// </summary>
    ExportState     lastState;
    /// <summary>
    /// Time of the last progress change and of the last change in CAD memory, both used by
    /// Timer_Tick's timeouts.
    /// </summary>
    DateTime        lastChangesDateTime;
    DateTime        lastMemoryChangesDateTime;
    /// <summary>
    /// Memory baselines: startMem and startAvail measure growth between export batches,
    /// timer_startMem between ticks.
    /// </summary>
    long            startMem;
    long            timer_startMem;
    long            startAvail;
    DispatcherTimer timerTick;
    public const int TICK_PERIOD = 200 * 1000  * 1000; //ms in nanosec system  

    public Dispatcher dispatcher {get;}

    private PerformanceCounter avail_mem_pc;
    /// <summary>
    /// Last CAD memory in MB that was reported; kept so a failed or timed-out query returns the
    /// previous value.
    /// </summary>
    private int lastRevitMemMB = 0;

    /// <summary>
    /// Running mean with integer division that returns 0 when empty; Add(3) then Add(4) gives 7/2 =
    /// 3.
    /// </summary>
    private class AverageData
    {
      long    summ = 0;
      long    count = 0;
      public void Add(long val)
      {
        summ += val;
        ++count;
      }
      public long Get()
      {
        if(count == 0)
          return 0;
        return summ/count;
      }
    }

    /// <summary>
    /// Average growth of CAD memory per batch, used to decide whether another batch fits in free
    /// memory.
    /// </summary>
    AverageData diff_avg = new AverageData();

    /// <summary>
    /// Prefers the performance counter; a null counter or any exception falls back to DeviceInfo.
    /// </summary>
    private long getAvailMem()
    {
      try
      {
        if(avail_mem_pc != null)
          return Convert.ToInt64(avail_mem_pc.NextValue());
      }
      catch
      {
      }

      return DeviceInfo.GetAvailMem();
    }

    /// <summary>
    /// Asks the CAD peer for its memory in MB and waits up to one second for the answer, then
    /// converts it to bytes: 1500 MB gives 1,572,864,000. With no CAD attached the cached value is
    /// reset to 0.
    /// </summary>
    private long getCadMem()
    {
      var autoEvent = new AutoResetEvent(false);

      if(export_request.appCad != null)
      {
        export_request.appCad.rpc.request("rpcRequestProcessMemory",null,(res, data_request_cad)=>
        {
          if(res == RPC.Result.SUCCESS)
          { 
                  lastRevitMemMB = MsgArgInt.Deserialize(data_request_cad).val;
          }
          autoEvent.Set();
        });
        if (autoEvent.WaitOne(1000))
        {}
      }
      else lastRevitMemMB = 0;

      return lastRevitMemMB*1024L*1024L;
    }
    private void ResetStates()
    {
      lastState = null;
      timer_export_params_state = null;
    }
    /// <summary>
    /// The first tick after doExport creates the watchdog state only stores a baseline. Later ticks
    /// re-read the state file and compare the 3D, views and sheet progress with lastState. Any
    /// change in a phase that was requested is logged and resets both timers. Otherwise the phase
    /// still pending sets a timeout, and a stall longer than that, with CAD memory also unchanged
    /// for half of it, hands over to tryRestartCad.
    /// </summary>
    public void Timer_Tick(object sender, EventArgs e)
    {
      if(export_request.appCad == null)
      {
        SLog.Write("no cad launched");
        return;
      }
      if(!IsDocumentLoaded)
      {
        SLog.Write("document is not loaded");
        if(!String.IsNullOrEmpty(export_request.appCad.documentActive))
        {
          SLog.Warning("... but currently cad have: "+ export_request.appCad.documentActive+
            "\nActive model: "+ export_request.appCad.modelActive);
        }
        return;
      }
      if(timer_export_params_state == null)
        return;

      if(lastState == null)
      {
        lastState = new ExportState();
        lastChangesDateTime = lastMemoryChangesDateTime = DateTime.Now; 
        return;
      }
      timer_export_params_state.ReOpen();
      
      var m = getCadMem();
      long diff = m-timer_startMem;

      if(diff != 0)
        lastMemoryChangesDateTime = DateTime.Now;

      var avail = getAvailMem(); 

      timer_startMem = m;

              
      var model_completion_changed = !(lastState.model3d == timer_export_params_state.model3d_completed);
      var sheets_changed = !(lastState.sheet_index == timer_export_params_state.sheet_index);
      var views_changed = !(lastState.views == timer_export_params_state.views_completed);  

      // && binds tighter than ||, so this is three separate alternatives, one for each requested
      // phase.
      if((!lastState.model3d && timer_export_params_state.initial_model)&&model_completion_changed
        || timer_export_params_state.initial_sheets && sheets_changed
        || timer_export_params_state.initial_views && views_changed
        )          
      {  
        string infoString = "";
        // The 3D flag is only copied while it was not yet set, so once complete it is not tracked
        // again.
        if(!lastState.model3d && model_completion_changed)
        {
          lastState.model3d = timer_export_params_state.model3d_completed;
          infoString += "3D";
        }
        if(views_changed)
        {
          lastState.views = timer_export_params_state.views_completed;
          if(infoString.Length != 0)
            infoString += ", ";
          infoString += "views";
        }
        if(sheets_changed)
        {
          lastState.sheet_index = timer_export_params_state.sheet_index;
          if(infoString.Length != 0)
            infoString += ", ";
          infoString += "sheet #"+lastState.sheet_index;
        }

        lastChangesDateTime = lastMemoryChangesDateTime = DateTime.Now; 

        SLog.Write("  done      : "+infoString+" ("+ getMemString(m, avail, diff)+")");
        return;
      }
      else
      {
        // In minutes: 60 by default and for views or sheets, and 120*60 = 7200 while the 3D model
        // is still pending.
        int timeoutMin = 60;
                
        string infoString = "Unknown";
            
        if(timer_export_params_state.initial_model && !lastState.model3d && !model_completion_changed)
        {
          timeoutMin = 120*60;
          infoString = "3D";
        }
        else if(timer_export_params_state.initial_views && !views_changed)
        {
          infoString = "views";
          timeoutMin = 60;
        }
        else if(timer_export_params_state.initial_sheets && !sheets_changed)
        {
          // Names the sheet being worked on, which is one past the last recorded index.
          infoString = "sheet #"+(lastState.sheet_index+1);
          timeoutMin = 60;
        }

        var refTimeSpan = DateTime.Now-lastChangesDateTime;
        SLog.Write("  processing: "+infoString+" : "+ralveto.Utils.MillisecToString((long)refTimeSpan.TotalMilliseconds)+" ("+ getMemString(m, avail, diff)+")");

        // Integer half of the timeout, so 60 minutes gives a 30-minute memory window.
        int timeoutMinMemory = timeoutMin/2;    
        var memoryChanged = DateTime.Now-lastMemoryChangesDateTime < TimeSpan.FromMinutes(timeoutMinMemory);

        if(refTimeSpan > TimeSpan.FromMinutes(timeoutMin))
        {  
          SLog.Write("export was not changed at last {0}min, memoryChanged = {1}", refTimeSpan.TotalMinutes.ToString("f1"), memoryChanged);
          
          // Resets the clock so the next stall check waits a full timeout again.
          lastChangesDateTime = DateTime.Now;

          if(!memoryChanged)
          {
            // The main handle is re-read so changedOnReopen shows whether the CAD wrote progress.
            // Since memoryChanged is false here, that flag alone decides between relaunching and
            // exiting with an error.
            export_params_state.ReOpen();
            dispatcher.BeginInvoke(DispatcherPriority.Normal,(Action)(()=> 
            { 
              tryRestartCad(memoryChanged || export_params_state.changedOnReopen, "Cad is not responding still " + ralveto.Utils.MillisecToString(timeoutMin*60*1000) );
            }
            ));
          }
        }
      }
    }
    //----------------------------------------
    public void OnExit ()
    {
    }
    /// <summary>
    /// Asks the share peer to close the CAD by peer id and drops the reference, so late rpcExport
    /// answers see appCad == null and stop. A disconnected client is left in place.
    /// </summary>
    private void closeCad()
    {
      if(export_request.appCad != null && export_request.appCad.IsConnected)
      {
        rpc.action("rpcActionCloseCad",MsgArg.SerializeToBytes(new MsgArg(){ asInt = new MsgArgInt(){ val = export_request.appCad.PeerID}}),appShare, false);
        export_request.appCad = null;
      }
    }
    private string getMemString(long mem, long avail, long diff)
    {
      return $"mem:{mem.ToMBString()}, avail:{avail.ToMBString()}, diff:{diff.ToMBString()}";
    }
    /// <summary>
    /// Relaunches only when restart is true; otherwise the whole request ends with ERROR.
    /// </summary>
    private void tryRestartCad(bool restart, string msg)
    {
      closeCad();

      if(restart)
        doLaunchCad();
      else 
        export_request.Exit(Result.ERROR, "tryRestartCad : "+msg, LocResources.Resources.CannotConnectToAuthoringTool);
    }
    /// <summary>
    /// Read from the global config on each access.
    /// </summary>
    private int SheetBatchSize {get{return ralveto.Utils.GlobalConfig.GetNumSheetsPerExport();}}
   
    /// <summary>
    /// The first call creates both state handles, records memory baselines, writes the batch size
    /// and loads the export parameters. Later calls, including those after a relaunch, skip that
    /// setup and resume from the recorded sheet index. Each call moves the index back to the start
    /// of its batch, sends rpcExport, and on the answer either starts another batch or finishes the
    /// request. Log indentation pushed here is popped on every answer path.
    /// </summary>
    private void doExport()
    {
      if(export_params_state == null)
      {
        timer_startMem = startMem = getCadMem();
        startAvail = getAvailMem();     
        
        SLog.Write("Export: {0}", DateTime.Now);
        Log.PushIndent();
        
        export_params_state = new vimexp.ExportStateFile(export_request.args.exportArgs.branch_folder);
        timer_export_params_state = new vimexp.ExportStateFile(export_request.args.exportArgs.branch_folder);

        export_params_state.sheet_batch_size = SheetBatchSize;
        export_params_state.WriteFile();

        export_params_state.setFromParams(export_request.args.exportArgs.export_params);
        timer_export_params_state.setFromParams(export_request.args.exportArgs.export_params);
      }
      
      
      Log.Write("{");
      Log.PushIndent();
      
      int expected_sheet_index = 0;
      int start_sheet_index = 0;
      if(export_params_state.initial_sheets)
      {        
        // Without recorded batch sizes the index is rounded down to a batch boundary: index 23
        // with batch size 10 starts at 20.
        if(export_params_state.batchSizes.Count == 0)
        {
          start_sheet_index = export_params_state.sheet_index - export_params_state.sheet_index%export_params_state.sheet_batch_size;
        }
        else
        {
          var batchSizes = export_params_state.batchSizes;
          if(batchSizes.Count > 0)
          {
            int total_size = 0;
            int prev = 0;
            bool found = false;
            // Walks the running totals of recorded batches: sizes [5, 8, 4] and index 9 give
            // totals 5 then 13, so the batch starts at 5 and its size is 8.
            foreach(var sz in batchSizes)
            {
              prev = total_size;
              total_size += sz;
              if(export_params_state.sheet_index < total_size)
              {
                found = true;
                if(export_params_state.sheet_index != prev)
                  start_sheet_index = prev;
                else start_sheet_index = export_params_state.sheet_index;

                export_params_state.SetBatchSize(sz);
                SLog.Write($"sheet_batch_size={export_params_state.sheet_batch_size}");
                break;
              }
            }
            // When no recorded batch contains the index, the index is simply kept.
            if(!found)
            {
              Log.Write("can't find batch. possible number of sheets in some doc increased during export");
              start_sheet_index = export_params_state.sheet_index;
              // Falls back to the size of the last recorded batch.
              export_params_state.SetBatchSize(batchSizes.Count > 0 ? batchSizes[batchSizes.Count-1] : SheetBatchSize);
            }
          }
        }

        // Stores the batch start and marks it not committed, so the whole batch is exported again.
        export_params_state.SetSheetIndex(start_sheet_index);
        export_params_state.SetCommited(false);
      }
      
      export_params_state.applyStateToParams(export_request.args.exportArgs.export_params); 
      
      // The answer is moved onto the dispatcher so state and request fields are handled on the
      // dispatcher thread.
      export_request.appCad.rpc.task("rpcExport", ExportArgs.SerializeToBytes(export_request.args.exportArgs),(res, data)=>
      {  
        dispatcher.BeginInvoke(DispatcherPriority.Normal,(Action)(()=>
        { 
          // A null appCad means closeCad ran in the meantime, so the answer is dropped.
          if(export_request.appCad == null)
          {
            SLog.Write("rpcExport answer : appCad == null");
            Log.PopIndent();
            Log.Write("}");
            return;
          }

          export_params_state.ReOpen();
          SLog.Write("rpcExport answer : res = {0}, commited:{1}, change:{2}", res, export_params_state.commited, export_params_state.changedOnReopen);

          // The next batch should start here: start 20 plus batch size 10 gives 30.
          expected_sheet_index = start_sheet_index+export_params_state.sheet_batch_size; 

          if(res != RPC.Result.SUCCESS)
          {
            // Relaunches only if the state file changed since the last read, that is, if the CAD
            // made progress.
            tryRestartCad(export_params_state.changedOnReopen, "RPC error: "+res);
            
            Log.PopIndent();
            Log.Write("}");
            return;
          }

          // With no data the tool is closed and the request ends with an error.
          if(data == null)
          {
            closeCad();
            
            Log.PopIndent();
            Log.Write("}");
            export_request.Exit(Result.ERROR, "rpcExport answer : no data", Resources.AuthoringToolReturnedIncorrectResponse);
            return;
          }

          var result_export_args = ExportArgs.Deserialize(data);
          
          // Not complete while a requested 3D model is unfinished or more sheets remain.
          bool completed = true;
          if(export_request.args.exportArgs.export_params.model3d)
          {
            if(!export_params_state.model3d_completed)
              completed = false;
            
            SLog.Write("Export: model " + (export_params_state.model3d_completed?"completed":"uncompleted"));
          }
          if(export_params_state.has_more_sheets)
          {
            completed = false;
              
            SLog.Write("Export : {0} sheets completed", export_params_state.sheet_index);
            if(export_params_state.sheet_index != expected_sheet_index)
            {
              SLog.Write($" sheet_index ({export_params_state.sheet_index}) != expected_sheet_index ({expected_sheet_index})");
              // Forces the index to the batch end so the next call starts on a batch boundary.
              export_params_state.SetSheetIndex(expected_sheet_index);
            }
          }

          // Continues only when the CAD reported success and work remains; anything else ends the
          // request.
          if(result_export_args.res == 0 && !completed)
          {
            var m = getCadMem();
            var diff = m-startMem;
 
            diff_avg.Add(diff);
            var avail_mem = getAvailMem();
            long diff_avail = avail_mem - startAvail;
            SLog.Write("Export : continue ({1}/{3} diff_avail:{2}) : {0}", DateTime.Now, getMemString(m, avail_mem, diff), diff_avail.ToMBString(), diff_avg.Get().ToMBString() );
            
            startMem = m;
            startAvail = avail_mem;

            dispatcher.BeginInvoke(DispatcherPriority.Normal,(Action)(()=> 
            { 
              // Stays in the same CAD while three times the average growth is below free memory.
              // An average of 1 GB against 2.5 GB free gives 3 GB, so the CAD is relaunched and
              // doExport resumes after loading.
              if(diff_avg.Get()*3<avail_mem)
              {
                doExport();
              }
              else
              {
                export_params_state.StatsAddRevitRestart();

                SLog.Write("possible low memory. restarting cad...");
                closeCad();
                doLaunchCad();
              }
            }
            ));
          }
          else
          {
            export_params_state.PrintSheetStats();

            closeCad();
            
            if(result_export_args.res != 0)
            {
              // A non-zero result is reported as CANCEL if the user asked to cancel, otherwise
              // with the CAD's own code and messages.
              if(export_request.progress.isCancelRequest())
              {
                export_request.Exit(Result.CANCEL, result_export_args.error_message, Resources.ScheduledTaskHasBeenCancelled);
              }
              else
              {
                export_request.Exit((Result)result_export_args.res, result_export_args.error_message, result_export_args.user_message);
              }
              
              Log.PopIndent();
              Log.Write("}");
              return;
            }
            
            // Parameters are restored from the state before the success reply.
            export_params_state.restoreParams(export_request.args.exportArgs.export_params);
            export_request.ExitOk();

            Log.PopIndent();
            Log.Write("}");
          }
        }
        ));
      }, export_request.progress);
    }
    //-----------------------------------
    private string _loadedDocumentName;
    private string _loadedModelName;
    /// <summary>
    /// Logs only when the document or model name differs from the last one seen.
    /// </summary>
    private void UpdateLoadedDocument(string document, string model)
    {
      if(_loadedDocumentName != document)
      {
        Log.Write("New loaded document = `"+document+"`");

        _loadedDocumentName = document;
      }
      if(_loadedModelName != model)
      {
        Log.Write("New loaded model = `"+model+"`");

        _loadedModelName = model;
      }
    }
    /// <summary>
    /// Matches either the document path or the model name, ignoring case. It dereferences appCad,
    /// so callers check that appCad is not null first.
    /// </summary>
    private bool IsDocumentLoaded =>
      String.Equals(export_request.appCad.documentActive, export_request.args.cad_file_path, StringComparison.InvariantCultureIgnoreCase) || String.Equals(export_request.appCad.ModelName, export_request.args.ModelName, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Minutes allowed for loading; doLaunchCad can override it from the registry value
    /// timeoutLoadingCad.
    /// </summary>
    private int timeoutLoaingCad = 10;

    /// <summary>
    /// A polling loop: each pass re-queues itself on the dispatcher until the document is loaded
    /// (doExport), the timeout passes (screenshot, close, exit) or the CAD disconnects. Exceptions
    /// are logged and polling goes on.
    /// </summary>
    private void tryLoadingCad(DateTime startLoading)
    {
      try
      {
        UpdateLoadedDocument(export_request.appCad.documentActive, export_request.appCad.modelActive);

        if(IsDocumentLoaded)
        {
          SLog.Write("Document is loaded, starting export");
          doExport();
          return;
        }

        if(DateTime.Now - startLoading > TimeSpan.FromMinutes(timeoutLoaingCad))
        {
          ScreenshotUtil.MakeScreenshot();
          closeCad();
          export_request.Exit(Result.ERROR, "Timeout Cad loading scene", Resources.AuthoringToolClosedOnTimeout);
          return;
        }
        if(!export_request.appCad.IsConnected)
        {
          export_request.Exit(Result.ERROR, "Cad ended on open scene", Resources.AuthoringToolClosedDuringSceneOpening);
          return;
        }
      }
      catch(Exception error)
      {
        Log.WriteError("tryLoadingCad", error);
      }

      // Yields briefly so the re-queued polling does not run at full speed.
      Thread.Sleep(1);

      dispatcher.BeginInvoke(DispatcherPriority.Normal,(Action)(()=> 
       {
        tryLoadingCad(startLoading);
       }));
    }
 
    private void doLoadingCad()
    { 
      SLog.Write("LoadingCad: {0}", DateTime.Now);

      tryLoadingCad(DateTime.Now);
    }

    private void doLaunchCad()
    { 
      // Tries the registry locations in order and returns the first non-empty value; a null key
      // reads the value directly under the subkey.
      string tryGetString(string key, string value, bool silent)
      {
        string str = null;
        foreach(var (hkey, subkey) in ralveto.Utils.GetCadPathSearchSequence())
        {
          var path = key != null ? Path.Combine(subkey, key) : subkey;
          str = ralveto.Utils.RegGetString(hkey, path,value, true);
          if(!String.IsNullOrEmpty(str))
            break;
        }
        return str;
      }
      var timeoutStr = tryGetString(null, "timeoutLoadingCad", true);
      // A missing or non-numeric value leaves the current timeout unchanged.
      if(!String.IsNullOrEmpty(timeoutStr) &&int.TryParse(timeoutStr, out var timeout))
        timeoutLoaingCad = timeout;

      SLog.Write("LaunchCad: {0}, timeout = {1}min", DateTime.Now, timeoutLoaingCad);

      var cadPath = ralveto.Utils.RegGetCadLocation(export_request.args.cad_id);

      // Without a registered location for cad_id no launch is tried.
      if(String.IsNullOrEmpty(cadPath))
      {
        export_request.Exit(Result.ERROR, $"Location for cad_id='{export_request.args.cad_id}' not found", String.Format(Resources.PathToTheCadNotFound, (HostApp.Id)export_request.args.cad_host_app_id));
        return;
      }
            
      // The string list carries the CAD path, the JSON environment and a marker string, in that
      // order.
      var launch_args = new MsgArg
      {
        asStrings = new MsgStrings{ list = new List<string>(2) },
        asBool = new MsgArgBool{ val = true }
      };
      launch_args.asStrings.list.Add(cadPath);

      var export_params = export_request.args.exportArgs.export_params;
      var night_env = new ExportNightEnv
      {
        path = export_request.args.cad_file_path,
        view_uuid = export_params.view_uuid,
        suppress_popups = export_params.night_suppress_all_popups,
        worksets_load_type = export_params.worksets_load_type
      };
      night_env.file_descrip = ObjectDescripData.ToDictionary(export_params.file_descrip);
      // Worksets are only passed, and sync with central only turned on, when some are listed.
      if(export_params.night_worksets != null && export_params.night_worksets.Count > 0)
      {
        night_env.worksetUUIDs = new List<string>();
        foreach(var workset in export_params.night_worksets)
          night_env.worksetUUIDs.Add(workset.uuid);

        night_env.sync_with_central = true;
        night_env.sync_with_central_relinquish = export_params.night_sync_with_central_relinquish;
        SLog.Write("LaunchCad: Revit use worksets, sync = {0}", night_env.sync_with_central);
      }

      launch_args.asStrings.list.Add(LitJson.JsonMapper.ToJson(night_env));
      launch_args.asStrings.list.Add("BELDELIN_EXPORT_FILE");

      // Removes the log-directory state file, so Exit only reads user_info written after this
      // launch.
      ExportStateFile.Delete(ralveto.Utils.MakeLogDirPath());

      rpc.request(appShare, "rpcRequestLaunchCad",MsgArg.SerializeToBytes(launch_args),(res_launch, data_launch)=>
      {
        dispatcher.BeginInvoke(DispatcherPriority.Normal,(Action)(()=> 
        {
          if(res_launch != RPC.Result.SUCCESS)
          {
            export_request.Exit(Result.ERROR, $"Error launch {export_request.args.cad_id}: {cadPath} {export_request.args.cad_file_path}", Resources.AuthoringToolFailedToLaunch);
            return;
          }
          
          // A negative peer id also means the launch failed.
          var peer_id = MsgArgInt.Deserialize(data_launch).val;
        
          if(peer_id < 0)
          {
            export_request.Exit(Result.ERROR, $"Error launch {export_request.args.cad_id}: {cadPath} {export_request.args.cad_file_path}", Resources.AuthoringToolFailedToLaunch);
            return;
          }
 
          export_request.appCad = ServiceClient.Singleton.GetApp(peer_id) as AppCadMirrorClient;
          doLoadingCad();
        }));
      });
    }
 
    /// <summary>
    /// Callback and progress are stored before parsing, so Exit can still reply if parsing fails.
    /// Only Revit is supported, and an empty cad_id ends the request with NOT_SUPPORTED.
    /// </summary>
    public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
    {
      SLog.Write("OnExport");
      SLog.Flush();

      // Kept so DirectImport requests can be forwarded to this peer.
      ServiceGUI = from;

      export_request.answer   = answer;
      export_request.progress = progress;

      try
      {
        export_request.args = ExportHandlerArgs.Deserialize(data);
      }
      catch(Exception e)
      {
        var err = e.ToString();
        export_request.Exit(Result.ERROR, "export_request.args: " + err, Resources.AuthoringToolReturnedIncorrectResponse); 
        return;
      }
      
      if(export_request.args.cad_host_app_id != (int)HostApp.Id.REVIT)
      {
        export_request.Exit(Result.NOT_SUPPORTED, $"Not supported handled cad: {(HostApp.Id)export_request.args.cad_host_app_id}", Resources.AuthoringCadNotSupportedByExportHandler);
        return;
      }
      
      if(String.IsNullOrEmpty(export_request.args.cad_id))
      {
        var m = $"cad_id is empty for cad: {(HostApp.Id)export_request.args.cad_host_app_id}";
        var n = Resources.PathToTheCadNotFound;
        export_request.Exit(Result.NOT_SUPPORTED, m , string.Format(n, (HostApp.Id)export_request.args.cad_host_app_id));
        return;
      }
            
      doLaunchCad();
    }

    public void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer)
    {
      // Transfer the direct insertion request to the "gui" module
      if(this.ServiceGUI == null)
      {
        Log.Write($"ServiceGUI == null, abort DirectImport request");

        var answerData = new SimpleResponse()
        {
          Result = Result.ERROR,
          ErrorMessage = "Cannot retranslate DirectImport request to ServiceGUI" // NOT_TRANSLATED
        };

        answer(SimpleResponse.SerializeToBytes(answerData));
        return;
      }
      // The forwarded result code is ignored; only the raw output goes back to the caller.
      this.ServiceGUI.rpc.request("RpcRequest_DirectImport_ImportModels", data, (RPC.Result result, byte[] output) => answer(output));
    }
 
 AppCommon ServiceGUI;


    public string UserEMail { get; private set; }

    /// <summary>
    /// Each connection of a share client adds a handler that records the email from online
    /// messages.
    /// </summary>
    void webShareOnlineOnConnected(AppClient app)
    {
      if(app is AppShareMirrorClient)
        (app as AppShareMirrorClient).eventOnOnline += (msgOnline)=>
        {
          UserEMail = msgOnline.email;
        };
    }

    public override void OnConnected(AppClient app)
    {
      base.OnConnected(app);
      webShareOnlineOnConnected(app);
    }
  }
}
