/*
 * Drives one import session over the service connection. The constructor takes the file path from
 * the first command-line argument and broadcasts an OnDocumentOpened marker. An export request
 * arrives through OnExport, which runs on the dispatcher, or OnPartExport, which runs on the
 * calling thread. A second request or an undecodable payload is answered with res -3 and the app
 * exits. Otherwise the handler creates the ProgressBar that receives the answer callback and runs
 * DoExport. DoExport loads the 12d file through Loader12d, sends any logged errors or failure text
 * as a report, and ends the progress bar with the result. Exits are queued to the dispatcher.
 */
using amazon.lib;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using vim;
using vimexp;

namespace Import12d
{
    public class Importer : Evvirel.IProgressBarHolder
    {
        /// <summary>
        /// Set once from args[0] and reused by every export request.
        /// </summary>
        string imported_file_path;

        /// <summary>
        /// Non-null once an export has started; any later request sees it set and is treated as a
        /// protocol conflict.
        /// </summary>
        public Evvirel.ProgressBar exportProgress { get; set; }
        void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            var app_id = "Import12d";
            // With isInfo a subject string is built from the app id; otherwise the subject is
            // null.
            ralveto.ExceptionSubmit.Send(isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(app_id) : null, error_sb.ToString(), app_id, null, null, true);
        }

        void DoExport(string ifc_file_path, vim.ExportArgs exportArgs, Evvirel.ProgressBar pb)
        {
            DorviLin.SLog.Flush();

            var result = Loader12d.Load12d(exportArgs, ifc_file_path, pb);

            var sb = new StringBuilder();

            // Logged errors go into the report first, followed by the failure description and the
            // exception message when the load failed.
            Log.GetErrorsString(sb);
            if (!result.IsSucceeded)
            {
                sb.AppendLine(result.ToString());
                if (result.ex != null)
                    sb.AppendLine(result.ex.Message);
            }

            // Errors are cleared after copying so a later report does not repeat them.
            Log.ClearErrors();

            // A report is sent only when something was collected; a successful load with no logged
            // errors sends nothing. isInfo is true when the result carries no exception.
            if (sb.Length != 0)
                doSendReport(sb, result.ex == null);

            // Reached on success and on failure, so the progress bar always receives the result.
            pb.End(result, null);
        }

        public void OnExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            // Queued onto the UI dispatcher, so the request handler returns before the export
            // runs.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                // Only one export is allowed per process: a second request is answered with res -3
                // "Protocol conflict" and the app exits with -1.
                if (exportProgress != null)
                {
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                vim.ExportArgs exportArgs = null;
                try
                {
                    // If the payload fails to deserialize, the caller receives the exception text
                    // with res -3 and the app exits with -1.
                    exportArgs = vim.ExportArgs.Deserialize(data);
                }
                catch (Exception e)
                {
                    var err = e.ToString();
                    DorviLin.SLog.Write(err);
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = err }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                // The answer callback is handed to the progress bar, not called here, on the
                // success path.
                exportProgress = new Evvirel.ProgressBar(this, answer, progress);
                
                DoExport(imported_file_path, exportArgs, exportProgress);
            }));
        }
        
        /// <summary>
        /// Same sequence as OnExport, but it runs directly on the calling thread instead of through
        /// the dispatcher.
        /// </summary>
        public void OnPartExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            {
                if (exportProgress != null)
                {
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                vim.ExportArgs exportArgs = null;
                try
                {
                    exportArgs = vim.ExportArgs.Deserialize(data);
                }
                catch (Exception e)
                {
                    var err = e.ToString();
                    DorviLin.SLog.Write(err);
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = err }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                exportProgress = new Evvirel.ProgressBar(this, answer, progress);
                DoExport(imported_file_path, exportArgs, exportProgress);
            }
        }
        public void OnActionExit(DorviLin.AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                (Application.Current as App).DoExit(-1);
            }));
        }

        public void ExitApp(bool isOk)
        {
            // isOk true exits with 0 and false exits with -1.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                (Application.Current as App).DoExit(isOk ? 0 : -1);
            }));
        }

        public Importer(string[] args)
        {
            // Requires at least one argument; an empty array throws IndexOutOfRangeException.
            imported_file_path = args[0];

            ((DorviLin.AppMaster)DorviLin.ServiceClient.Singleton.appMaster).PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.OnDocumentOpened,
                file_name = imported_file_path,
                result = 0
            });
        }
    }

}
