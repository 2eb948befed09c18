/*
 * Runs scene import jobs for a CAD document. rpcImport deserializes an ExportArgs request on the
 * WPF dispatcher and rejects a second request while Active is set. doImport then opens the project
 * revision, initializes the native WLoader and can build sheet tiles. It weights each scene node
 * by the size of its props files and runs WLoader.ImportScene per node, either inline during tree
 * traversal or afterwards through Parallel.ForEach. Successful node output is renamed to content
 * hashes and registered through appendCadPart under a lock. doEnd disposes the project, sends the
 * serialized result through the stored answer callback and calls App.OpAppExit with the result
 * code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using LitJson;
using evvirel;
using SQLite;
using ralveto;
using ralveto.db;
using vim;
using static amazon.lib.ResultInfo;
using static ralveto.Utils;
using static DorviLin.AppClient;
using ILog = amazon.lib.Log;
using SLog = DorviLin.SLog;
using Utils = ralveto.Utils;


namespace AlvaTec
{
    /// <summary>
    /// Scene-processor master client. One instance handles one import: doImport stores the request,
    /// the answer callback and the progress sink in fields so that doEnd and the per-node callbacks
    /// can reach them.
    /// </summary>
    public class AppSPMaster : DorviLin.AppEditorMasterClient
    {
        /// <summary>
        /// Per-scene state shared between computeProgressScales, the traversal in doImport and
        /// processNode. It holds the tree node, the import result, the progress reported so far and
        /// the absolute transform with the smallest positive scale seen for that ExternalUuid.
        /// </summary>
        class NodeInfo
        {
            internal vim.VimedTreeNode node = null;
            internal ResultInfo res = default;
            internal float progress_value = 0.0f;
            internal Transform_d abs_transform = null;
            /// <summary>
            /// Scale of the stored absolute transform, measured as the length of its X basis
            /// vector; 1 when no transform is stored yet.
            /// </summary>
            internal double MinScale
            {
                get
                {
                    return GetTransformScale(abs_transform);
                }
            }

            /// <summary>
            /// Keeps the transform whose scale is the smallest positive value seen. The first call
            /// stores its argument as given. For example, with a stored scale of 2, a new transform
            /// of scale 0.5 replaces it, while 3 or 0 leaves it unchanged.
            /// </summary>
            internal void UpdateTransform(Transform_d transform)
            {
                if (abs_transform == null)
                {
                    abs_transform = transform;
                    return;
                }

                var curScale = GetTransformScale(transform);
                if (curScale > 0 && curScale < GetTransformScale(abs_transform))
                {
                    abs_transform = transform;
                }
            }

            /// <summary>
            /// Fraction of total import progress owned by this node, taken from node_scales. It
            /// stays 1 when no props sizes could be measured.
            /// </summary>
            internal float progress_scale = 1;
        }

        /// <summary>
        /// Logs available physical memory every TICK_PERIOD_MS milliseconds between Start and
        /// Finish. It reads a performance counter and falls back to GlobalMemoryStatusEx.
        /// </summary>
        static class MemoryInfo
        {
            /// <summary>
            /// Ten seconds between periodic memory log lines.
            /// </summary>
            public const int TICK_PERIOD_MS = 10000;

            /// <summary>
            /// Managed mirror of the Win32 MEMORYSTATUSEX structure. The field order must match the
            /// native layout, and dwLength must hold the structure size before the call.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct MEMORYSTATUSEX
            {
                public uint dwLength;
                public uint dwMemoryLoad;
                public ulong dwTotalPhys;
                public ulong dwAvailPhys;
                public ulong dwTotalPageFile;
                public ulong dwAvailPageFile;
                public ulong dwTotalVirtual;
                public ulong dwAvailVirtual;
                public ulong ullAvailExtendedVirtual;
            }

            /// <summary>
            /// Win32 call that fills MEMORYSTATUSEX. It returns false on failure, in which case the
            /// fields are not used.
            /// </summary>
            [DllImport("Kernel32.dll")]
            public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

            /// <summary>
            /// Written by the counter-creation thread and read by the logging thread and callers,
            /// hence volatile. It stays null if creation fails or has not finished yet.
            /// </summary>
            static volatile System.Diagnostics.PerformanceCounter avail_mem_pc = null;
            /// <summary>
            /// Stop flag for the polling thread, set by Finish.
            /// </summary>
            static volatile bool threadDone = false;

            /// <summary>
            /// Creates the performance counter on a background thread, so a slow or failing counter
            /// setup does not block the caller. The "start" line logged right after may therefore
            /// come from the GlobalMemoryStatusEx fallback. A second background thread logs memory
            /// until threadDone is set.
            /// </summary>
            public static void Start()
            {
                using (Utils.LogStopwatch.New("memoryInfo.Start"))
                {
                    new Thread(new ThreadStart(() =>
                    {
                        try
                        {
                            avail_mem_pc = new System.Diagnostics.PerformanceCounter("Memory", "Available Bytes", true);
                            SLog.Write("mem counter created");
                        }
                        catch (Exception exc)
                        {
                            // Creation failed, so avail_mem_pc stays null and getAvailMem always
                            // uses GlobalMemoryStatusEx. The message tells the user how to rebuild
                            // the performance counter registry.
                            SLog.Write("Failed to create Performance counter ('Memory', 'Available Bytes') [{0}].\nPlease click Start, type cmd right click cmd.exe, and select Run as administrator. At the prompt, type lodctr /r and press ENTER.", exc.Message);
                        }
                    }))
                    { IsBackground = true }.Start();

                    SLog.Write("start: mem: avail: " + getAvailMem().ToMBString());
                    new Thread(new ThreadStart(() =>
                    {
                        // The flag is checked only after each sleep, so the thread may log one
                        // more line after Finish.
                        while (!threadDone)
                        {
                            Thread.Sleep(TICK_PERIOD_MS);
                            ILog.Write("mem: avail: " + getAvailMem().ToMBString());
                        }
                    }))
                    { IsBackground = true }.Start();
                }
            }

            /// <summary>
            /// Logs a final value, disposes the counter and signals the polling thread to stop.
            /// doEnd calls it at the end of every import.
            /// </summary>
            public static void Finish()
            {
                ILog.Write("finish:  mem: avail: " + getAvailMem().ToMBString());
                if (avail_mem_pc != null)
                {
                    try
                    {
                        avail_mem_pc.Dispose();
                    }
                    catch
                    { }
                }
                threadDone = true;
            }

            /// <summary>
            /// Returns available physical memory in bytes. It tries the performance counter first,
            /// then GlobalMemoryStatusEx, and finally a fixed value, swallowing any exception from
            /// either source.
            /// </summary>
            public static Int64 getAvailMem()
            {
                // this can't work on some systems for some reason
                // https://support.microsoft.com/en-la/kb/943296
                // https://stackoverflow.com/a/38664883
                // https://support.microsoft.com/en-GB/kb/300956 (manual)
                try
                {
                    if (avail_mem_pc != null)
                    {
                        // NextValue yields a float count of bytes, which is rounded to Int64.
                        return Convert.ToInt64(avail_mem_pc.NextValue());
                    }
                }
                catch
                { }

                // alternative method
                try
                {
                    // The API requires dwLength to hold the marshalled size of the structure
                    // before the call.
                    var memStatus = new MemoryInfo.MEMORYSTATUSEX() { dwLength = (uint)Marshal.SizeOf(typeof(MemoryInfo.MEMORYSTATUSEX)) };
                    if (MemoryInfo.GlobalMemoryStatusEx(ref memStatus))
                    {
                        return (long)memStatus.dwAvailPhys;
                    }
                }
                catch
                { }

                // Last resort when both sources fail: 64 * 1024 * 1024 * 1024 = 68,719,476,736
                // bytes (64 GiB). The trailing L makes the final multiplication 64-bit, so it does
                // not overflow int.
                return 64 * 1024 * 1024 * 1024L;
            }
        }

        /// <summary>
        /// Caller passed to doImport. It is only stored here.
        /// </summary>
        private DorviLin.AppCommon appOwner;
        /// <summary>
        /// Request being processed. doEnd writes the result code and messages into it and
        /// serializes it back as the answer.
        /// </summary>
        private ExportArgs export_args;
        /// <summary>
        /// Reply callback for the current request. doEnd clears it before replying, so later doEnd
        /// calls return without replying again.
        /// </summary>
        private Action<byte[]> import_answer;
        /// <summary>
        /// Progress sink for the current import. The progress callbacks read and write it under
        /// progress_locker.
        /// </summary>
        private ProgressAsyncInterface import_progress;
        /// <summary>
        /// Project opened by doImport and disposed by doEnd before the reply.
        /// </summary>
        private Project project;
        /// <summary>
        /// Set when "low_mem" is present on the command line. It forces sequential scene
        /// processing.
        /// </summary>
        private bool low_mem;

        /// <summary>
        /// Set when an import starts. Nothing in this class sets it back to false, so any later
        /// rpcImport call is answered with ProtocolConflict.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Input for one sheet: its source image path and, if there is one, the tiles layout file
        /// of the previous sheet version.
        /// </summary>
        struct TileSheetInputData
        {
            public string filePath;
            public string srcTileDescPath;
        }

        /// <summary>
        /// Fills sheetFiles.list with a SheetInfo for each sheet whose image file exists. With
        /// b_crc set, it also computes a CRC for each file. Missing files are logged and skipped. A
        /// CRC of 0 is treated as a hashing failure, so that sheet is left out. An empty filePath
        /// throws and aborts the whole extraction.
        /// </summary>
        private void ExtractSheets(List<TileSheetInputData> sheets, bool filter, bool b_crc, SheetTiles sheetFiles)
        {
            // One 4 KiB buffer reused by Hash.file for every file.
            byte[] crc_buff = new byte[4096];
            // Replaces any previous list. The capacity is the input count, although fewer entries
            // may be added.
            sheetFiles.list = new List<SheetInfo>(sheets.Count);
            foreach (var sheet in sheets)
            {
                string filePath;

                if (!string.IsNullOrEmpty(sheet.filePath))
                {
                    filePath = sheet.filePath;
                }
                else
                {
                    // The exception propagates out of MakeSheetTiles. When called from doImport it
                    // ends the import with ProtocolConflict.
                    throw new NotImplementedException("sheet.filePath is null");
                }

                if (File.Exists(filePath))
                {
                    ulong crc = 0;
                    if (b_crc)
                    {
                        crc = Hash.file(filePath, -1, crc_buff);
                        if (crc == 0)
                        {
                            ILog.Warning("ExtractSheets : failed to calc crc");
                            continue;
                        }
                    }

                    sheetFiles.list.Add(new SheetInfo() { image_path = filePath, src_tile_desc_path = sheet.srcTileDescPath, crc = crc });
                }
                else
                {
                    ILog.Write("Sheet file not found : '" + filePath + "'");
                }
            }
        }

        /// <summary>
        /// Builds tiles for every tile sheet in the current branch. The sheet list is serialized
        /// into a temporary file whose path is handed to the native WLoader.MakeSheetsTiles. Sheet
        /// locations are updated only when that call does not return a negative code.
        /// </summary>
        private void MakeSheetTiles()
        {
            using (Utils.LogStopwatch.New("MakeSheetTiles"))
            {
                if (project == null)
                {
                    ILog.Write("No project");
                    return;
                }

                var sheets = project.GetTileSheetsInBranch();
                List<TileSheetInputData> l = new List<TileSheetInputData>();
                foreach (var item in sheets)
                {
                    var sheet = item.Item1;
                    var prevSheet = item.Item2;
                    // Layout path of the previous sheet version, passed on as srcTileDescPath. It
                    // is null when there is no previous sheet.
                    var prevTilesDescFile = prevSheet?.body.CommonPath(Project.ContentSubtype.TilesLayout);
                    if (prevTilesDescFile != null)
                    {
                        ILog.Write("Checking for existing tiles: " + prevTilesDescFile);
                    }

                    TileSheetInputData tsid = new TileSheetInputData() { filePath = sheet.body.GetPathToSourceImage(), srcTileDescPath = prevTilesDescFile };
                    l.Add(tsid);
                }

                SheetTiles st = new SheetTiles();
                // Branch root stored in the serialized data together with the sheet list.
                st.branch_folder = project.CurrentBranchFolderPath();
                ExtractSheets(l, true, true, st);

                // No existing image files means nothing is serialized and SetSheetDesc is not run.
                if (st.list.Count == 0)
                {
                    ILog.Write("No image sheets found");
                    return;
                }

                var tmpFile = Path.GetTempFileName();
                using (var fs = File.Create(tmpFile))
                {
                    SheetTiles.Serialize(fs, st);
                }
                // A negative return is an error code. It is logged and the sheet locations are
                // left as they were.
                int ret = WLoader.MakeSheetsTiles(tmpFile);
                if (ret < 0)
                {
                    ILog.Write(string.Format("error while MakeSheetsTiles : ({0})", ret));
                    return;
                }

                // Every sheet from the branch is passed on, including sheets that ExtractSheets
                // skipped. SetSheetDesc ignores those whose tiles file does not exist.
                SetSheetDesc(sheets.Select(item => item.Item1).ToList());
            }
        }

        /// <summary>
        /// Relative path of a tiles file inside the branch: .sheets, then SSheet.TILES_FOLDER, then
        /// the given name.
        /// </summary>
        string MakeSheetPath(string nameOrPath)
        {
            return Path.Combine(Path.Combine(".sheets", SSheet.TILES_FOLDER), nameOrPath);
        }

        /// <summary>
        /// Groups sheets by the expected tiles file, built from the file name (without extension)
        /// of each sheet's TilesLayout path. Sheets that share a name therefore share one file. For
        /// each group whose file exists in the branch folder, the current layout locations are
        /// collected, refreshed through Utils.UpdateItemLocations and written back to each sheet.
        /// </summary>
        void SetSheetDesc(List<Project.Sheet> lst)
        {
            if (project == null)
            {
                ILog.Write("no project");
                return;
            }

            var pathToBranchOfDoc = new Dictionary<string, List<Project.Sheet>>();
            foreach (var sheet in lst)
            {
                string fileName = string.Empty;
                try
                {
                    // FullLocalPath and the steps after it can throw. The per-sheet catch logs
                    // once and continues with the next sheet.
                    fileName = Path.GetFileNameWithoutExtension(sheet.body.FullLocalPath(Project.ContentSubtype.TilesLayout, null));
                    if (string.IsNullOrEmpty(fileName))
                    {
                        // WriteOnce keeps repeated entries from flooding the log when many sheets
                        // have no layout path.
                        ILog.WriteOnce("SetSheetsDesc : skip sheet with no path");
                        continue;
                    }

                    var g = MakeSheetPath(fileName);

                    List<Project.Sheet> l;
                    // Appends to an existing group or starts a new one keyed by the relative tiles
                    // path.
                    if (pathToBranchOfDoc.TryGetValue(g, out l))
                    {
                        l.Add(sheet);
                    }
                    else
                    {
                        pathToBranchOfDoc.Add(g, new List<Project.Sheet>() { sheet });
                    }
                }
                catch (Exception ex)
                {
                    ILog.WriteOnce("Error at SetSheetsDesc.iterate : sheet : '" + fileName + "', " + ex.Message);
                }
            }

            foreach (var sheet in pathToBranchOfDoc)
            {
                var f = System.IO.Path.Combine(project.CurrentBranchFolderPath(), sheet.Key);
                // Groups whose tiles file is missing keep their old locations; only the relative
                // path is logged.
                if (File.Exists(f))
                {
                    var locations = new List<ItemLocation>();
                    foreach (var item in sheet.Value)
                    {
                        // Each sheet is read as a Project.Document to reach the location stored
                        // for its TilesLayout subtype.
                        var id = ((Project.Document)item).Body.GetIndexBySubtype(Project.ContentSubtype.TilesLayout);
                        var location = ((Project.Document)item).Body.GetLocation(id);
                        locations.Add(location);
                    }

                    // The loop below reads locations[i] back for sheet.Value[i]. It relies on the
                    // list keeping the same order as the group after this call.
                    Utils.UpdateItemLocations(locations, sheet.Key, project.CurrentBranchFolderPath(), true);

                    for (int i = 0; i < sheet.Value.Count; i++)
                    {
                        var item = sheet.Value[i];
                        var id = ((Project.Document)item).Body.GetIndexBySubtype(Project.ContentSubtype.TilesLayout);
                        var l = locations[i];
                        ((Project.Document)item).Body.UpdateLocation(id, l);
                    }
                }
                else
                {
                    ILog.Write("SetSheetsDesc : File not found '{0}'", project.toRelPath((f)));
                }
            }
        }

        /// <summary>
        /// Entry point for an import request. The work is posted to the WPF dispatcher, so the
        /// checks and the start of the import run on the UI thread. Conflicts and malformed data
        /// are answered at once through answer; otherwise the import starts once
        /// webShareOnlineRequestState invokes its callback.
        /// </summary>
        public void rpcImport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action
                    (
                    () =>
                    {
                        // Only one import per instance; a second request is answered with
                        // ProtocolConflict and not processed.
                        if (this.Active)
                        {
                            answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = (int)Result.ProtocolConflict, error_message = "Protocol conflict" }));
                            return;
                        }

                        // This local shadows the field of the same name. doImport copies it into
                        // the field.
                        ExportArgs export_args = null;
                        try
                        {
                            export_args = ExportArgs.Deserialize(data);
                        }
                        catch (Exception exc)
                        {
                            string errorStr = exc.ToString();
                            SLog.Write(errorStr);
                            // The full exception text goes back as error_message so the caller
                            // sees why deserialization failed.
                            answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = (int)Result.ProtocolConflict, error_message = errorStr }));
                            return;
                        }

                        // Set only after the request parsed, so a malformed request does not block
                        // a later valid one.
                        Active = true;

                        App.THIS.HostStartup("scene_processor", false);
                        // The import itself runs inside the callback passed here, not directly in
                        // the dispatcher action.
                        webShareOnlineRequestState(() =>
                        {
                            ILog.Write("rpcImport: {0}", JsonMapper.ToJson(export_args));

                            // With this development flag a modal message box appears first, and
                            // doImport waits until it is closed.
                            if (export_args.export_params.DevelHasFlags(ExportParams.DevelFlags.msgbox_demo))
                            {
                                System.Windows.MessageBox.Show($"AlvaTec doImport");
                            }

                            doImport(from, export_args, answer, progress);
                        });
                    }
                    )
                );
        }

        /// <summary>
        /// Runs the base connection handling before the online-state setup for the connected app.
        /// </summary>
        public override void OnConnected(DorviLin.AppClient app)
        {
            base.OnConnected(app);
            webShareOnlineOnConnected(app);
        }

        /// <summary>
        /// Declares itself as an SP application, version 5.0, and reads the low_mem switch from the
        /// command line.
        /// </summary>
        public AppSPMaster(string[] args) : base(new DorviLin.AppConfig { type = DorviLin.AppType.SP, major_version = 5, minor_version = 0 })
        {
            //para "low_mem" in import parameters
            if (args != null && args.Length == 1)
            {
                //application can send params for both master and slave in one argument, so split it here
                args = args[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            string low_mem_str;
            // Only the presence of the parameter matters; its value is ignored.
            if (ralveto.Utils.GetCmdLineParam(args, "low_mem", out low_mem_str))
            {
                low_mem = true;
            }
        }

        /// <summary>
        /// Finishes an import. It stops memory logging, takes and clears the stored answer, and
        /// returns early when there is none (as in dbgImport, or after an earlier doEnd). Otherwise
        /// it disposes the project, writes the result into export_args, replies and exits with the
        /// result code as exit code.
        /// </summary>
        void doEnd(ResultInfo resInfo)
        {
            MemoryInfo.Finish();

            //reset action
            var answer = this.import_answer;
            this.import_answer = null;
            if (answer == null)
            {
                return;
            }

            // The project is disposed before the reply is sent and the app exits.
            if (project != null && !project.IsDisposed)
            {
                project.Dispose();
                project = null;
            }

            export_args.res = (int)resInfo.res;
            export_args.error_message = resInfo.info;
            export_args.user_message = resInfo.user_info;

            ILog.Write("Answer: {0}", resInfo);
            answer(ExportArgs.SerializeToBytes(export_args));
            // The numeric Result value becomes the process exit code.
            App.OpAppExit((int)resInfo.res);
        }

        /// <summary>
        /// Point size used when the editor settings hold none.
        /// </summary>
        private const float defaultCloudPointSize = 0.1f;

        /// <summary>
        /// Registers one CAD part in the project. If a "scene" definition file exists in the part
        /// folder, every blob and then the definition itself are renamed to their content hash and
        /// sorted into location lists. If there is neither a scene nor loc_props, an empty
        /// placeholder part is registered and FileNotFound is returned. Any exception becomes
        /// ProtocolConflict.
        /// </summary>
        private ResultInfo appendCadPart(string externalUUID, string cadPartName, string branchLocalFolder, CadPartLocation loc_props)
        {
            // processNode can run on several threads at once, so project updates and file renames
            // go through this lock one at a time.
            lock (appendCadPartLocker)
            {
                try
                {
                    CadPartLocation loc_scene = null;
                    CadPartLocation loc_blob_mat = null;
                    CadPartLocation loc_blob_geom = null;
                    CadPartLocation loc_blob_geom_wire = null;
                    CadPartLocation loc_blob_xobject = null;
                    CadPartLocation loc_blob_acad3d = null;
                    CadPartLocation loc_blob_bitmap = null;

                    // GetRelativeFolderPath
                    string branch = branchLocalFolder;
                    // Makes the folder relative to the branch. For example, branch_folder "B" and
                    // branchLocalFolder "B\\parts" give branch "parts"; the + 1 drops the
                    // separator. A folder without the prefix is used as the relative branch, and
                    // branch_folder is prepended directly to build the local path.
                    if (!String.IsNullOrEmpty(project.currentProjectRev.branch_folder))
                    {
                        if (branchLocalFolder.StartsWith(project.currentProjectRev.branch_folder))
                        {
                            int branch_len = project.currentProjectRev.branch_folder.Length;
                            branch = branchLocalFolder.Substring(branch_len + 1);
                        }
                        else
                        {
                            ILog.Write("ACTUNG! branchLocalFolder must starts with branch name");
                            branch = branchLocalFolder;
                            branchLocalFolder = project.currentProjectRev.branch_folder + branchLocalFolder;
                        }
                    }

                    // The scene definition is the file named "scene" in Prj4_FolderPath combined
                    // with branchLocalFolder.
                    string defFilePath = Path.Combine(Path.Combine(project.Prj4_FolderPath(), branchLocalFolder), "scene");
                    if (File.Exists(defFilePath))
                    {
                        /*
                         * 
                         * 3dscene files will be renamed in db as a file_name will have a corresponding hash. Path will remain same
                         * 
                         */

                        Scene3Def sceneDef = null;
                        // If TryIO returns without setting sceneDef, the loop below throws, and
                        // the outer catch turns that into ProtocolConflict.
                        Utils.TryIO(() =>
                        {
                            using (var s = File.Open(defFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                sceneDef = Scene3Def.Deserialize(s);
                            }
                        }, "open scene def");

                        // rename in db
                        foreach (var blob in sceneDef.blobs)
                        {
                            var blob_orig_path = Path.Combine(Path.Combine(project.Prj4_FolderPath(), branchLocalFolder), blob.path);
                            // Each blob is renamed to the decimal string of its hash. The new path
                            // is stored back into sceneDef, which is rewritten below.
                            blob.hash = Hash.file(blob_orig_path); 
                            blob.path = (blob.hash).ToString();
                            var blob_new_path = Path.Combine(Path.Combine(project.Prj4_FolderPath(), branchLocalFolder), blob.path);
                            Utils.TryMove(blob_orig_path, blob_new_path, true, project.CurrentBranchFolderPath());

                            // The size is read from the moved file, so it must come after TryMove.
                            var il = new ItemLocation() { file_name = blob.path, hash = blob.hash, size = new System.IO.FileInfo(blob_new_path).Length };
                            // content_type bits are tested in this order and the first match wins.
                            // For example, a value of 12 (bits 4 and 8) goes only to
                            // loc_blob_geom. Blobs with none of the tested bits go to
                            // loc_blob_mat.
                            if (0 != (blob.content_type & 4))
                            {
                                if (loc_blob_geom == null)
                                {
                                    // Each location list is created on first use, so kinds with no
                                    // blobs stay null when passed to Prj5_AddCadPart.
                                    loc_blob_geom = CadPartLocation.CreateEmpty(branch, 0);
                                }
                                loc_blob_geom.items.Add(il);
                            }
                            else if (0 != (blob.content_type & 8))
                            {
                                if (loc_blob_geom_wire == null)
                                {
                                    loc_blob_geom_wire = CadPartLocation.CreateEmpty(branch, 0);
                                }
                                loc_blob_geom_wire.items.Add(il);
                            }
                            else if (0 != (blob.content_type & 16))
                            {
                                if (loc_blob_xobject == null)
                                {
                                    loc_blob_xobject = CadPartLocation.CreateEmpty(branch, 0);
                                }
                                loc_blob_xobject.items.Add(il);
                            }
                            else if (0 != (blob.content_type & 2048))
                            {
                                if (loc_blob_acad3d == null)
                                {
                                    loc_blob_acad3d = CadPartLocation.CreateEmpty(branch, 0);
                                }
                                loc_blob_acad3d.items.Add(il);
                            }
                            else if (0 != (blob.content_type & 4096))
                            {
                                if (loc_blob_bitmap == null)
                                {
                                    loc_blob_bitmap = CadPartLocation.CreateEmpty(branch, 0);
                                }
                                loc_blob_bitmap.items.Add(il);
                            }
                            else
                            {
                                if (loc_blob_mat == null)
                                {
                                    loc_blob_mat = CadPartLocation.CreateEmpty(branch, 0);
                                }
                                // Only the fallback blobs and the scene file get cloud_flags = 1.
                                il.cloud_flags = 1;
                                loc_blob_mat.items.Add(il);
                            }
                        }

                        // scene file
                        File.Delete(defFilePath);
                        using (FileStream fs = File.Create(defFilePath))
                        {
                            Scene3Def.Serialize(fs, sceneDef);
                        }

                        // The definition file is also renamed to its own hash and becomes the
                        // single item of loc_scene.
                        ulong file_hash = Hash.file(defFilePath);
                        string orig_path = Path.Combine(Path.Combine(project.Prj4_FolderPath(), branchLocalFolder), file_hash.ToString());
                        Utils.TryMove(defFilePath, orig_path, true, project.CurrentBranchFolderPath());
                        loc_scene = CadPartLocation.CreateEmpty(branch, 0);
                        loc_scene.items.Add(new ItemLocation() { file_name = file_hash.ToString(), hash = file_hash, size = new System.IO.FileInfo(orig_path).Length, cloud_flags = 1 });
                    }
                    else if (loc_props == null)
                    {
                        // Placeholder registration: only the UUID and name, every location null,
                        // and the final argument true.
                        project.Prj5_AddCadPart(externalUUID,
                                                new List<string>() { cadPartName },
                                                                    null, null, null,
                                                                    null, null, null,
                                                                    null, null, true);
                        return new ResultInfo(amazon.lib.Result.FileNotFound, "Neither 3d scene, no props", null);
                    }

                    // When there is no scene file, loc_scene and every blob list stay null, and
                    // only loc_props is registered.
                    project.Prj5_AddCadPart(externalUUID,
                                            new List<string>() { cadPartName },
                                                                loc_props, loc_scene, loc_blob_mat,
                                                                loc_blob_geom, loc_blob_geom_wire, loc_blob_xobject,
                                                                loc_blob_acad3d, loc_blob_bitmap, false
                                                                );
                }
                catch (Exception ex)
                {
                    ILog.Write(ex.ToString());
                    return new ResultInfo(amazon.lib.Result.ProtocolConflict, ex.Message, ex);
                }
            }
            // Reached after either registration path that did not return early, including the case
            // where a scene file was processed.
            return Ok;
        }

        /// <summary>
        /// Picks the revision of this CAD to use as the import baseline. It prefers the last Main
        /// revision in list order, then the highest-numbered Recovery revision. It returns null
        /// when there is no revision, the chosen CAD has no link, or the chosen CAD has the same id
        /// and LinkId as the current one.
        /// </summary>
        ProjectRev findPrevCadRevizion(Project prj, Project.Cad cad)
        {
            var revisions = cad.Revisions();
            var count = revisions.Count;
            if (count == 0)
            {
                return null;
            }

            Project.Cad prevCad = null;

            // FindLast depends on the order in which Revisions returns entries.
            var lastRev = revisions.FindLast(r => r.branch_type == ProjectBranchType.Main);
            if (lastRev != null)
            {
                prevCad = prj.Prj4_GetCad(cad.UUID, lastRev);
            }

            // The Recovery search also runs when a Main revision exists but Prj4_GetCad finds no
            // CAD for it.
            if (prevCad == null)
            {
                int rev_number = -1;
                ProjectRev maxRev = null;
                foreach (var r in revisions)
                {
                    if (r.branch_type == ProjectBranchType.Recovery && r.number > rev_number)
                    {
                        rev_number = r.number;
                        maxRev = r;
                    }
                }

                if (maxRev != null)
                {
                    prevCad = prj.Prj4_GetCad(cad.UUID, maxRev);
                }
                else
                {
                    ILog.Write("findPrevCad : main_rev not found");
                    return null;
                }
            }

            // The null-conditional also covers a null result from the Recovery lookup.
            if (prevCad?.link == null)
            {
                ILog.Write("No link at prevCad");
                return null;
            }


            // Identical CAD and link means there is nothing to compare against.
            if (prevCad.id == cad.id && prevCad.LinkId == cad.LinkId)
            {
                ILog.Write("prev cad link same as current");
                return null;
            }

            return prevCad.Revision();
        }

        /// <summary>
        /// Returns the local path of the first scene-definition item of the node's CadPart in the
        /// given revision, or null. With checkRevisionId set, the definition must have been written
        /// in that exact revision. doImport uses this mode on the current revision to detect parts
        /// already imported there, and uses the plain mode with the baseline revision to give
        /// ImportScene an earlier definition.
        /// </summary>
        string findPrevSceneDef(Project prj, VimedTreeNode node, ProjectRev prevCadRev, bool silent = false, bool checkRevisionId = false)
        {
            if (prevCadRev == null)
            {
                return null;
            }

            var prevCadPart = prj.Prj5_GetCadPart(node.ExternalUuid, prevCadRev);
            if (prevCadPart != null)
            {
                if (prevCadPart.scene_definition == null)
                {
                    if (!silent)
                    {
                        ILog.Write("No sceneDef for node: '" + node.DisplayName + "'");
                    }
                    return null;
                }
                if (checkRevisionId && prevCadPart.scene_definition.revision_id != prevCadRev.id)
                {
                    return null;
                }
                return prevCadPart.scene_definition.FullLocalPathByIndex(0);
            }
            return null;
        }

        /// <summary>
        /// Returns the project content of the given type together with a result. For a remote
        /// project with non-empty content, it first downloads item 0 while a cancel listener is
        /// registered on progress. Null or empty content comes back with Ok. A failed download
        /// still returns the content, with the failure in the result.
        /// </summary>
        private static async Task<ValueTuple<Project.IContent, ResultInfo>> GetContent(Project project, ContentType type, ProgressAsyncInterface progress, int indx = 0)
        {
            ResultInfo res = Ok;
            var content = project.GetContent(type);
            if (content != null && !content.IsEmpty(0))
            {
                if (!project.IsLocal)
                {
                    var progressUpdate = new ProgressAsync(prs => { });
                    Action cancel = () =>
                    {
                        progressUpdate.CancelRequest();
                    };

                    progress.AddCancelRequestListener(cancel);
                    var result = await RevisionControl.DownloadContentByIndexAsync(content, 0, null, -1);
                    res = result.Item1;
                    progress.RemCancelRequestListener(cancel);
                    // Cancellation is checked only after the download returns; then the content is
                    // dropped and ActionCancel is reported.
                    if (progress.isCancelRequest())
                    {
                        return (null, new ResultInfo(Result.ActionCancel));
                    }
                }
            }

            return (content, res);
        }

        /// <summary>
        /// Walks the CAD link tree, passing each node's absolute transform down as the parent
        /// object. The first visit of an ExternalUuid measures the sizes of the props file and its
        /// .vimexp sibling and records a NodeInfo in processedNodes; repeated visits count 0 bytes
        /// and only tighten the stored transform. Each node's share is its bytes over the total,
        /// e.g. 300 and 100 bytes give 0.75 and 0.25. Returns the total byte count.
        /// </summary>
        private float computeProgressScales(Project.Cad cad, List<Project.CadPart> cad_parts, Dictionary<ulong, float> node_scales)
        {
            int numNodes = 0;
            float total_len = 0;
            Dictionary<ulong, float> node_scales_tmp = new Dictionary<ulong, float>();

            cad.link.traverseNodes(delegate (VimedTreeNode node, object parent)
            {
                // The value returned at the end becomes the parent argument of this node's
                // children, so transforms build up from the root, which gets null.
                var absTranform = Transform_d.RelToAbs(parent as Transform_d, node.transform);
                float curScenePropsLength = 0;
                if (string.IsNullOrEmpty(node.ExternalUuid))
                {
                    ILog.Write("node skipped. ExternalUuid is null");
                }
                else
                {
                    NodeInfo nodeInfo;
                    // processedNodes is an instance field, so entries stay after this call and are
                    // read again during the import traversal.
                    if (!processedNodes.TryGetValue(node.ExternalUuid, out nodeInfo))
                    {
                        try
                        {
                            var cadPart = project.Prj5_GetCadPart(node.ExternalUuid);

                            if (cadPart == null)
                            {
                                curScenePropsLength = 0;
                            }
                            else
                            {
                                var propsPath = cadPart.scene_props.FullLocalPathByIndex(0);
                                var deprecatedPropsPath = Path.ChangeExtension(propsPath, ".vimexp");
                                if (!string.IsNullOrEmpty(propsPath))
                                {
                                    try
                                    {
                                        if (File.Exists(propsPath))
                                        {
                                            curScenePropsLength = new FileInfo(propsPath).Length;
                                        }
                                        if (File.Exists(deprecatedPropsPath))
                                        {
                                            curScenePropsLength += new FileInfo(deprecatedPropsPath).Length;
                                        }
                                    }
                                    catch
                                    { }

                                    // A node is recorded only when its props path is non-empty. A
                                    // UUID without a CadPart or path is measured again, as 0
                                    // bytes, on each visit.
                                    processedNodes.Add(node.ExternalUuid, new NodeInfo() { abs_transform = absTranform });
                                }
                                else
                                {
                                    ILog.Write("propsPath is null");
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            ILog.Write(exc.Message);
                        }
                    }
                    else
                    {
                        node.userData = new float[1];
                        nodeInfo.UpdateTransform(absTranform);
                    }

                    // Keyed by unique_id, so each occurrence of a shared part has its own entry
                    // and repeats contribute 0.
                    node_scales_tmp[node.unique_id] = curScenePropsLength;
                    total_len += curScenePropsLength;
                }

                numNodes++;
                return absTranform;
            },
            null, 99999);

            // When no bytes were measured, node_scales stays empty. doImport then gives every node
            // scale 1 and, with no positive scales, runs sequentially.
            if (total_len > 0)
            {
                foreach (var curLenInfo in node_scales_tmp)
                {
                    node_scales[curLenInfo.Key] = curLenInfo.Value / total_len;
                }
            }

            return total_len;
        }

        /// <summary>
        /// Splits the EntityAttribValue and Value tables of an SQLite database into numbered
        /// tables. Consecutive attribute ids are grouped until a table exceeds max_row_count_pc
        /// rows, and each Attrib row records its table number. After commit, the original tables
        /// are dropped and the file is compacted. Any exception is logged and swallowed.
        /// </summary>
        private void makePropsSeparate(string dbPath)
        {
            try
            {
                ILog.Write("makePropsSeparate: {0}", dbPath);

                using (var dbc = new SQLiteConnection(dbPath, true) { })
                {
                    dbc.BeginTransaction();
                    // Indexes on the source tables speed up the per-attribute selects below.
                    dbc.Execute("CREATE INDEX IF NOT EXISTS HiParent on Hierarhy (parent)");

                    dbc.Execute("CREATE INDEX IF NOT EXISTS EAViEntityId on EntityAttribValue (entity_id)");
                    dbc.Execute("CREATE INDEX IF NOT EXISTS EAViAttribId on EntityAttribValue (attrib_id)");

                    // Row limit per table is two thirds of (largest Hierarhy id + 1), at least
                    // 10000. For example, a largest id of 29999 gives 30000 * 2 / 3 = 20000.
                    int max_row_count_pc = (dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy") + 1) * 2 / 3;
                    if (max_row_count_pc < 10000)
                    {
                        max_row_count_pc = 10000;
                    }

                    int max_attrib_id = dbc.ExecuteScalar<int>("SELECT MAX(attrib_id) FROM EntityAttribValue");

                    int table_num = 1;
                    int cur_row_count = 0;
                    string table_eav_name = null;
                    string table_val_name = null;

                    // Indexes the current table. The attrib_id index is skipped when the table
                    // holds a single attribute. It reads table_num, so it must run before
                    // table_num is incremented.
                    Action<bool> create_eav_val_indexes = delegate (bool one_attrib_in_table)
                    {
                        if (table_eav_name != null)
                        {
                            dbc.Execute($"CREATE INDEX EAViEntityId{table_num} on {table_eav_name} (entity_id)");
                            if (!one_attrib_in_table)
                            {
                                dbc.Execute($"CREATE INDEX EAViAttribId{table_num} on {table_eav_name} (attrib_id)");
                            }
                        }
                    };

                    int attribs_per_table = 0;
                    for (int cur_attrib_id = 1; cur_attrib_id <= max_attrib_id; cur_attrib_id++)
                    {
                        var attrib = dbc.Find<Attrib>(cur_attrib_id);
                        attrib.table_num = table_num;
                        dbc.Update(attrib);

                        attribs_per_table++;
                        
                        // A zero row count marks that a new pair of numbered tables is needed,
                        // both at the start and after a table was closed.
                        if (cur_row_count == 0)
                        {
                            table_eav_name = "EntityAttribValue" + table_num;
                            dbc.Execute($"CREATE TABLE {table_eav_name} ('id' integer primary key autoincrement not null, 'entity_id' integer, 'attrib_id' integer, 'value_id' integer)");

                            table_val_name = "Value" + table_num;
                            dbc.Execute($"CREATE TABLE {table_val_name} ('id' integer primary key autoincrement not null, 'value' blob)");
                        }

                        dbc.Execute($"INSERT INTO {table_eav_name} (entity_id, attrib_id, value_id) SELECT eav.entity_id, eav.attrib_id, eav.value_id FROM EntityAttribValue eav WHERE eav.attrib_id == {cur_attrib_id}");
                        // OR IGNORE because one Value row can be referenced by several entries,
                        // and copying it twice would repeat its id.
                        dbc.Execute($"INSERT OR IGNORE INTO {table_val_name} (id, value) SELECT v.id, v.value FROM EntityAttribValue eav INNER JOIN Value v ON v.id == eav.value_id WHERE eav.attrib_id == {cur_attrib_id}");

                        cur_row_count = dbc.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table_eav_name}");
                        // Closing a table: a single-attribute table is flagged on its Attrib, an
                        // empty value table is dropped, indexes are built and numbering moves on.
                        if (cur_row_count > max_row_count_pc)
                        {
                            if (attribs_per_table == 1)
                            {
                                attrib.one_attrib_in_table = 1;
                                dbc.Update(attrib);
                            }

                            bool need_drop = dbc.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table_val_name}") == 0;
                            if (need_drop)
                            {
                                dbc.Execute($"DROP TABLE {table_val_name}");
                            }
                            create_eav_val_indexes(attribs_per_table == 1);
                            cur_row_count = 0;
                            table_num++;
                            attribs_per_table = 0;
                        }
                    }

                    // Indexes the last table, which the loop leaves open.
                    create_eav_val_indexes(attribs_per_table == 1);

                    dbc.Commit();

                    // The originals are dropped after the commit. SQLite does not allow VACUUM
                    // inside a transaction, so it comes last.
                    dbc.Execute($"DROP INDEX EAViEntityId");
                    dbc.Execute($"DROP INDEX EAViAttribId");
                    dbc.Execute($"DROP TABLE EntityAttribValue");
                    dbc.Execute($"DROP TABLE Value");
                    dbc.Execute("VACUUM");
                }
            }
            catch (Exception exc)
            {
                ILog.Write(exc.ToString());
            }
        }

        /// <summary>
        /// Lock that serializes appendCadPart across parallel scene imports.
        /// </summary>
        private object appendCadPartLocker = new object();
        /// <summary>
        /// Per ExternalUuid state, filled by computeProgressScales. The import traversal reads the
        /// smallest-scale transform from it.
        /// </summary>
        private Dictionary<string, NodeInfo> processedNodes = new Dictionary<string, NodeInfo>();
        /// <summary>
        /// Serializes progress callbacks from parallel imports, so each read-modify-write of
        /// import_progress stays whole.
        /// </summary>
        private object progress_locker = new object();

        /// <summary>
        /// Uniform scale of a transform, taken as the length of its X basis vector. For example, a
        /// basis X of (2, 0, 0) gives 2; a null transform counts as 1.
        /// </summary>
        private static double GetTransformScale(Transform_d transform)
        {
            if (transform == null)
            {
                return 1;
            }

            return transform.BasisX.Lengh();
        }

        /// <summary>
        /// Stores the export point-cloud distance under "lm_settings" in the editor scene settings.
        /// With no lm_settings, both distance and point size (PointCloudSizeMultiplier times
        /// distance) are written. With lm_settings but no distance, only the distance is written.
        /// With both present, nothing changes when the values are equal; otherwise both are
        /// updated.
        /// </summary>
        private void TryUpdatePointCloudDistanceAndSize(Project proj, float export_params_pointCloudDistance)
        {
            var sceneSettings = proj.Prj4_EditorSceneSettingsJson();
            if (sceneSettings == null)
            {
                sceneSettings = new JsonData();
            }

            float cloudPointSize = defaultCloudPointSize;
            float distance = -1;

            const string PointCloudDistanceTag = "PointCloudDistance";
            const string CloudPointSizeTag = "СloudPointSize";
            bool isNewLmSettings = false;
            bool isNewPointCloudDistance = true;
            JsonData lmSettings;
            if (sceneSettings.TryGetValue("lm_settings", out lmSettings))
            {
                if (!lmSettings.TryGetValue(CloudPointSizeTag, out cloudPointSize))
                {
                    cloudPointSize = defaultCloudPointSize;
                }
                // This case keeps the stored point size and only adds the distance.
                if (!lmSettings.TryGetValue(PointCloudDistanceTag, out distance))
                {
                    distance = export_params_pointCloudDistance;
                    isNewLmSettings = true;
                    isNewPointCloudDistance = false;
                }
            }
            else
            {
                lmSettings = new JsonData();
                isNewLmSettings = true;
            }

            // Exact float comparison: any difference at all counts as a change.
            if (isNewLmSettings || export_params_pointCloudDistance != distance)
            {
                if (isNewLmSettings)
                {
                    ILog.Write($"write pointCloudDistance: {export_params_pointCloudDistance}");
                }
                else
                {
                    ILog.Write($"update pointCloudDistance: {distance}->{export_params_pointCloudDistance}");
                }
                distance = export_params_pointCloudDistance;

                if (isNewPointCloudDistance)
                {
                    // For example, a multiplier of 0.2 and a distance of 0.5 give a point size of
                    // 0.1.
                    var newCloudPointSize = GlobalConfig.SettingsInstance.PointCloudSizeMultiplier * export_params_pointCloudDistance;
                    ILog.Write($"update cloudPointSize: {cloudPointSize}->{newCloudPointSize}");
                    lmSettings[CloudPointSizeTag] = newCloudPointSize;
                }
                
                lmSettings[PointCloudDistanceTag] = distance;
                sceneSettings["lm_settings"] = lmSettings;
                // Settings are written back only when something was added or changed.
                proj.Prj4_UpdateEditorSceneSettingsJson(sceneSettings);
            }
        }

        /// <summary>
        /// When true, processNode runs the native import but registers nothing in the project.
        /// </summary>
        bool dbg_spcore_only = false;

        /// <summary>
        /// Debug entry. An existing .rcp or .rcs file only initializes WLoader and returns.
        /// Otherwise it imports the given document from the latest Draft revision
        /// (project_revision_id -1) with a null answer. doEnd then returns before disposing the
        /// project, replying or exiting.
        /// </summary>
        internal void dbgImport(string projectName, int doc_id)
        {
            if (File.Exists(projectName) && (projectName.EndsWith(".rcp") || projectName.EndsWith(".rcs")))
            {
                WLoader.Init(GlobalConfig.WorkingFolder, "DbgRecap", null, false, false, 0f);
                return;
            }

            ExportArgs export_args = new ExportArgs()
            {
                project_folder_name = projectName,
                project_revision_id = -1,
                document_cad_id = doc_id,
                export_params = new ExportParams()
            };

            var progress = new ProgressAsync(null, true);

            Active = true;
            App.THIS.HostStartup("dbg_scene_processor", false);

            // Set unconditionally, so the warning below is always logged and the import skips
            // registration.
            dbg_spcore_only = true;
            if (dbg_spcore_only)
            {
                ILog.Write("=============================================");
                ILog.Warning("dbg_spcore_only = true");
            }

            doImport(null, export_args, null, progress);
        }

        /// <summary>
        /// Reads a native result buffer: a 4-byte int length followed by that many bytes of
        /// serialized ResultInfo, then frees it through WLoader.FreeResData. A null pointer leaves
        /// sceneRes as it was, so the caller's SceneImportFailed stands.
        /// </summary>
        private static void ParseResult(IntPtr resData, ref ResultInfo sceneRes)
        {
            if (resData != IntPtr.Zero)
            {
                try
                {
                    var buffer = new int[1];
                    System.Runtime.InteropServices.Marshal.Copy(resData, buffer, 0, 1);
                    int res_buff_sz = buffer[0];
                    var buffer2 = new byte[res_buff_sz];
                    // Adding 4 skips the length prefix read just above.
                    System.Runtime.InteropServices.Marshal.Copy(resData + 4, buffer2, 0, res_buff_sz);
                    ResultInfo.Deserialize(buffer2, ref sceneRes);
                    WLoader.FreeResData(resData);
                }
                catch (Exception exc)
                {
                    ILog.Write("error parsing ImportScene res data (" + exc.Message + ")");
                }
            }
            else
            {
                ILog.Write("error getting res from ImportScene (res=null)");
            }
        }

        /// <summary>
        /// async void, so exceptions past the try here would not reach a caller. Every path that
        /// gets through the try ends in doEnd. It stores the request in fields, opens the project
        /// revision and document, fetches editor settings, initializes WLoader, optionally builds
        /// sheet tiles, and then imports every scene node either sequentially during traversal or
        /// in parallel afterwards.
        /// </summary>
        private async void doImport(DorviLin.AppCommon from, ExportArgs export_args, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            var res = Ok;

            appOwner = from;
            this.export_args = export_args;
            this.import_answer = answer;
            this.import_progress = progress;

            if (low_mem)
            {
                ILog.Write("=============================================");
                ILog.Write("running in low-memory mode");
                ILog.Write("=============================================");
            }

            // Memory logging runs from here until doEnd calls MemoryInfo.Finish.
            MemoryInfo.Start();

            // Default result. If every node is skipped as already imported, the import ends with
            // FileNotFound.
            res = new ResultInfo(amazon.lib.Result.FileNotFound);

            var proj_ref = new ProjectReference(export_args.bucket_name, ProjectReference.MakeFilePath(export_args.project_folder_name), null);
            ILog.Write("project ref : '{0}'", proj_ref);
            try
            {
                project = RevisionControl.OpenProject(proj_ref, false, false);

                // -1 selects the latest Draft revision, which is also written back into the
                // request.
                if (export_args.project_revision_id == -1)
                {
                    export_args.project_revision_id = project.Prj4_QueryLastRevision(ProjectBranchType.Draft);
                }
                project.Prj4_SelectRevisonById(export_args.project_revision_id, true);

                var doc = project.SetCurrentDoc(export_args.document_cad_id);
                if (doc != null)
                {

                    // Path to the editor settings file passed to WLoader.Init. A user cancel ends
                    // the import; any other failure is logged and the import continues with a null
                    // path.
                    string projectSecretLocalPath = null;
                    {
                        //try download project file
                        var ret = await GetContent(project, ContentType.EditorSettings, import_progress);
                        var projectSecretFile = ret.Item1;
                        var contentRes = ret.Item2;
                        if (projectSecretFile != null)
                        {
                            projectSecretLocalPath = projectSecretFile.FullLocalPathByIndex(0);
                        }
                        else
                        {
                            if (contentRes.IsUserCancel)
                            {
                                ILog.Write("doImport: request e_settings canceled");
                                doEnd(contentRes);
                                return;
                            }
                            else
                            {
                                ILog.Write($"doImport: request e_settings resulted: '{contentRes}'");
                            }
                        }
                    }
                    
                    // Init comes before every other WLoader call in this flow, including sheet
                    // tiling and ImportScene.
                    WLoader.Init(GlobalConfig.WorkingFolder, project.Name, projectSecretLocalPath, export_args.export_params.render_appearance, export_args.export_params.HasExportFlag(ExportParams.ExportFlags.uses3dSceneV2), export_args.export_params.pointCloudDistance);

                    if (export_args.export_params.sheets)
                    {
                        MakeSheetTiles();
                    }

                    var cadParts = project.Prj5_GetCadParts(project.CurrentDocId);
                    // A document without CAD parts ends successfully with nothing imported.
                    if (cadParts == null || cadParts.Count == 0)
                    {
                        ILog.Write("No cad parts");
                        doEnd(Ok);
                        return;
                    }
                    else
                    {
                        Dictionary<ulong, float> node_scales = new Dictionary<ulong, float>();

                        float total_len = 0f;
                        using (var sw = LogStopwatch.New("compute progress scales"))
                            total_len = computeProgressScales(doc, cadParts, node_scales);

                        // Sum of the progress scales of nodes already visited in sequential mode.
                        // The progress callback captures it, so its value is absolute progress.
                        float single_thread_progress_offset = 0f;

                        if (doc.link.coordinate_system == null)
                        {
                            ILog.Write("coordinate_system is null. assume using Navis default");
                        }

                        bool is_right_handled = false;
                        // Conversion transform and handedness from the document's coordinate
                        // system, computed once and used for every node.
                        var cs_tr = CoordinateSystem.BuildTransform(doc.link.coordinate_system, out is_right_handled);

                        // The baseline revision is looked up once and shared by every node.
                        var prevCadRevision = findPrevCadRevizion(project, doc);

                        // Parallel only when not in low-memory mode, enabled in config, and at
                        // least two nodes have a positive progress share.
                        bool multithread =
                                !low_mem
                            && (GlobalConfig.IsMultithreadSP())
                            && node_scales.Where(c => c.Value > 0).Count() > 1
                            ;

                        // Imports one scene and stores the outcome in nodeInfo.res. A missing
                        // CadPart, props path, props file or .vimexp file sets FileNotFound and
                        // stops. Otherwise it runs WLoader.ImportScene with a progress callback
                        // and, on success, registers the props, the scene and an optional point
                        // cloud through appendCadPart.
                        Action<NodeInfo> processNode = delegate (NodeInfo nodeInfo)
                        {

                            {
                                var nodeRes = new ResultInfo(amazon.lib.Result.SceneImportFailed);
                                var node = nodeInfo.node;

                                var cadPart = project.Prj5_GetCadPart(node.ExternalUuid);
                                if (cadPart == null)
                                {
                                    ILog.Write($"no cadPart for node '{node.DisplayName}'");
                                    nodeInfo.res = new ResultInfo(amazon.lib.Result.FileNotFound);
                                    return;
                                }
                                var propsPath = cadPart.scene_props?.FullLocalPathByIndex(0, project.CurrentBranchFolderPath());
                                if (string.IsNullOrEmpty(propsPath))
                                {
                                    ILog.Write($"No props data for scene '{node.DisplayName}'");
                                    nodeInfo.res = new ResultInfo(amazon.lib.Result.FileNotFound);
                                    return;
                                }
                                // A props revision that differs from the current one only causes a
                                // warning; the import goes on.
                                if (cadPart.scene_props.revision_id != project.currentProjectRev.id)
                                {
                                    ILog.Warning($"Unexpected revision: {cadPart.scene_props.revision_id}, expected: {project.currentProjectRev.id} for node ({node.DisplayName})");
                                }
                                if (!File.Exists(propsPath))
                                {
                                    ILog.Write($"No props file for scene '{node.DisplayName}' [{project.toRelPath(propsPath)}]");
                                    nodeInfo.res = new ResultInfo(amazon.lib.Result.FileNotFound);
                                    return;
                                }
                                var deprecatedPropsPath = Path.ChangeExtension(propsPath, ".vimexp");
                                // Both the props file and its .vimexp sibling must exist.
                                if (!File.Exists(deprecatedPropsPath))
                                {
                                    ILog.Write($"No vimexp file for scene '{node.DisplayName}' [{project.toRelPath(deprecatedPropsPath)}]");
                                    nodeInfo.res = new ResultInfo(amazon.lib.Result.FileNotFound);
                                    return;
                                }

                                string dataDir = Path.GetDirectoryName(propsPath);
                                string dbFileName = Path.GetFileNameWithoutExtension(propsPath);

                                int last_msg = 0;
                                // Called from the native import. It returns true to ask for
                                // cancellation. A negative msg_idx keeps the previous label. The
                                // node's value is offset + 0.01 * progress_scale * val; with an
                                // offset of 0 and scale 0.25, val 40 gives 0.1 and val 60 gives
                                // 0.15. The 0.05 delta is added to the overall progress.
                                WLoader.ProgressCallbackDelegate scn_import_progressCallback = delegate (int msg_idx, int val, uint count, uint total)
                                {
                                    lock (progress_locker)
                                    {
                                        // localProgressValue in [0, 100] - single scene part progress persentage
                                        float curProgressValue = single_thread_progress_offset + 0.01f * nodeInfo.progress_scale * val;
                                        float delta = curProgressValue - nodeInfo.progress_value;
                                        nodeInfo.progress_value = curProgressValue;

                                        if (0 <= msg_idx)
                                        {
                                            last_msg = msg_idx;
                                        }
                                        // The message index is shown as an
                                        // evvirel.Progress.Message name.
                                        var prtLabel = (evvirel.Progress.Message)last_msg;

                                        bool isCanceled = false;
                                        if (import_progress != null)
                                        {
                                            curProgressValue = import_progress.Get() + delta;

                                            // A label with count/total when total is set, a label
                                            // alone when only a message is given, and a bare value
                                            // otherwise.
                                            if (msg_idx >= 0 || total > 0)
                                            {
                                                if (total == 0)
                                                {
                                                    import_progress.set(curProgressValue, String.Format("'{0}': {1}", node.DisplayName, prtLabel.ToString()));
                                                }
                                                else
                                                {
                                                    import_progress.set(curProgressValue, String.Format("'{0}': {1} ({2}/{3})", node.DisplayName, prtLabel.ToString(), count, total));
                                                }
                                            }
                                            else
                                            {
                                                import_progress.set(curProgressValue);
                                            }
                                            isCanceled = import_progress.isCancelRequest();
                                        }

                                        return isCanceled;
                                    }
                                };

                                // Earlier scene definition for this node from the baseline
                                // revision. It may be null.
                                var prevSceneDefPath = findPrevSceneDef(project, node, prevCadRevision);

                                // Props path relative to the project root for the location entry,
                                // and its folder relative to the branch for appendCadPart.
                                var propsLocalPath = cadPart.scene_props.LocalPathByIndex(0, "");
                                var propsDir = Path.GetDirectoryName(cadPart.scene_props.LocalPathByIndex(0, project.currentProjectRev.branch_folder));

                                {
                                    // Ten floats: the three basis vectors of the coordinate
                                    // transform, row by row, then a scale at index 9 that is
                                    // filled in below.
                                    float[] tr = new float[]
                                        {
                                            (float)cs_tr.BasisX.x, (float)cs_tr.BasisX.y, (float)cs_tr.BasisX.z,
                                            (float)cs_tr.BasisY.x, (float)cs_tr.BasisY.y, (float)cs_tr.BasisY.z,
                                            (float)cs_tr.BasisZ.x, (float)cs_tr.BasisZ.y, (float)cs_tr.BasisZ.z,
                                            1//transformScale
                                        };

                                    var transformScale = nodeInfo.MinScale;
                                    if (transformScale == 0)
                                    {
                                        ILog.WarningOnce(2, "Unexpected nodeInfo.MinScale = 0");
                                        if (node.transform != null)//just in case
                                        {
                                            tr[9] = (float)AppSPMaster.GetTransformScale(node.transform);//may crash in spcore
                                        }
                                    }
                                    else
                                    {
                                        tr[9] = (float)transformScale;//to work around unxepected spcore crash
                                    }

                                    // nodeRes starts as SceneImportFailed and keeps that value if
                                    // the native call returns no result buffer.
                                    ParseResult(WLoader.ImportScene(dataDir, dbFileName, node.display_name, prevSceneDefPath, tr, is_right_handled, scn_import_progressCallback), ref nodeRes);

                                    if (nodeRes.IsSucceeded && !dbg_spcore_only)
                                    {
                                        CadPartLocation loc_props = null;

                                        // Succeeded but not Ok: the message is logged and
                                        // loc_props stays null, so appendCadPart registers only a
                                        // scene file, or returns FileNotFound when there is none.
                                        if (!nodeRes.IsOk)
                                        {
                                            ILog.Write($"'{node.DisplayName}': {nodeRes}");
                                        }
                                        else
                                        {
                                            var il = Utils.LocalItemLocation(propsLocalPath, project.CurrentBranchFolderPath(), null, false);
                                            il.file_name = Path.GetFileName(il.file_name);
                                            il.cloud_flags = 1;

                                            //don't add hash, to notify comapre that scene was changed by spcore
                                            cadPart.scene_props.UpdateLocation(0, il);

                                            loc_props = cadPart.scene_props.Location;
                                        }

                                        // The registration result replaces the native import
                                        // result for this node.
                                        nodeRes = appendCadPart(node.ExternalUuid, node.source_name, propsDir, loc_props);

                                        if (multithread)
                                        {
                                            ILog.Write($"scene '{node.DisplayName}' {nodeRes}");
                                        }

                                        // If the import produced a "pointcloud" folder, it is
                                        // registered as its own part with "_pc" appended to the
                                        // UUID and name. Its result then becomes nodeRes.
                                        if (Directory.Exists(Path.Combine(dataDir, "pointcloud")))
                                        {
                                            var pcUuid = node.ExternalUuid + "_pc";
                                            var pcName = node.source_name + "_pc";
                                            var pcDir = Path.Combine(propsDir, "pointcloud");
                                            nodeRes = appendCadPart(pcUuid, pcName, pcDir, cadPart.scene_props.Location);
                                        }
                                    }
                                }

                                nodeInfo.res = nodeRes;
                            }
                        };

                        // nodesInfo collects nodes for the parallel pass. processed prevents
                        // importing the same ExternalUuid twice in one traversal.
                        List<NodeInfo> nodesInfo = new List<NodeInfo>();
                        HashSet<string> processed = new HashSet<string>();

                        using (var sw = LogStopwatch.New("process scenes"))
                        {
                            doc.link.traverseNodes(delegate (VimedTreeNode node)
                            {
                                // Nodes without an ExternalUuid have no scene and are passed over
                                // with true.
                                if (string.IsNullOrEmpty(node.ExternalUuid))
                                {
                                    return true;
                                }
                                else
                                {
                                    bool proceed = true;
                                    if (node.transform == null)
                                    {
                                        ILog.Write("transform: Identity");
                                    }
                                    else
                                    {
                                        ILog.Write("transform:");
                                        ILog.Write($"  {node.transform}");
                                    }
                                    float curProgressScale = 1;
                                    // Scale 1 per node when nothing was measured; otherwise the
                                    // share computed for this occurrence.
                                    if (total_len > 0)
                                    {
                                        curProgressScale = node_scales[node.unique_id];
                                    }
                                    if (!processed.Contains(node.ExternalUuid))
                                    {
                                        processed.Add(node.ExternalUuid);

                                        // A scene definition already written in the current
                                        // revision means this part was imported before, so it is
                                        // skipped.
                                        var prevSceneDefPath = findPrevSceneDef(project, node, project.currentProjectRev, true, true);
                                        if (prevSceneDefPath != null)
                                        {
                                            ILog.Write("already processed. skipping");
                                        }
                                        else
                                        {
                                            var nodeInfo = new NodeInfo() { node = node, progress_scale = curProgressScale };

                                            NodeInfo cachedInfo;
                                            // Reuses the smallest-scale transform found for this
                                            // UUID by computeProgressScales.
                                            if (processedNodes.TryGetValue(node.ExternalUuid, out cachedInfo))
                                            {
                                                nodeInfo.abs_transform = cachedInfo.abs_transform;
                                            }

                                            if (multithread)
                                            {
                                                nodesInfo.Add(nodeInfo);
                                            }
                                            else
                                            {
                                                processNode(nodeInfo);
                                                ResultInfo nodeImportRes = nodeInfo.res;
                                                // In sequential mode, a node that succeeds sets the
                                                // overall result to Ok and a node that fails sets it
                                                // to its own result, so the last such node decides.
                                                proceed = nodeImportRes.IsSucceeded;
                                                if (nodeImportRes.IsSucceeded)
                                                {
                                                    res = Ok;
                                                }
                                                else if (!nodeImportRes.IsOk)
                                                {
                                                    res = nodeImportRes;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ILog.Write("already processed");
                                        proceed = true;
                                    }

                                    // Sequential progress advances by the node's full share after
                                    // each visit, including skipped and repeated nodes.
                                    if (!multithread)
                                    {
                                        single_thread_progress_offset += curProgressScale;
                                        if (import_progress != null)
                                        {
                                            import_progress.set(single_thread_progress_offset);
                                        }
                                    }

                                    return proceed;
                                }
                            }, 99999, 0,
                            node => "processing '" + node.DisplayName + "'");

                            if (multithread)
                            {
                                // One core is left free and the count is held between 1 and 8. For
                                // example, 16 cores give 8 threads, 4 cores give 3 and 1 core
                                // gives 1.
                                var cores_num = Environment.ProcessorCount;
                                //calculations for one scene may be large in some cases, but size of .ext4 is not big and concurrency between scenes seems profit
                                int use_treads = cores_num - 1;
                                if (use_treads > 8)
                                {
                                    use_treads = 8;
                                }
                                if (use_treads < 1)
                                {
                                    use_treads = 1;
                                }
                                ILog.Write($"multithreaded process {nodesInfo.Count} scenes (use {use_treads} threads)...");
                                Parallel.ForEach(nodesInfo, new ParallelOptions() { MaxDegreeOfParallelism = use_treads }, nodeInfo =>
                                {
                                    processNode(nodeInfo);
                                    if (import_progress != null)
                                    {
                                        // Tops up the node's share after it finishes. With scale
                                        // 0.25 and a last reported 0.15, another 0.1 is added.
                                        float remaining = nodeInfo.progress_scale - nodeInfo.progress_value;
                                        import_progress.set(import_progress.Get() + remaining);
                                    }
                                });
                                // Results are combined in list order after every node has
                                // finished. A failure can be logged and ignored when the
                                // SpCoreFail setting is on; otherwise it becomes the result unless
                                // a later node succeeds.
                                foreach (var nodeInfo in nodesInfo)
                                {
                                    ResultInfo nodeImportRes = nodeInfo.res;
                                    if (nodeImportRes.IsSucceeded)
                                    {
                                        res = Ok;
                                    }
                                    else if (!nodeImportRes.IsOk)
                                    {
                                        if (GlobalConfig.IgnoreSceneError(GlobalConfig.ConfigFile.IgnoreErrors.SpCoreFail))
                                        {
                                            ILog.Warning(string.Format("scene '{0}' processed with error: '{1}'", nodeInfo.node.DisplayName, nodeImportRes));
                                        }
                                        else
                                        {
                                            res = nodeImportRes;
                                        }
                                    }
                                }
                            }
                        }

                        // Point-cloud settings are saved only when the import as a whole is Ok.
                        if (res.IsOk)
                        {
                            TryUpdatePointCloudDistanceAndSize(project, export_args.export_params.pointCloudDistance);
                        }
                    }
                }
                else
                {
                    ILog.Write("Cad {0} not found", export_args.document_cad_id);
                    // SetCurrentDoc found no document with the requested id.
                    res = new ResultInfo(amazon.lib.Result.ProtocolConflict, "cad not found", null);
                }
            }
            catch (Exception ex)
            {
                ILog.Write(ex.ToString());
                // Any exception ends the import with ProtocolConflict carrying the exception
                // message.
                doEnd(new ResultInfo(amazon.lib.Result.ProtocolConflict, ex.Message, ex));
                return;
            }

            // Normal completion: replies with the combined result.
            doEnd(res);
        }
    }
}
