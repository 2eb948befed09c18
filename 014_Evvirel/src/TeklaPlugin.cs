/*
 * Hosts an exporter inside Tekla Structures and answers requests from a service client. It handles
 * model export together with visible IFC reference models, lists of view points and sheets, the
 * current selection, and switchback calls that show markers or 2D issues back in the model. The
 * constructor registers the host, sets the static Instance, and connects and starts the shared
 * appMaster, so it must run before any handler is used. OnExport allows only one export at a time
 * by checking the shared MarkersApp.exportProgress, then runs the export on a new thread that
 * closes the export and ends the progress bar whatever the outcome. DoPartExport launches an
 * external importer, waits until it has the IFC file open, asks it for a part export and then
 * closes it.
 */
using LocResources;
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Text;
using Thread = System.Threading.Thread;
using Result = amazon.lib.Result;
using ralveto;
using amazon.lib;
using vim;
using vim.Switchback;

namespace Evvirel
{
    // работа c Tekla
    public class TeklaPlugin : IProgressBarHolder, DorviLin.ICadExporter, ISwitchbackSupporter, IPositioningsSupporter
    {
        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed plugin; it is static
        /// so code without a reference to the plugin can reach it.
        /// </summary>
        public static TeklaPlugin Instance;
        /// <summary>
        /// OnExport sets this to true only when it replies at once with an error (a conflict or
        /// arguments that cannot be read); this class never sets it back to false.
        /// </summary>
        public bool onExportReceive;
   

        /// <summary>
        /// Created in the constructor and passed to ServiceClient.Singleton.Init; DocumentOpened
        /// broadcasts through it.
        /// </summary>
        public static DorviLin.AppTeklaMaster appMaster;
        /// <summary>
        /// Received in the constructor; the switchback methods pass marker and 2D issue requests on
        /// to it.
        /// </summary>
        private ObneRen.EvvirelPluginExport m_EvvirelPlugin;
        /// <summary>
        /// Filled by OnExport and kept as a field so the export thread's lambda reads the same
        /// arguments.
        /// </summary>
        private vim.ExportArgs export_args;
        /// <summary>
        /// Backed by the static MarkersApp.exportProgress rather than an instance field, so every
        /// instance sees the same value; OnExport treats a non-null value as an export already in
        /// progress.
        /// </summary>
        public ProgressBar exportProgress
        {
            get => MarkersApp.exportProgress;
            set => MarkersApp.exportProgress = value;
        }

        /// <summary>
        /// The dispatcher of the thread that ran the constructor, taken from
        /// Dispatcher.CurrentDispatcher.
        /// </summary>
        public Dispatcher dispatcher { get; private set; }

        public void ExitApp(bool isOk)
        {
        }

        public TeklaPlugin(ObneRen.EvvirelPluginExport EvvirelPlugin)
        {
            // Registers the host as Tekla Structures with a default runtime before logging and the
            // service client are set up.
            HostApp.set(default(HostApp.Runtime), HostApp.Id.TEKLA_STRUCTURES);

            // Adds an AssemblyResolve handler built for "EvvirelPlugin", so assembly loads that
            // would otherwise fail go through it from this point on.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("EvvirelPlugin");

            Instance = this;
            m_EvvirelPlugin = EvvirelPlugin;
            dispatcher = Dispatcher.CurrentDispatcher;
        
            // The trace listener is initialized before the first SLog write just below.
            Logging.InitializeTraceListener();
            DorviLin.SLog.Write("Tekla plugin revizion: {0}", Tekla.Structures.TeklaStructuresInfo.GetCurrentProgramVersion());

     
            // The app name is "Tekla Structures" with the version string appended directly, with
            // no separator.
            appMaster = new DorviLin.AppTeklaMaster(DorviLin.AppType.Tekla, "Tekla Structures" + Tekla.Structures.TeklaStructuresInfo.GetCurrentProgramVersion());
            DorviLin.ServiceClient.Singleton.Init(appMaster, null);
            // Init must come before Begin; the argument 30 is passed through unchanged.
            DorviLin.ServiceClient.Singleton.Begin(30);

            Assembly appShare = Assembly.GetExecutingAssembly();
       
        }

