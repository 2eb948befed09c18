/*
 * Runs one import of the file named on the command line, driven by requests from another process.
 * The constructor stores args[0] as the file path and broadcasts a document-opened marker.
 * OnExport, OnActionExit and ExitApp queue their work on the application's dispatcher, so the
 * import and every exit run on that thread. OnExport accepts one export per instance: it decodes
 * ExportArgs, creates the shared exportProgress, and DoExport loads the file and ends that
 * progress with the result. GetSceneInfo answers separately with serialized scene data or null.
 */
using amazon;
using amazon.lib;
using DorviLin;
using Evvirel;
using System.IO;
using System;
using System.Windows;
using System.Windows.Threading;
using vim;

namespace MellaLor
{
    public class Importer : IProgressBarHolder
    {
        /// <summary>
        /// Set by the constructor from args[0] and later read by DoExport (through OnExport) and by
        /// GetSceneInfo; it stays null when the constructor returns early.
        /// </summary>
        private string imported_file_path;

        /// <summary>
        /// Non-null once an export has started; OnExport relies on this to refuse a second export.
        /// </summary>
        public Evvirel.ProgressBar exportProgress { get; set; }

        /// <summary>
        /// When isInfo is true the report gets a subject built for the "OBJ import" thread;
        /// otherwise a null subject is passed along with the body and the thread name.
        /// </summary>
        private void doSendReport(System.Text.StringBuilder error_sb, bool isInfo)
        {
            string thread = "OBJ import";
            ralveto.ExceptionSubmit.Send(isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(thread, true) : null,
                error_sb.ToString(), thread);
        }

        /// <summary>
        /// The result starts as Failed, so an unsupported extension still ends the progress with a
        /// failure and an explanatory message. Errors logged since the last clear are gathered
        /// before Log.ClearErrors runs, and a report is sent whenever there are such errors or the
        /// load did not succeed; a ".txt" file, for example, produces the unknown-extension line
        /// and a report.
        /// </summary>
        private void DoExport(string ifc_file_path, ExportArgs exportArgs, Evvirel.ProgressBar pb)
        {
            DorviLin.SLog.Flush();
            /// Load from OBJ
            ResultInfo resInfo = new ResultInfo(Result.Failed);

            string ext = Path.GetExtension(ifc_file_path);
            // The extension match ignores case, so ".OBJ" also reaches the loader, as does any
            // extension that PointCloud.IsPointCloudExt accepts.
            if (string.Equals(ext, ".obj", StringComparison.OrdinalIgnoreCase) || ralveto.Utils.PointCloud.IsPointCloudExt(ifc_file_path))
            {
                resInfo = ImportOBJ.LoadOBJ(exportArgs, ifc_file_path, pb);
            }
            else
            {
                Log.Write("Unknown file extension : '{0}'", ext);
                resInfo.info = string.Format("Unknown file extension : '{0}'", ext);
            }

            var sb = new System.Text.StringBuilder();
            Log.GetErrorsString(sb);
            if (!resInfo.IsSucceeded)
            {
                sb.AppendLine(resInfo.ToString());
                if (resInfo.ex != null) sb.AppendLine(resInfo.ex.Message);
            }

            Log.ClearErrors();
            if (sb.Length != 0)
            {
                // The report gets the info subject only when the result carries no exception.
                doSendReport(sb, resInfo.ex == null);
            }

            pb.End(resInfo);
        }

        /// <summary>
        /// Only a PointCloud.GetType result of 2 combined with a successful GetSceneCenter produces
        /// data, and the double-precision center is narrowed to float. Every other case answers
        /// with null instead of an empty message.
        /// </summary>
        internal void GetSceneInfo(System.Action<byte[]> answer)
        {
            using (ralveto.Utils.LogStopwatch.New("GetSceneInfo"))
            {

                string path = this.imported_file_path;
                Log.Write($"file: '{path}'");
                ObjectDescripData info = null;
                switch (ralveto.Utils.PointCloud.GetType(Path.GetExtension(path)))
                {
                    case 0: break;
                    case 1: break;
                    case 2:
                        Vector3d center;
                        if (ImportLAS.GetSceneCenter(path, out center))
                        {
                            info = new ObjectDescripData()
                            {
                                sceneInfo = new SceneInfo()
                                {
                                    center = new Vector3() { x = (float)center.x, y = (float)center.y, z = (float)center.z },
                                }
                            };
                            Log.Write($"scene center: {center}");
                        }
                        else
                        {
                            Log.Write($"error getting GetSceneCenter");
                        }

                        break;
                    default:
                        break;
                }
                if (info == null)
                {
                    Log.Write("no data available");
                }

                answer(info != null ? ObjectDescripData.SerializeToBytes(info) : null);
            }
        }

        /// <summary>
        /// Work is queued on the dispatcher. A call made after exportProgress is set answers res -3
        /// with "Protocol conflict" and exits with -1; undecodable data answers res -3 with the
        /// exception text and exits the same way. Otherwise the answer callback and the progress
        /// interface go into the new ProgressBar, which DoExport ends with the load result.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (exportProgress != null)
                {
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                ExportArgs args = null;
                try
                {
                    args = ExportArgs.Deserialize(data);
                }
                catch (Exception ex)
                {
                    string err_msg = ex.ToString();
                    DorviLin.SLog.Write(err_msg);

                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = err_msg }));

                    (Application.Current as App).DoExit(-1);
                    return;
                }

                exportProgress = new ProgressBar(this, answer, progress);

                DoExport(this.imported_file_path, args, exportProgress);

            }));
        }



        /// <summary>
        /// An exit-action request always closes the application with exit code -1, queued on the
        /// dispatcher.
        /// </summary>
        public void OnActionExit(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                (Application.Current as App).DoExit(-1);
                return;

            }));
        }

        /// <summary>
        /// Maps success to exit code 0 and failure to -1, queued on the dispatcher.
        /// </summary>
        public void ExitApp(bool isOk)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                (Application.Current as App).DoExit(isOk ? 0 : -1);
                return;

            }));
        }

        public Importer(string[] args)
        {
            // With no arguments, the supported point-cloud types are logged, shutdown is requested
            // and nothing is broadcast.
            if (args.Length == 0)
            {
                string LAS_ext = ralveto.Utils.PointCloud.GetTypes();
                SLog.Write("Supported point clouds : " + LAS_ext);
                Application.Current.Shutdown();
                return;
            }

            // Only the first argument is used; the broadcast then reports that document as opened
            // with a DialogResult.None result.
            string f = args[0];
            this.imported_file_path = f;

            (ServiceClient.Singleton.appMaster as AppMaster).PostAsBroadcast(new SMarkerApi()
            {
                code = SMarkerApi.Code.OnDocumentOpened,

                file_name = f,

                result = (int)System.Windows.Forms.DialogResult.None,
            });
        }
    }
}
