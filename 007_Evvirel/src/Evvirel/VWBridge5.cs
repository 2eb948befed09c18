/*
 * Connects the Vectorworks host plugin, over COM, to the export service client. OnStartUp5 sets up
 * logging, locale and the service client once. The host then pushes views, sheets, stories, meshes
 * and objects as JSON, and these land in static lists or in Export.CurrentScenePart. An export
 * starts in OnExport, which prepares a ProgressBar, an Export and folders and then calls the
 * host's export callback. The host answers with OnProgressBarInit, the mesh, object and sheet
 * calls, and OnFinish. Most state is static, and a non-null exportProgress marks an export in
 * progress.
 */
using System.Collections.Generic;
using System.Linq;
using db = ralveto.db;

namespace Evvirel
{
  using Evvirel.LIILS;
  using amazon.lib;

#region VWBridge5
  [System.Runtime.InteropServices.ComVisible(true)]
  [System.Runtime.InteropServices.ClassInterface(
      System.Runtime.InteropServices.ClassInterfaceType.None)]
  [System.Runtime.InteropServices.ComDefaultInterface(typeof(IVWBridge5))]
  [System.Runtime.InteropServices.Guid("7790E147-F3D2-4909-A4B5-3535D2F26505")]

  public class VWBridge5 : IVWBridge5, IProgressBarHolder,
      DorviLin.ICadExporter, vim.Switchback.ISwitchbackSupporter, vim.IPositioningsSupporter
  {
    /// <summary>
    /// Captured from the thread that runs OnStartUp5.
    /// </summary>
    public System.Windows.Threading.Dispatcher dispatcher { get; private set; }

    #region Export callback functions, begin
    private static Export m_export;
    private static VSHEETS vsheets;

    #endregion Export callback functions

    /// <summary>
    /// Makes OnStartUp5 run its setup only once per process; later calls do nothing.
    /// </summary>
    private static bool isPluginActivated = false;

    public static VWBridge5 Instance;

    /// <summary>
    /// Filled by OnGetListOfViews. OnExport and the dialog handler OnSheets read
    /// m_sheets_list.Count, so the host must send the lists before those run.
    /// </summary>
    private static List<string> m_view_list;
    private static List<string> m_sheets_list;
    private static List<string> m_plans_list;

    /// <summary>
    /// Host callbacks stored by ShowExportDialog5 and the issue-tracker calls; OnExport calls
    /// m_exportCallback to start the host-side export.
    /// </summary>
    public static ExportCallback m_exportCallback = null;
    public static ITOnMarkerViewCallback m_OnMarkerViewCallback = null;
    public static ProjectOriginCallback m_projectOriginCallback = null;

    private static DorviLin.AppVectorWorksADMaster appMaster = null;

    public bool onExportReceive;

    #region IProgressBarHolder

    public ProgressBar exportProgress
    {
      get
      {
        return s_exportProgress;
      }
      set
      {
        s_exportProgress = value;
      }
    }
    private static ProgressBar s_exportProgress = null;

    #endregion IProgressBarHolder

    private string m_docId = "Empty_scene_On_Merge";

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnStartUp5(string jstr)
    {
      if(!isPluginActivated)
      {
        isPluginActivated = true;

        string plugin_ver = typeof(ralveto.Utils).Assembly.GetName().Version.ToString();
        Logging.InitializeTraceListener();
        vim.HostApp.set(vim.HostApp.Runtime.Binary, vim.HostApp.Id.VectorWorks);

        var el = LitJson09.JsonMapper.ToObject(jstr);

        string prod_name = (string)el["PROD_NAME"];
        string prod_ver = (string)el["PROD_VER"];

        Log.Write(
          "VectorWorks plugin revizion: {0}, product name : {1}, version: {2}", plugin_ver, prod_name, prod_ver);

        // Split always yields at least one element, so prod_ver always becomes a space plus its
        // first word. Example: "A B" becomes " A", which is appended to prod_name for the app
        // master name.
        if(prod_ver.Split(' ').Length > 0)
          prod_ver = " " + prod_ver.Split(' ')[0];

        LocaleUtils.InitLocale();
        MaterialDesc.m_merged_images = new HashSet<string>();
        System.Diagnostics.Trace.WriteLine(string.Format($"OnStartUp"));
        dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        VWBridge5.Instance = this;

        appMaster = new DorviLin.AppVectorWorksADMaster(DorviLin.AppType.VectorWorks, prod_name + prod_ver);
        DorviLin.ServiceClient.Singleton.Init(appMaster);
        DorviLin.ServiceClient.Singleton.Begin(30);

        var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
      }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnDocumentChanged(string fileName)
    {
      Log.Write("OnDocumentChanged: {0}", fileName);
      Export.m_scene_name = System.IO.Path.GetFileName(fileName);
      Export.m_file_path = fileName;
      // A null appMaster means OnStartUp5 has not run, so the new path is only logged.
      if(appMaster != null)
      {
        appMaster.PostAsBroadcast(new vim.SMarkerApi()
        {
          code = vim.SMarkerApi.Code.OnNewModelPathCallback,
          file_name = fileName,
          result = 0
        }
        );
      }
      else
      {
        Log.Write($"It seems there was no initialization of the plugin before, appMaster is null");
      }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void ShowExportDialog5(
      ExportCallback _exportCallback,
      ITOnMarkerViewCallback issueCallback,
      ProjectOriginCallback projectOriginCallback,
      bool isSelected)
    {
      m_projectOriginCallback = projectOriginCallback;
      m_exportCallback = _exportCallback;
      m_OnMarkerViewCallback = issueCallback;
      // Kept for OnIsSelected, which reports this flag back to the service.
      m_IsSelected = isSelected;

      Log.Write($"OnShowExportDialog");
      // If the app master is not an AppCadMasterClient, the cast yields null and the resulting
      // exception is logged rather than thrown to the host.
      try
      {
        ((DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient))
            .CmdExport();
      }
      catch(System.Exception e)
      {
        Log.WriteError("ShowExportDialog", e);
      }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnGetListOfViews(string json_source)
    {
      try
      {
        // Each call replaces all three lists. If a key is missing, the exception is logged and the
        // lists keep whatever was added before the failure.
        m_view_list = new List<string>();
        m_sheets_list = new List<string>();
        m_plans_list = new List<string>();

        var el = LitJson09.JsonMapper.ToObject(json_source);

        for(int i = 0; i < el["VIEW"].Count; ++i)
          m_view_list.Add((string)el["VIEW"][i]);

        for(int i = 0; i < el["SHEETS"].Count; ++i)
          m_sheets_list.Add((string)el["SHEETS"][i]);

        for(int i = 0; i < el["PLANS2D"].Count; ++i)
          m_plans_list.Add((string)el["PLANS2D"][i]);
      }
      catch(System.Exception e)
      {
        Log.WriteError("OnGetListOfViews", e);
      }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnStories(string json_source)
    {
      try
      {
        // Elevations arrive in millimetres and are stored in feet. Example: 3048 / 304.8 = 10.
        const double MM_IN_FOOT = 304.8;

        var el = LitJson09.JsonMapper.ToObject(json_source);

        var levels = new List<vim.LevelDef>();
        var set_story = new HashSet<string>();
        var set_design = new HashSet<string>();

        foreach(LitJson09.JsonData story_el in el["STORIES"])
        {
          string name = (string)story_el["NAME"];
          // Repeated story names keep only the first occurrence and its elevation.
          if(set_story.Contains(name))
            continue;
          set_story.Add(name);

          double ev = ((double)story_el["ELEVATION"]) / MM_IN_FOOT;
          levels.Add(new vim.LevelDef()
          {
            id = name,
            name = name,
            elevation = (float)(ev)
          }
        );
        }

        foreach(var design_el in el["DESIGNS"]) // not used
        {
          string name = (string)(design_el as LitJson09.JsonData)["NAME"];
          set_design.Add(name);
        }

        var levelCol = new vim.LevelDefCollection()
        {
          levels = levels
        };

        Export.CurrentScenePart.AddLevels(levelCol);
      }
      catch(System.Exception e)
      {
        Log.WriteError("OnStories", e);
      }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public int OnMesh(string json_source)
    {
      var el = LitJson09.JsonMapper.ToObject(json_source);
      // One matrix from the message is applied to every mesh in it.
      vim.Transform_d tm = Mesh.GetMatrix(el["MATRIX"]);
      var hyr = new HYR(el["HYR"]);

      string level = "";
      foreach(LitJson09.JsonData mesh_el in el["MESHES"])
      {
        Mesh mesh = new Mesh(mesh_el, tm);
        // The group is filed under the level of the last mesh in the message; with no meshes the
        // level stays the empty string.
        level = mesh.m_porps.ContainsKey("LevelName") ?
                mesh.m_porps["LevelName"] : "NoLevel";
        string nameObject = mesh.m_porps.ContainsKey("name") ?
                mesh.m_porps["name"] : "object";

        //OM2.1 - progress logging
        exportProgress.PerformStep($"Export: {nameObject}");

        //OM3 - export mesh
        if(mesh.isValid)
          hyr.m_meshes.Add(mesh);
      }
      Export.CurrentScenePart.AddMesh(level, hyr);

      // A return of 1 tells the host to stop the export.
      return exportProgress.isCanceled ? 1 : 0;
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnViewPoints(string json_source)
    {
      // vsheets is created in OnExport, so these calls need an export in progress.
      ViewPoints.AddViewPoints(json_source, vsheets, m_sceneId);
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnSheets(string json_source)
    {
      vsheets.AddSheets(json_source, vsheets, m_sceneId, m_export);
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public int OnSheetProgress(string sheet_name)
    {
      exportProgress.PerformStep($"Export sheet: {sheet_name}");
      return exportProgress.isCanceled ? 1 : 0;
    }
    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnFinish(bool isCancel)
    {
      // NEW - SAVE VSHEETS Structure
      m_export.project.planesExp = vsheets;

      // Order: save objects, update the preview, wait for thumbnails, then close the export with
      // the cancel flag.
      Export.CurrentScenePart.SaveObjects();
      Utils.UpdatePreview(m_export.project);
      Previews_WaitUntilFinished(null);
      m_export.Close(exportProgress.isCanceled);
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnObjectBegin(string json_source)
    {
      Export.CurrentScenePart.OnStartObject(json_source);
    }
    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnObjectEnd()
    {
      Export.CurrentScenePart.onEndObject();
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnShutdown()
    {
      DorviLin.ServiceClient.Singleton.End();
      System.Diagnostics.Trace.WriteLine(string.Format($"OnShutdown"));
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnIssueTracker(ITOnMarkerViewCallback _itOnMarkerViewCallback)
    {
      m_OnMarkerViewCallback = _itOnMarkerViewCallback;
      (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)
      .CmdActivate();
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnNewIssue(ITOnMarkerViewCallback issueCallback, string json_source)
    {
      m_OnMarkerViewCallback = issueCallback;
      System.Diagnostics.Trace.WriteLine(
          string.Format($"OnNewIssue from Vectorworks"));
      IssueTracker.OnNewIssueFromCAD(json_source);
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    public void OnProgressBarInit(int countObjects)
    {
      // Overrides the sheet count that OnExport sets for 2D-only exports.
      exportProgress.Maximum = countObjects;
    }

    #region Private methods

    /// <summary>
    /// ProgressBar.End calls this at the end of each export.
    /// </summary>
    public void ExitApp(bool isOk)
    {
    }
    #endregion // Private methods
    #region IVWBridge5

    #region Preview

    public void Previews_WaitUntilFinished(ProgressBar pb)
    {
      bool finished = false;
      // Waits 500 ms, asks for preview completion, then polls every second. The loop ends only
      // after the CmdWaitPreview callback sets finished.
      System.Threading.Thread.Sleep(500);
      (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)
         .CmdWaitPreview(() => finished = true);

      while(!finished)
      {
        System.Threading.Thread.Sleep(1000);
        if(pb != null)
          pb.Step(0, LocResources.Resources.WaitingForThumbnails);
      }
    }

    #endregion // Preview

    #region VST functions

    public vim.Switchback.PlainResponse From3d(vim.Switchback.From3d_Request request)
    {
      using(new ralveto.Utils.LogStopwatch("Processing From3d switchback:"))
      {
        try
        {
          IssueTracker.OpMarkerView(request);
        }
        catch(System.Exception ex)
        {
          DorviLin.SLog.Write("On SwitchbackSupporter, From3d exception: {0}", ex.ToString());
        }
      }
      // Errors from the issue tracker are only logged; the service always gets Success.
      return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Success };
    }

    public vim.Switchback.PlainResponse FromIssue(vim.Switchback.From3d_Request request)
    {
      using(new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:"))
      {
        try
        {
          IssueTracker.OpMarkerView(request);
        }
        catch(System.Exception ex)
        {
          DorviLin.SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", ex.ToString());
        }
      }
      return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Success };
    }

    public vim.Switchback.PlainResponse FromClash(vim.Switchback.FromClash_Request request)
    {
      using(new ralveto.Utils.LogStopwatch("Processing FromClash switchback:"))
      {
        try
        {
          // A clash request is turned into a From3d request that does not isolate the selection.
          IssueTracker.OpMarkerView(
            new vim.Switchback.From3d_Request {
              CommonArgs = request.CommonArgs,
              Selected = request.Selected,
              VisualOperation = request.VisualOperation,
              IsolateSelected = false
            });
        }
        catch(System.Exception ex)
        {
          DorviLin.SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", ex.ToString());
        }
      }
      return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Success };
    }

    public vim.Switchback.PlainResponse From2d(vim.Switchback.From2d_Request request)
    {
      // From2d only times itself; no 2D navigation happens and Success is returned.
      using(new ralveto.Utils.LogStopwatch("Processing From2d switchback:"))
      {
      }
      return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Success };
    }
    /// <summary>
    /// The positionings the service GUI offers for this model: the host's user origin, read through
    /// the project-origin callback, and the origin.
    /// </summary>
    public vim.Positionings RpcGetCustomPositionings(vim.CustomPositioningsRequest request)
    {
      return new vim.Positionings { list = Utils.GetAvailablePositionings().ToList() };
    }
    #endregion // VST functions

    private static ulong m_sceneId;
    private static bool m_IsSelected;
    public void OnExport(
        DorviLin.AppCommon from, byte[] data,
        System.Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
    {
      DorviLin.SLog.Write("OnExport");

      LitJson09.JsonData jo = new LitJson09.JsonData();
      DorviLin.SLog.Flush();
      // An existing bar means an export is already running, so the new request is refused with
      // code -3.
      if(exportProgress != null)
      {
        answer(
          vim.ExportArgs.SerializeToBytes(
            new vim.ExportArgs() { res = -3, error_message = "Protocol conflict" }));
        onExportReceive = true;
        return;
      }

      // A request that cannot be parsed is answered with -3 and the exception text; no bar is
      // created.
      export_args = null;
      try
      {
        export_args = vim.ExportArgs.Deserialize(data);
      }
      catch(System.Exception ex)
      {
        string s = ex.ToString();
        DorviLin.SLog.Write(s);
        answer(
          vim.ExportArgs.SerializeToBytes(
            new vim.ExportArgs() { res = -3, error_message = s }));
        onExportReceive = true;
        return;
      }

      // The bar is created before Export so Export can use it. From here until ProgressBar.End,
      // further OnExport calls are refused.
      exportProgress = new ProgressBar(this, answer, progress);
      try
      {
      m_export = new Export(export_args, exportProgress);
      m_export.Init();

      vsheets = new VSHEETS(m_export.project);
      string pdf_path = m_export.project.GetSheetFolderPath(),
             tmp_thumb_path = System.IO.Path.Combine(pdf_path, ".thumbnails");

      jo["IS3DEXPORT"] = export_args.export_params.model3d;

      jo["VIEW_FOR_EXPORT"] = export_args.export_params.view;
      jo["EXPORT_ONLY_SELECTED"] = export_args.only_selected;

      // The shared texture folder in the temp directory is deleted and recreated, so textures from
      // a previous export are not reused.
      tmp_textures = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvvirelTextures");
      MaterialDesc.m_merged_images = new HashSet<string>();
      if(System.IO.Directory.Exists(tmp_textures))
      {
        System.IO.Directory.Delete(tmp_textures, true);
      }

      System.IO.Directory.CreateDirectory(tmp_textures);
      jo["TEXTURE_PATH"] = tmp_textures;

      System.IO.Directory.CreateDirectory(pdf_path);
      System.IO.Directory.CreateDirectory(tmp_thumb_path);
      jo["PDF_PATH"] = pdf_path;
      jo["THUMB_PATH"] = tmp_thumb_path;

      jo["SHEETS"] = new LitJson09.JsonData();

      jo["IS_ALL_SHEETS_EXPORT"] = export_args.export_params.all_sheets;
      jo["IS_SHEETS_EXPORT"] = export_args.export_params.sheets;
      jo["IsSheetBindingOnly"] = export_args.export_params.exportFlags.HasFlag(vim.ExportParams.ExportFlags.EF_SHEET_BINDING_ONLY);

      // All sheets plus sheets sends every name from m_sheets_list, or "none" if the list is
      // empty. Sheets with an explicit list sends that list. Anything else sends "none".
      if(export_args.export_params.all_sheets && export_args.export_params.sheets)
      {
        if(m_sheets_list.Count == 0)
        {
          jo["SHEETS"].Add("none");
        }
        else
        {
          foreach(string sheet_name in m_sheets_list)
          {
            jo["SHEETS"].Add(sheet_name);
          }
        }
      }
      else if(export_args.export_params.sheets && export_args.export_params.string_sheets != null)
      {
        foreach(var sa in export_args.export_params.string_sheets)
        {
          jo["SHEETS"].Add(sa);
        }
      }
      else
      {
        jo["SHEETS"].Add("none");
      }

      // For a 2D-only export each sheet is one step. Example: three sheets give steps of 1/3; the
      // "none" entry also counts as one.
      if(!export_args.export_params.model3d)
      {
        // OM - Calculate count objects for export
        exportProgress.Maximum = jo["SHEETS"].Count;
      }

      // Hands the job description, with export mode, view, paths and sheet names, to the host,
      // which then starts calling back into this class.
      m_exportCallback(jo.ToJson());
      }
      catch(System.Exception ex)
      {
        string s = ex.ToString();
        DorviLin.SLog.Write(s);
        // A bar that has not been ended means no answer was sent yet.
        if(exportProgress != null)
        {
          // Clearing the bar before answering lets the next OnExport run; the answer carries -3
          // and the exception text.
          exportProgress = null;
          answer(
            vim.ExportArgs.SerializeToBytes(
              new vim.ExportArgs() { res = -3, error_message = s }));
        }
      }
    }
    public void OnGetViews(
        DorviLin.AppCommon from, byte[] data, System.Action<byte[]> answer)
    {
      DorviLin.SLog.Write("OnGetViews");

      vim.ExportNightViewsAndWorksets ev = new vim.ExportNightViewsAndWorksets();

      ev.views = new List<vim.ExportWorkset>();
      // If the host has not sent any views, a single "Current View" entry is offered.
      if(m_view_list != null && m_view_list.Count > 0)
      {
        foreach(string view_name in m_view_list)
        {
          ev.views.Add(
            new vim.ExportWorkset() { name = view_name }
          );
        }
      }
      else
      {
        ev.views.Add(
               new vim.ExportWorkset() { name = "Current View" }
             );
      }

      answer(vim.ExportNightViewsAndWorksets.SerializeToBytes(ev));
    }

    /// <summary>
    /// Vectorworks has no linked models to merge: the service gets an empty answer.
    /// </summary>
    public void OnGetMergeData(
        DorviLin.AppCommon from, byte[] data, System.Action<byte[]> answer)
    {
      answer(null);
    }

    public void disassemble(
        vim.SMarkerApi In, System.Action<vim.SMarkerApi> answer)
    {
      // Switchback codes get no answer here; every other code is answered with null.
      switch(In.code)
      {
        case vim.SMarkerApi.Code.SwitchbackToolFromIssue:
        case vim.SMarkerApi.Code.SwitchbackToolFromClash:
          // handled in another place
          break;

        default:
          answer(null);
          break;
      }
    }

    public void Unloading()
    {
    }

    public void OnIsSelected(
        DorviLin.AppCommon from, byte[] data, System.Action<byte[]> answer)
    {
      DorviLin.SLog.Write("OnIsSelected");

      answer(
        DorviLin.MsgArg.SerializeToBytes(
          new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = m_IsSelected } }));
    }

    public void OnSheets(
        DorviLin.AppCommon from, byte[] data, System.Action<byte[]> answer)
    {
      var sheetsEArg =
        vim.ExportSheetsDialog.Deserialize(data);
      var paramsE = sheetsEArg.export_params;
      // The dialog runs on the MarkersApp dispatcher, so the answer is sent later from that
      // thread, not from this call.
      MarkersApp.Instance.dispatcher.BeginInvoke(
        System.Windows.Threading.DispatcherPriority.Normal,
        new System.Action(() =>
        {
          if(MarkersApp.Instance == null)
            return;

          var sheets_selected = new System.Collections.Generic.List<string>();
          if(paramsE.string_sheets != null)
            sheets_selected = paramsE.string_sheets;

          vim.ExportSheetsDialog arg;
          // With no sheets known, the export parameters are sent back unchanged and no window is
          // shown.
          if(m_sheets_list.Count == 0)
          {
            arg = new vim.ExportSheetsDialog() { export_params = paramsE, is_cancel = false, is_prev = false };
            answer(vim.ExportSheetsDialog.SerializeToBytes(arg));
            return;
          }

          var project = new SheetContainer("Project");
          var sheets = new SheetContainer("Sheets");
          var plans = new SheetContainer("Plans2D");

          foreach(string sheet in m_sheets_list)
          {
            // The sheet name is also used as its guid, so the selection is mapped back by name.
            vim.SSheet new_sheet = new vim.SSheet(null, 0) { name = sheet, guid = sheet };
            sheets.Add(new_sheet);
          }

          foreach(string plan in m_plans_list)
          {
            vim.SSheet new_plan = new vim.SSheet(null, 0) { name = plan, guid = plan };
            plans.Add(new_plan);
          }

          project.Add(sheets);
          project.Add(plans);

          var wnd = new SheetsWindow(project, sheets_selected, paramsE);
          wnd.sing0.updateProperties(sheetsEArg.is_online, sheetsEArg.avatarUrl);

          // The dialog result is not checked: the selection is read either way, and is_cancel is
          // always false.
          var dialog_res = wnd.ShowDialog();
          bool is_all_sheets_selected = false;
          var listSheetsIds = wnd.GetSelectedSheets(ref is_all_sheets_selected);
          // An empty selection clears both the sheet list and the all-sheets flag.
          if(listSheetsIds.Count == 0)
          {
            paramsE.string_sheets = null;
            paramsE.all_sheets = false;
          }
          else
          {
            paramsE.string_sheets = new System.Collections.Generic.List<string>(listSheetsIds.Count);
            foreach(var i in listSheetsIds)
            {
              paramsE.string_sheets.Add(i.name);
            }
            paramsE.all_sheets =
              is_all_sheets_selected;
          }

          arg = new vim.ExportSheetsDialog() { export_params = paramsE, is_cancel = false, is_prev = false };
          answer(vim.ExportSheetsDialog.SerializeToBytes(arg));
        }
    ));
    }

    private void doSendReport(System.Text.StringBuilder error_sb, bool isInfo)
    {
      string product = "VectorWorks";

      // Only info reports get a generated subject; error reports pass null.
      string report_subject =
        isInfo ?
        ralveto.ExceptionSubmit.MakeSubjectString(product) :
        null;

      System.Threading.ThreadPool.QueueUserWorkItem(
        new System.Threading.WaitCallback(
          (object _state) => ralveto.ExceptionSubmit.Send(report_subject, error_sb.ToString(), product)
        )
      );
    }

    #endregion // IVWBridge5

    #region VectorWorks exporter parameters

    private vim.ExportArgs export_args = null;

    string tmp_textures;

    #endregion // VectorWorks exporter parameters
  }
#endregion VWBridge5

}