        /// <summary>
        /// Keeps only reference models whose file has an .ifc extension and which are visible. Each
        /// one's placement matrix becomes a Transform_d, and the models whose resolved path exists
        /// are sent together in one ImportModelsRequest to the peer 'from'. Because the method is
        /// async void, it returns to its caller at the first await and the caller cannot await it.
        /// Exceptions thrown inside the try are logged here and go no further.
        /// </summary>
        public async void ExportReferenceModels(DorviLin.AppCommon from, List<Tekla.Structures.Model.ReferenceModel> ref_models, ExportArgs current_args, ProgressBar pb)
        {
            // An empty list returns before any progress step or request.
            if (ref_models.Count == 0) return;
            try
            {
                List<vim.Rpc.Model> reference_models = new List<vim.Rpc.Model>();
                vim.Rpc.ImportModelsRequest req = new vim.Rpc.ImportModelsRequest();
                foreach (var ref_model in ref_models)
                {
                    // The extension is lower-cased first, so ".IFC" matches as well as ".ifc".
                    if (System.IO.Path.GetExtension(ref_model.Filename).ToLower() == ".ifc" &&
                        ref_model.Visibility == Tekla.Structures.Model.ReferenceModel.VisibilityEnum.VISIBLE)
                    {
                        vim.SceneReferenceLocation location = Utils.GenerateReferenceModelMatrix(ref_model);
                        // Strips a leading ".\" so the name can be combined with the model folder:
                        // ".\ref\a.ifc" becomes "ref\a.ifc" and then ModelPath\ref\a.ifc. A rooted
                        // Filename comes through as is, because Path.Combine returns a rooted
                        // second argument unchanged.
                        var ref_file_name = ref_model.Filename.StartsWith(".\\") ? ref_model.Filename.Substring(2) : ref_model.Filename;
                        // A progress step is taken for every visible IFC model, including ones
                        // whose file turns out to be missing.
                        pb.PerformStep(string.Format("Export reference model {0}", System.IO.Path.GetFileName(ref_model.Filename)));
                        // Matrix rows m0x, m1x and m2x become basis X, Y and Z, and row m3x
                        // becomes the origin.
                        vim.Rpc.Model mod = new vim.Rpc.Model()
                        {
                            Path = Path.Combine(Utils.GetModelPath(), ref_file_name),
                            ParentTransform = new vim.Transform_d()
                            {
                                BasisX = new vim.Vector3d() { x = location.m00, y = location.m01, z = location.m02 },
                                BasisY = new vim.Vector3d() { x = location.m10, y = location.m11, z = location.m12 },
                                BasisZ = new vim.Vector3d() { x = location.m20, y = location.m21, z = location.m22 },
                                Orig = new vim.Vector3d() { x = location.m30, y = location.m31, z = location.m32 }
                            }
                        };
                        // Models whose file is not on disk are dropped without a log line.
                        if (System.IO.File.Exists(mod.Path))
                        {
                            DorviLin.SLog.Write("Reference Model was added to Export: {0}", mod.Path);
                            reference_models.Add(mod);
                        }
                    }
                }
                // No request is sent when no model passed both filters.
                if (reference_models.Count > 0)
                {
                    req.Models = reference_models;
                    await from.rpc.requestAsync("RpcRequest_DirectImport_ImportModels", vim.Rpc.ImportModelsRequest.SerializeToBytes(req));
                }
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("During Export of Reference Models exception occurred: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Sleeps 500 ms, then asks the master, cast to AppCadMasterClient, to wait for previews
        /// with a callback that sets finished. It then loops once a second, refreshing the progress
        /// text until the callback has run.
        /// </summary>
        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool finished = false;
            System.Threading.Thread.Sleep(500);
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdWaitPreview(() => { finished = true; });
            while (!finished)
            {
                System.Threading.Thread.Sleep(1000);
                // Step with 0 and the waiting message is repeated on every one-second pass while
                // the method waits.
                pb.Step(0, LocResources.Resources.WaitingForThumbnails);
            }
        }

      
        /// <summary>
        /// Replies at once only when it refuses an export. Otherwise the answer delegate is handed
        /// to the new ProgressBar together with the progress interface, and replying is left to it,
        /// while the work runs on a separate thread.
        /// </summary>
        public void OnExport(
            DorviLin.AppCommon from,
            byte[] data,
            Action<byte[]> answer,
            ralveto.ProgressAsyncInterface progress)
        {
            DorviLin.SLog.Flush();

            // Only one export may run at a time: a non-null shared progress bar produces the reply
            // res = -3, "Protocol conflict".
            if (MarkersApp.exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(
                    new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                onExportReceive = true;
                return;
            }

            // Cleared first, so a failed Deserialize leaves it null rather than holding the
            // previous request's arguments.
            export_args = null;
            try { export_args = ExportArgs.Deserialize(data); }
            catch (Exception ex)
            {
                string error_msg = ex.ToString();
                DorviLin.SLog.Write(error_msg);
                answer(ExportArgs.SerializeToBytes(
                    new ExportArgs() { res = -3, error_message = error_msg }));
                onExportReceive = true;
                return;
            }

            // Assigned on the calling thread before the worker starts, so an OnExport that arrives
            // while this export runs hits the conflict check above.
            exportProgress = new ProgressBar(this, answer, progress);

            // The inner finally closes the export, passing the cancel flag, even when DoExport
            // throws. The outer catch turns any exception into RequestCancelled with a message.
            // The outer finally always ends the progress bar with the result, and sends a report
            // when error text was collected.
            Thread op_thread = new Thread(() =>
            {
                ResultInfo ri = ResultInfo.Ok;
                StringBuilder error_sb = new StringBuilder();
                Exception last_exception = null;
                
                try
                {
                    try
                    {
                        Export.DoExport(export_args, exportProgress);
                        // ExportReferenceModels is async void, so this call returns at its first
                        // await; its own exceptions are logged inside it and never reach the catch
                        // below.
                        ExportReferenceModels(from, Export.GetReferenceModels(), export_args, exportProgress);
                    }
                    finally
                    {
                        Export.Close(exportProgress.isCanceled);
                    }
                }
                catch (Exception e)
                {
                    last_exception = e;
                    error_sb.AppendLine("ERROR while exporting : " + e.ToString());
                    // Every exception is reported as RequestCancelled; for example, a message "x"
                    // becomes "Export 3D: exception: x".
                    ri = new ResultInfo(Result.RequestCancelled, string.Format("Export 3D: exception: {0}", e.Message));
                }
                finally
                {
                    exportProgress.End(ri);
                    // error_sb is filled only in the catch, so a report goes out only after an
                    // exception. In that case last_exception is non-null, so isInfo is false and
                    // doSendReport builds no subject.
                    if (error_sb.Length > 0)
                    {
                        Log.Write(error_sb.ToString());
                        doSendReport(error_sb, last_exception == null);
                    }
                }
            });
            op_thread.Start();
        }

        /// <summary>
        /// Runs proc on a new thread and logs any exception it throws, because an exception left
        /// unhandled on a thread would end the process.
        /// </summary>
        private void doThread(ThreadStart proc)
        {
            Thread thr = new Thread(() => {
                try { proc(); }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
            });
            thr.Start();
        }

        // запуск процесса на экспорт 3-d part из проекта
        private void DoPartExport(
            string ifc_file,
            ExportArgs export_part_args,
            DorviLin.RPC.ProgressAsync progress_async,
            Action<Result, string> answer)
        {
            // Logs the message, then answers. It is used for errors detected here, while errors
            // reported by the importer and the success case call answer directly.
            Action<Result, string> do_answer = (Result res, string msg) => {
                Log.Write(msg);
                answer(res, msg);
            };
            DorviLin.MsgArg msg_arg = null;
            string impoter_location = null;

            const string inport_exe_product_key = "Software\\Daltalia LLC\\Beldelin\\CADs\\ImportIFC";
            // Looks up the importer location in HKEY_CURRENT_USER first and then in
            // HKEY_LOCAL_MACHINE. If neither has a non-empty value, the method answers
            // RequestCancelled without launching anything.
            impoter_location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, inport_exe_product_key, "Location", false);
            if (string.IsNullOrEmpty(impoter_location))
            {
                impoter_location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, inport_exe_product_key, "Location", false);
                if (string.IsNullOrEmpty(impoter_location))
                {
                    string log_error = "Location 'ImportIFC' not found";
                    Log.Write(log_error);
                    answer(Result.RequestCancelled, log_error);
                    return;
                }
            }
            msg_arg = new DorviLin.MsgArg()
            {
                asStrings = new DorviLin.MsgStrings()
                {
                    list = new List<string>(2)
                }
            };
            // The list holds the importer path first, then the IFC path in quotes, so a path
            // containing spaces stays one argument.
            msg_arg.asStrings.list.Add(impoter_location);
            msg_arg.asStrings.list.Add(string.Format("\"{0}\"", ifc_file));

            // Runs when the launch reply arrives. Its work goes through doThread, so the handler
            // returns at once and the wait below happens on a thread of its own.
            Action<DorviLin.RPC.Result, byte[]> rpc_launch_scene_handler = (DorviLin.RPC.Result res_launch, byte[] data_launch) => {

                doThread(() => {
                    if (res_launch != DorviLin.RPC.Result.OK)
                    {
                        do_answer(Result.RequestCancelled, string.Format("DoPartExport: Error launch {0} '{1}'", impoter_location, ifc_file));
                        return;
                    }
                    // The launch reply is a MsgArgInt that carries the launched app's peer id; a
                    // negative value means the launch failed.
                    int peer_id_cad = DorviLin.MsgArgInt.Deserialize(data_launch).val;
                    if (peer_id_cad < 0)
                    {
                        do_answer(Result.RequestCancelled, string.Format("DoPartExport: Error launch {0} '{1}'", impoter_location, ifc_file));
                        return;
                    }
                    var appCad = DorviLin.ServiceClient.Singleton.GetApp(peer_id_cad) as DorviLin.AppCadMirrorClient;

                    Log.Write("DoPartExport: LoadingCad: {0}", DateTime.Now);
                    DateTime start_tm = DateTime.Now;
                    // Polls with no delay between passes. Each pass first checks whether the
                    // mirrored app's active document equals ifc_file, ignoring case, then whether
                    // 60 minutes have passed since start_tm, then whether the app is still
                    // connected. The loop ends on the first of these three outcomes.
                    while (true)
                    {
                        if (string.Equals(appCad.documentActive, ifc_file, StringComparison.InvariantCultureIgnoreCase))
                        {
                            Log.Write("DoPartExport: LoadedCad: {0}", DateTime.Now);
                            // If the importer is still connected, it is closed through
                            // rpcActionCloseCad with its peer id. The result is then mapped: an
                            // RPC failure becomes RequestCancelled, null data becomes
                            // ExportException, a non-OK res becomes Cancel when cancellation was
                            // requested and otherwise the importer's own code and error message,
                            // and OK becomes OK with a null message.
                            Action<DorviLin.RPC.Result, byte[]> task_complete =
                                    (DorviLin.RPC.Result export_rpc_res, byte[] export_data) => {
                                        doThread(() => {
                                            if (appCad.IsConnected)
                                            {
                                                DorviLin.ServiceClient.Singleton.appMaster.rpc.action(
                                                    "rpcActionCloseCad",
                                                    DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg() { asInt = new DorviLin.MsgArgInt() { val = appCad.PeerID } }),
                                                    DorviLin.ServiceClient.Singleton.appMaster.appShare,
                                                    false);
                                                appCad = null;
                                            }
                                            if (export_rpc_res != DorviLin.RPC.Result.OK)
                                            {
                                                do_answer(
                                                    Result.RequestCancelled,
                                                    string.Format("DoPartExport: {0} '{1}' RPC error: {2}", impoter_location, ifc_file, export_rpc_res));
                                                return;
                                            }
                                            if (export_data == null)
                                            {
                                                do_answer(Result.ExportException, "DoPartExport: exporter return data == null");
                                                return;
                                            }
                                            ExportArgs export_result = ExportArgs.Deserialize(export_data);
                                            if (export_result.res != (int)Result.OK)
                                            {
                                                if (progress_async.isCancelRequest())
                                                {
                                                    do_answer(Result.Cancel, "DoPartExport: export canceled");
                                                    return;
                                                }
                                                Log.Write("DoPartExport: export error {0} '{1}' '{2}'", (Result)export_result.res, export_result.error_message, export_result.user_message);
                                                // The importer's int result is cast back to Result,
                                                // so its own code reaches the caller unchanged.
                                                answer((amazon.lib.Result)export_result.res, export_result.error_message);
                                                return;
                                            }
                                            Log.Write("DoPartExport: EndedCad: {0}", DateTime.Now);
                                            answer(Result.OK, null);
                                        });
                                    };
                            // The part export is requested only once, after the document has
                            // matched; the break then ends the polling loop.
                            appCad.rpc.task("rpcPartExport", ExportArgs.SerializeToBytes(export_part_args), task_complete, progress_async);
                            break;
                        }
                        else if (DateTime.Now - start_tm > TimeSpan.FromMinutes(60))
                        {
                            do_answer(Result.RequestCancelled, "DoPartExport: Timeout Cad loading scene");
                            break;
                        }
                        else
                        {
                            if (!appCad.IsConnected)
                            {
                                do_answer(Result.RequestCancelled, "DoPartExport: Cad ended on open scene");
                                break;
                            }
                        }
                    }
                });
            };
            DorviLin.ServiceClient.Singleton.appMaster.rpc.request(
                DorviLin.ServiceClient.Singleton.appMaster.appShare,
                "rpcRequestLaunchCad",
                DorviLin.MsgArg.SerializeToBytes(msg_arg),
                rpc_launch_scene_handler);
        }
        /// <summary>
        /// Answers true when the model UI has at least one selected object; the request data is
        /// ignored.
        /// </summary>
        public void OnIsSelected(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnIsSelected");
            bool is_select = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects().GetSize() > 0;
            answer(DorviLin.MsgArg.SerializeToBytes(
                new DorviLin.MsgArg() { asBool = new DorviLin.MsgArgBool() { val = is_select } }));
        }

