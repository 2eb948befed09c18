/*
 * Handles one IFC file for the service host. The constructor records the file path and broadcasts
 * that the document is open. An export request then deserializes its arguments, starts a progress
 * bar and runs the load. The exportProgress property also acts as a guard, so a second export or
 * part-export request is answered with a protocol conflict and ends the process. After loading,
 * collected log errors and any failure are sent as a report before the progress bar ends.
 */
using System;
using System.Linq;
using System.Text;
using amazon.lib;
using vim;
using ralveto;
using Evvirel;
using DorviLin;
using System.Windows;
using System.IO.Pipes;

namespace ImportIFC
{
    public class Importer : IProgressBarHolder
    {
        readonly string imported_file_path;

        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// Only informational reports get a built subject; error reports pass null.
        /// </summary>
        private void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            const string project_code = "IFC import";
            ExceptionSubmit.Send(isInfo ? ExceptionSubmit.MakeSubjectString(project_code, true) : null,
              error_sb.ToString(), project_code, null, null, true);
        }


        /// <summary>
        /// Flushes the log before the long load. Collision categories are printed only when IsOk
        /// holds, while the failure text depends separately on IsSucceeded.
        /// </summary>
        void DoExport(string ifc_file_path, ExportArgs exportArgs, ProgressBar pb)
        {
            SLog.Flush();
            var ri = vizIFC_Loader.LoadIfc(exportArgs, ifc_file_path, pb);
            if (ri.IsOk)
            {
                ralveto.Utils.PrintCollisionCats("IFC", new string[] { "IfcWall", "IfcRoof", "IfcWallStandardCase", "IfcSlab", "IfcStair" });
            }

            StringBuilder buf = new StringBuilder();
            Log.GetErrorsString(buf);

            if (!ri.IsSucceeded)
            {
                buf.AppendLine(ri.ToString());
                if (ri.ex is not null)
                    buf.AppendLine(ri.ex.Message);
            }
            // Cleared after copying, so the next collected report starts empty.
            Log.ClearErrors();

            if (buf.Length > 0)
                doSendReport(buf, ri.ex == null);

            pb.End(ri, null);
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // Runs on the dispatcher thread. Both failure paths answer with res -3 before exiting
            // with -1.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
            {
                if (exportProgress is not null)
                {
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                ExportArgs exportArgs = null;
                try
                {
                    exportArgs = ExportArgs.Deserialize(data);
                }
                catch (Exception ex)
                {
                    var exceptionStr = ex.ToString();
                    SLog.Write(exceptionStr);
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = exceptionStr }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                exportProgress = new ProgressBar(this, answer, progress);
                DoExport(imported_file_path, exportArgs, exportProgress);
            });
        }

        /// <summary>
        /// Same checks as OnExport, but the load runs on the calling thread instead of through the
        /// dispatcher.
        /// </summary>
        public void OnPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (exportProgress is not null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                (Application.Current as App).DoExit(-1);
                return;
            }

            ExportArgs exportArgs = null;
            try
            {
                exportArgs = ExportArgs.Deserialize(data);
            }
            catch (Exception ex)
            {
                var exceptionStr = ex.ToString();
                SLog.Write(exceptionStr);
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = exceptionStr }));
                (Application.Current as App).DoExit(-1);
                return;
            }
            exportProgress = new ProgressBar(this, answer, progress);
            DoExport(imported_file_path, exportArgs, exportProgress);
        }

        public void OnActionExit(AppCommon from, byte[] data)
        {

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
            {
                (Application.Current as App).DoExit(-1);
            });
        }

        public void ExitApp(bool isOk)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
            {
                (Application.Current as App).DoExit(isOk ? 0 : -1);
            });
        }

        public Importer(String[] args)
        {
            // App only builds an Importer when at least one argument exists, so index 0 is
            // present.
            imported_file_path = args[0];

            (ServiceClient.Singleton.appMaster as AppMaster).PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.OnDocumentOpened,
                file_name = imported_file_path,
                result = 0
            });
        }
    }
}
