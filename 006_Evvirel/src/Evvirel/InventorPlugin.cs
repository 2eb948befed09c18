/*
 * Hosts the exporter inside Inventor: the constructor wires logging, assembly resolution and the
 * service client, and the service then calls the On... methods with serialized requests and an
 * answer callback. Export and sheet selection are deferred to a dispatcher, so their handlers
 * return before the work runs, while the views query and the selection and merge stubs answer at
 * once. Export errors are logged and sent as a report on a worker thread, and the export is
 * finished through the progress bar whether it succeeds or fails, so the caller receives a result.
 * Document close and activation events are forwarded as broadcasts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using amazon.lib;
using DorviLin;
using Inventor;
using vim;
using System.Text;
using System.Diagnostics;
using ralveto;

namespace Evvirel
{
    public class InventorPlugin : IProgressBarHolder, ICadExporter
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed plug-in.
        /// </summary>
        public static InventorPlugin Instance;
        private Dispatcher _dispatcher;

        private AppInventorMaster appMaster;
        public ApplicationAddInSite m_appSite;
        ProgressBar exportProgress_;

        public Dispatcher dispatcher => _dispatcher;
        public ProgressBar exportProgress
        {
            get { return exportProgress_; }
            set
            {
                exportProgress_ = value;
            }
        }

        public InventorPlugin(ApplicationAddInSite addInSiteObject)
        {
            Instance = this;
            m_appSite = addInSiteObject;
            // Captures the dispatcher of the constructing thread; the dispatcher property hands it
            // out to other code.
            _dispatcher = Dispatcher.CurrentDispatcher;

            ralveto.Utils.LogHelper.InitializeLog("Inventor", null); 

            Log.Write(String.Format("Autodesk Inventor {0}", addInSiteObject.Application.SoftwareVersion.DisplayName));
            vim.HostApp.@set(vim.HostApp.Runtime.Native, vim.HostApp.Id.Inventor);

            // Hooks the embedded-resource loader into the domain's AssemblyResolve event; the
            // string is the prefix the loader builds resource names from.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("EvvirelAddInInventor_2020v5");

            // The master is created before the service client is initialized with it; Begin then
            // starts the client, and the document handlers below broadcast through this same
            // master.
            appMaster = new AppInventorMaster(AppType.Inventor, null);
            ServiceClient.Singleton.Init(appMaster, null);
            ServiceClient.Singleton.Begin(30, false, null);
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            Log.Write("OnExport");
            // A request is refused with res -3 while MarkersApp.Instance still holds an export
            // progress bar, so a second export does not start over a running one.
            if (MarkersApp.Instance.exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs export_args = null;
            // A request that can't be deserialized gets the same -3 code with the exception text,
            // and no progress bar is created for it.
            try
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string strE = e.ToString();
                SLog.Write(strE);
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = strE }));
                return;
            }

            // The progress bar takes the answer callback, so from here on the reply goes through
            // End rather than through answer directly.
            exportProgress = new ProgressBar(this, answer, progress);

            // The export is queued on MarkersApp's dispatcher, and OnExport returns before it
            // runs.
            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                StringBuilder error_sb = new StringBuilder();
                Exception exc = null;
                ResultInfo result = ResultInfo.Ok;

                try
                {
                    Export.DoExport(export_args, exportProgress, m_appSite);
                }
                catch (Exception e)
                {
                    exc = e;
                    error_sb.AppendLine(@"ERROR while exporting : " + e.ToString());
                    result = new ResultInfo(Result.UnexpectedErrorDuringExport, string.Format("Export 3D: exception: {0}", e.Message), null);
                }
                finally
                {
                    // Runs whether the export succeeds or throws, so the caller is answered with
                    // Ok or with UnexpectedErrorDuringExport and the exception message.
                    exportProgress.End(result, null);

                    if (error_sb.Length > 0)
                    {
                        Log.Write(error_sb.ToString());
                        // The builder is filled only in the catch, where exc is also set, so a
                        // report from here goes out with isInfo false and therefore without a
                        // subject.
                        doSendReport(error_sb, exc == null);
                    }
                }
            }));
        }

        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnGetViews");
            // The caller is answered on every path; with no active document views stays unset, and
            // if reading the views throws, the list holds what was added before the error.
            ExportNightViewsAndWorksets listOfViews = new ExportNightViewsAndWorksets();

            try
            {
                if (m_appSite.Application.ActiveDocument != null)
                {
                    listOfViews.views = new List<ExportWorkset>();
                    // A document with fewer than two views is reported as a single "Current View";
                    // otherwise each view contributes its Type as a name, so views of the same
                    // type give repeated names.
                    if (m_appSite.Application.ActiveDocument.Views.Count < 2)
                        listOfViews.views.Add(new ExportWorkset() { name = "Current View"});
                    else
                        foreach (Inventor.View inv_view in m_appSite.Application.ActiveDocument.Views)
                        {
                            listOfViews.views.Add(new ExportWorkset() {name = inv_view.Type.ToString() });
                        }

                }
            }
            catch (Exception e)
            {
                Log.Write("OnGetViews exception occurred: ", e.ToString());
            }
            answer(ExportNightViewsAndWorksets.SerializeToBytes(listOfViews));
        }

        public void ExitApp(bool isOk)
        {
        }

        void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            // A subject is built only for informational reports; the send runs on a thread-pool
            // thread, so the calling thread does not wait on it.
            string product = "Invertor ";
            string report_subject = (isInfo ? ExceptionSubmit.MakeSubjectString(product, true) : null);
            System.Threading.ThreadPool.QueueUserWorkItem((object _state) =>
            {
                ExceptionSubmit.Send(report_subject, error_sb.ToString(), product, null, null);
            });
        }

        public void OnDocumentClose(Document doc, string fullDocName,
                               EventTimingEnum beforeOrAfter,
                               NameValueMap context,
                               out HandlingCodeEnum hendlingCode)
        {
            // The event is marked handled before the timing check, so the out parameter is set on
            // both the before and the after call; only the after call broadcasts, with the full
            // name as both file and model name.
            hendlingCode = HandlingCodeEnum.kEventHandled;
            if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                SLog.Write("OnDocumentClosed: {0}", fullDocName);
                appMaster.PostAsBroadcast(new SMarkerApi() { code = SMarkerApi.Code.OnDocumentClosed, file_name = fullDocName, model_name = fullDocName, result = 0});
            }
        }

        public void OnDocumentActivate(Document doc,
                               EventTimingEnum beforeOrAfter,
                               NameValueMap context,
                               out HandlingCodeEnum hendlingCode)
        {
            // As on close, the out parameter is set first; the broadcast happens only on the after
            // call and only when the document has a display name.
            hendlingCode = HandlingCodeEnum.kEventHandled;
            if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                // The broadcast carries the full document name, as the close broadcast does, so that
                // closing the active document clears it.
                if (doc.DisplayName != null)
                {
                    SLog.Write("OnDocumentActivated: {0}", doc.FullDocumentName);
                    appMaster.PostAsBroadcast(new SMarkerApi() { code = SMarkerApi.Code.OnDocumentOpened, file_name = doc.FullDocumentName, result = 0 });
                }
            }
        }

        /// <summary>
        /// Inventor keeps no selection, merge data or markers for the service: these requests are
        /// answered empty.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer) { answer(null); }

        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try {
                ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);
                ExportParams exportParams = args.export_params;

                // The dialog runs later on the current thread's dispatcher at Background priority,
                // so OnSheets returns first and the answer is sent from inside the callback once
                // the dialog closes; the catch below does not see exceptions thrown there.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    System.Collections.Generic.List<string> filters = new System.Collections.Generic.List<string>();
                    // Sheets chosen in an earlier request, if any, preselect entries in the
                    // window.
                    if (exportParams.string_sheets != null)
                    {
                        filters = exportParams.string_sheets;
                    }

                    var res = LocResources.Resources.ExportToBeldelin;


                    SheetsInv sheetsInv = new SheetsInv(m_appSite);
                    SheetsWindow sheetsWindow = new SheetsWindow(sheetsInv.GetListOfSheets(), filters, exportParams);
                    sheetsWindow.sing0.updateProperties(args.is_online, args.avatarUrl);
                    sheetsWindow.ShowDialog();

                    bool all_seeds = false;
                    System.Collections.Generic.List<SSheet> selected = sheetsWindow.GetSelectedSheets(ref all_seeds);
                    // An empty selection clears both the sheet list and the all-sheets flag;
                    // otherwise the selected sheets' guids replace the list and all_sheets takes
                    // the flag the window reports.
                    if (selected.Count == 0)
                    {
                        exportParams.string_sheets = null;
                        exportParams.all_sheets = false;
                    }
                    else
                    {
                        exportParams.string_sheets = new System.Collections.Generic.List<string>(selected.Count);
                        foreach (SSheet sheet in selected)
                        {
                            exportParams.string_sheets.Add(sheet.guid);
                        }
                        exportParams.all_sheets = all_seeds;
                    }

                    // The reply has is_cancel false whatever the user did; going back is carried
                    // only by is_prev.
                    ExportSheetsDialog retArgs = new ExportSheetsDialog() { export_params = exportParams, is_cancel = false, is_prev = sheetsWindow.prev };
                    answer(ExportSheetsDialog.SerializeToBytes(retArgs));
                }));

            }   
            catch (Exception ex) {
                System.Diagnostics.Trace.TraceError($"OnSheets: {ex.Message}, stack: {ex.StackTrace}");
            }

        }
    }
}
