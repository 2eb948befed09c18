using System;
using DorviLin;
using Evvirel;
using ralveto;
using vim;

namespace ImportRVM
{
    /// <summary>
    /// Imports the file the program was started with when the service asks for the export. The work
    /// runs through post on the program's thread, and exit ends the program with its exit code. A
    /// second request while one runs is a protocol conflict.
    /// </summary>
    public class Importer : IProgressBarHolder
    {
        readonly string imported_file_path;
        readonly Action<Action> post;
        readonly Action<int> exit;

        public ProgressBar exportProgress { get; set; }

        public Importer(string[] args, Action<Action> post, Action<int> exit)
        {
            imported_file_path = args[0];
            this.post = post;
            this.exit = exit;
            (ServiceClient.Singleton.appMaster as AppMaster)?.PostAsBroadcast(new SMarkerApi()
            {
                code = SMarkerApi.Code.OnDocumentOpened,
                file_name = imported_file_path,
                result = 0
            });
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            post(() =>
            {
                if (exportProgress != null)
                {
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                    exit(-1);
                    return;
                }

                ExportArgs exportArgs;
                try
                {
                    exportArgs = ExportArgs.Deserialize(data);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = ex.ToString() }));
                    exit(-1);
                    return;
                }

                exportProgress = new ProgressBar(this, answer, progress);
                exportProgress.End(RVMLoader.LoadRVM(exportArgs, imported_file_path, exportProgress));
            });
        }

        public void OnActionExit(AppCommon from, byte[] data)
        {
            post(() => exit(-1));
        }

        public void ExitApp(bool isOk)
        {
            post(() => exit(isOk ? 0 : -1));
        }
    }

    public partial class Export
    {
        /// <summary>
        /// The export's progress bar belongs to the Importer, which ends the program (Importer.ExitApp).
        /// </summary>
        public void ExitApp(bool isOk)
        {
        }
    }
}