        public void OnGetViews(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Each view-point name becomes an ExportWorkset with only its name set, in the same
            // order as the list; the request data is ignored.
            List<string> view_points = ViewPoints.GetViewListOfViewPoints();
    
            ExportNightViewsAndWorksets nightViewsAndWorksets = new ExportNightViewsAndWorksets();
          
            nightViewsAndWorksets.views = new List<ExportWorkset>();
                  
            foreach (string name_view in view_points)
            {
                nightViewsAndWorksets.views.Add(new ExportWorkset()
                {
                    name = name_view
                });
            }
              answer(ExportNightViewsAndWorksets.SerializeToBytes(nightViewsAndWorksets));
       }

        /// <summary>
        /// Tekla has no merge data to give: the answer is empty.
        /// </summary>
        public void OnGetMergeData(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }
    
        public void Unloading()
        {
        }

        public void doShutdown()
        {
            // Ends the service client that the constructor started with Begin.
            DorviLin.ServiceClient.Singleton.End();
        }

        public void DocumentOpened( string fileName)
        {
            // Null, empty or whitespace-only names are not broadcast.
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                appMaster.PostAsBroadcast(new SMarkerApi()
                {
                    code = SMarkerApi.Code.OnDocumentOpened,
                    file_name = fileName,
                    result = 0
                });
            }
        }

