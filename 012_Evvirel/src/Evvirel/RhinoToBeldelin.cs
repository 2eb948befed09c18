/*
 * Connects Rhino to the external service. DoEvvirelPluginStartup sets up logging, host information
 * and the service client with this object's master. Requests from the service then arrive through
 * the On… methods, and each one replies through the answer callback. An export runs on the
 * dispatcher captured at startup. Only one export may be active at a time, tracked through the
 * shared progress bar, and failures are logged and reported in the background.
 */
using System;
using System.Windows.Threading;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using amazon.lib;
using DorviLin;
using ralveto;
using vim;

namespace Evvirel
{
    public class RhinoToBeldelin : IProgressBarHolder, ICadExporter
    {
        /// <summary>
        /// Set by the first object to run startup. MarkersApp.Instance reads it, and OnExport uses
        /// it to reach the dispatcher.
        /// </summary>
        public static RhinoToBeldelin Instance = null;
        public DorviLin.AppRhinoMaster appMaster;

        /// <summary>
        /// The dispatcher of the thread that ran startup. Export jobs are queued on it.
        /// </summary>
        public Dispatcher dispatcher { get; private set; }
        public static VSHEETS vsheets = null;

        /// <summary>
        /// Stored in MarkersApp's static field. OnExport refuses to start while it is non-null.
        /// </summary>
        public ProgressBar exportProgress
        {
            get { return MarkersApp.exportProgress; }
            set { MarkersApp.exportProgress = value; }
        }

        /// <summary>
        /// Only the first call does anything. The host app and logging are set up before the master
        /// is created and given to the service client, which is then started.
        /// </summary>
        public void DoEvvirelPluginStartup()
        {
            if (Instance == null)
            {
                Instance = this;
                dispatcher = Dispatcher.CurrentDispatcher;
                vim.HostApp.set(HostApp.Runtime.Rhino_V41, HostApp.Id.Unknown);
                Logging.InitializeTraceListener();
                String version_info = string.Format("Rhino v.{0}, SDK v.{1}, EXE v.{2}", Rhino.RhinoApp.Version, Rhino.RhinoApp.SdkVersion, Rhino.RhinoApp.ExeVersion);
                SLog.Write(version_info);
                appMaster = new AppRhinoMaster(AppType.Rhino, version_info);
                ServiceClient.Singleton.Init(appMaster);
                ServiceClient.Singleton.Begin(30);

                // Lets assemblies requested at runtime be resolved through the "Rhino" handler.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("Rhino");

                LocaleUtils.InitLocale();
            }
        }



        /// <summary>
        /// Stops the service client only if startup ever ran.
        /// </summary>
        public void Unloading()
        {
            if (Instance != null)
            {
                doShutdown();
            }
        }

        public void doShutdown()
        {
            ServiceClient.Singleton.End();
        }
        /// <summary>
        /// Blank or whitespace names are not broadcast.
        /// </summary>
        public void DocumentOpened(string fileName)
        {
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.OnDocumentOpened, file_name = fileName });
            }
        }
        /// <summary>
        /// Replies with one workset entry per view name from ViewPoints. No views produce an empty
        /// list.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");
            List<string> points = ViewPoints.GetViewListOfPoints();
            ExportNightViewsAndWorksets saved = new ExportNightViewsAndWorksets();
            saved.views = new List<ExportWorkset>();
            foreach (var why in points)
            {
                saved.views.Add(new ExportWorkset { name = why });
            }
            answer(ExportNightViewsAndWorksets.SerializeToBytes(saved));
        }
        /// <summary>
        /// Answers "Protocol conflict" while another export is active. A request that fails to
        /// deserialize is answered with the exception text. Otherwise the progress bar is created,
        /// which claims the busy slot, and the export is queued on the dispatcher. The method
        /// returns before the export runs.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            var current_client = DorviLin.AppCadMasterClient.GetClientRegistryName();
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)amazon.lib.Result.Error, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs export_args = null;
            try
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string exc_str = e.ToString();
                SLog.Write(exc_str);
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)amazon.lib.Result.Error, error_message = exc_str }));
                return;
            }

            exportProgress = new ProgressBar(this, answer, progress);

            MarkersApp.Instance.dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    StringBuilder error_sb = new StringBuilder();
                    Exception exportException = null;
                    ResultInfo resultInfo = ResultInfo.Ok;
                    try
                    {
                        try
                        {
                            Export.DoExport(export_args, exportProgress);
                        }
                        finally
                        {
                            // Close runs even if DoExport throws, and is told whether the user
                            // cancelled.
                            Export.Close(exportProgress.isCanceled);
                        }
                    }
                    catch (Exception e)
                    {
                        exportException = e;
                        error_sb.AppendLine("ERROR while exporting : " + e.ToString());
                        resultInfo = new ResultInfo(Result.Error, string.Format("Export 3D: exception: {0}", e.Message));
                    }
                    finally
                    {
                        // sync end progress and get confirmation
                        exportProgress.End(resultInfo);

                        // error_sb is filled only in the catch. A report is therefore sent only
                        // after an exception, with isInfo false.
                        if (error_sb.Length != 0)
                        {
                            Log.Write(error_sb.ToString());
                            doSendReport(error_sb, exportException == null);
                        }
                    }
                }));
        }

        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnIsSelected");
            bool selected = false;
            try
            {
                // Any exception while reading the selection leaves the answer false.
                selected = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).Any();
            }
            catch (Exception)
            {
            }

            answer(MsgArg.SerializeToBytes(new MsgArg() { asBool = new MsgArgBool() { val = selected } }));
        }

        /// <summary>
        /// Rhino has no sheets, no linked models to merge and no marker operations: these requests are
        /// answered empty, which the service GUI takes as "none".
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }

        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }

        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            answer(null);
        }

        /// <summary>
        /// The report is sent on a thread-pool thread so that it does not hold up the dispatcher.
        /// With isInfo false, the subject is null.
        /// </summary>
        private void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            var product = "Rhino ";
            string report_subject = isInfo ? ExceptionSubmit.MakeSubjectString(product, true) : null;
            ThreadPool.QueueUserWorkItem(
                _state =>
                {
                    ExceptionSubmit.Send(report_subject, error_sb.ToString(), product);
                });
        }

        /// <summary>
        /// Has an empty body.
        /// </summary>
        public void ExitApp(bool isOk)
        {
        }
    }
}