        /// <summary>
        /// Deserializes the request, then queues the sheet dialog on a dispatcher; the answer is
        /// sent from the queued action after the modal dialog closes. The try covers only
        /// deserialization and queuing, so exceptions raised inside the queued action are not
        /// caught here.
        /// </summary>
        public void OnSheets(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var args = ExportSheetsDialog.Deserialize(data);

                var ep = args.export_params;
                
                // Dispatcher.CurrentDispatcher belongs to the thread running OnSheets, which is
                // not necessarily the one stored in the dispatcher property.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    List<string> stringSheets = new List<string>();
                    // A null sheet list is replaced by an empty one before it is passed to the
                    // dialog.
                    if (ep.string_sheets != null) stringSheets = ep.string_sheets;

                    SheetsWindow sw = new SheetsWindow(Sheets.GetListSheets(), stringSheets);
                    sw.sing0.updateProperties(args.is_online, args.avatarUrl);
                    sw.ShowDialog();
                    bool is_all_sheets = false;
                    var list_selected_sheets = sw.GetSelectedSheets(ref is_all_sheets);
                    // An empty selection clears the filter: string_sheets becomes null and
                    // all_sheets false. Otherwise string_sheets holds the selected guids in the
                    // order returned, and all_sheets comes from the dialog.
                    if (list_selected_sheets.Count == 0)
                    {
                        ep.string_sheets = null;
                        ep.all_sheets = false;
                    }
                    else
                    {
                        ep.string_sheets = new List<string>(list_selected_sheets.Count);
                        foreach (var v in list_selected_sheets)
                            ep.string_sheets.Add(v.guid);
                        ep.all_sheets = is_all_sheets;
                    }
                    // is_cancel is always false here; is_prev comes from the dialog's prev value.
                    ExportSheetsDialog reply = new ExportSheetsDialog()
                    {
                        export_params = ep,
                        is_cancel = false,
                        is_prev = sw.prev
                    };
                    answer(ExportSheetsDialog.SerializeToBytes(reply));
                }));
            }
            catch (Exception ex)
            {
                Trace.TraceError(string.Format("OnSheets: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.do_export:
                    {
                        break;
                    }
                case SMarkerApi.Code.do_export_part:
                    {
                        break;
                    }
                default:
                    {
                        // Any code other than do_export and do_export_part is answered with null.
                        answer(null);
                        break;
                    }
            }
        }

        /// <summary>
        /// The subject is built only when isInfo is true and is null otherwise. Sending is queued
        /// on the thread pool, so the export thread does not wait for it; error_sb is read when the
        /// work item runs.
        /// </summary>
        private void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            // The product name includes a trailing space and is passed both to the subject builder
            // and to Send.
            string product = "Tekla ";
            string report_subject = isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(product, true) : null;
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                ralveto.ExceptionSubmit.Send(
                    report_subject,
                    error_sb.ToString(),
                    product);
            });
        }

        public PlainResponse From3d(From3d_Request request)
        {      
            // The stopwatch wraps the call. An exception from OnShowMarker is logged, and Success
            // is returned whether or not the call threw.
            using (new ralveto.Utils.LogStopwatch("Processing From3d switchback:", timedOut : null))
            {
                try
                {
                    m_EvvirelPlugin.OnShowMarker(request, false);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, From3d exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        public PlainResponse FromIssue(From3d_Request request)
        {
            // Does the same as From3d: it passes the request to OnShowMarker with false.
            using (new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:", timedOut: null))
            {
                try
                {
                    m_EvvirelPlugin.OnShowMarker(request, false);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        public PlainResponse FromClash(FromClash_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromClash switchback:", timedOut : null))
            {
                try
                {
                    // Only CommonArgs, VisualOperation and Selected are copied into a
                    // From3d_Request; this path alone passes true to OnShowMarker.
                    From3d_Request from3DRequest = new From3d_Request
                    {
                        CommonArgs = request.CommonArgs,
                        VisualOperation = request.VisualOperation,
                        Selected = request.Selected,
                    };
                    m_EvvirelPlugin.OnShowMarker(from3DRequest, true);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        public PlainResponse From2d(From2d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From2d switchback:", timedOut : null))
            {
                try
                {
                    // 2D requests go to OnIssue2DShow instead of OnShowMarker; as in the other
                    // switchback handlers, exceptions are logged and Success is returned.
                    m_EvvirelPlugin.OnIssue2DShow(request);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, From2d exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        public Positionings RpcGetCustomPositionings(CustomPositioningsRequest request)
        {
            // Wraps the positionings from Utils.GetCustomPositionings in a new list.
            return new Positionings()
            {
                list = Utils.GetCustomPositionings().ToList(),
            };
        }
    }
}
