/*
 * Implements the host-facing side of the export bridge. The host calls COM-visible methods to
 * start up, register its callbacks and open the export flow, and the service client then calls
 * OnExport with serialized arguments. OnExport runs OnExport2 on a worker task. OnExport2 builds a
 * JSON request, hands it to the host through exportCallback, can print sheets one at a time by
 * polling the host, and ends in Finish. The COM Create and Export methods feed meshes, rooms,
 * levels, materials, viewpoints and sheets into Export.CurrentScenePart or the current Export's
 * sheet set. Most state is static and shared across calls: the callbacks, the sheet tree, the
 * current Export and the progress bar.
 */
namespace Evvirel
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    using System.Collections.Generic;
    using System.Windows;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using vim;
    using vim.Switchback;
    using vib = ralveto;
    using LitJson;
    using LocResources;
    using Evvirel.LIILS;
    using Evvirel.LIILS.ARCHICAD;
    using DorviLin;
    using amazon.lib;

    #region IApiEvvirel

    public partial interface IBridgeVIM5
    {
        /// <summary>
        /// Each of these three is implemented by serializing the request to JSON and passing it to
        /// the host's marker-view callback; the Switchback handlers From3d, FromIssue, FromClash
        /// and From2d call them.
        /// </summary>
        void SetViewFromRequest(From3d_Request request);        //Switchback view 
        void SetViewFromClashRequest(FromClash_Request request);        //Switchback view 
        void OnIssue2DShow(From2d_Request request);        //Switchback view 
    }

    #endregion

    #region Api

    public partial class BridgeVIM5 : IBridgeVIM5, IProgressBarHolder, ICadExporter
    {
        /// <summary>
        /// Readable host version text built in OnStartUp from the startup JSON and also handed to
        /// AppArchiCADMaster.
        /// </summary>
        public static string version_archiCAD;
        /// <summary>
        /// Created in OnStartUp; OnDocumentOpen broadcasts through it, so OnStartUp has to run
        /// before a document is opened.
        /// </summary>
        static AppArchiCADMaster appMaster;

        /// <summary>
        /// Set by each export from the EF_SHEET_BINDING_ONLY flag; when true, OnExport2 skips sheet
        /// printing, and CreateSheet passes the flag on to the sheet set.
        /// </summary>
        public static bool IsSheetBindingOnly = false;
        /// <summary>
        /// Set to the instance on which OnStartUp ran.
        /// </summary>
        public static BridgeVIM5 Instance = null;
        /// <summary>
        /// Host document path, set by OnDocumentOpen and ShowExportDialog; CreateSheet uses it, and
        /// so do selection links, which take the file name without its extension.
        /// </summary>
        public static string m_scene_name = string.Empty;
        /// <summary>
        /// Copied from the export's rooms option in OnExport2; CreateRoom adds room meshes only
        /// while it is true.
        /// </summary>
        static bool m_export_rooms = true;

        /// <summary>
        /// Dispatcher of the thread that ran OnStartUp; connection events are logged on it.
        /// </summary>
        public Dispatcher dispatcher { get; private set; } = null;

        /// <summary>
        /// Static, so every instance and the COM ProgressBar method share one bar. While it is
        /// non-null, OnExport2 answers a new export with a protocol conflict. ShowExportDialog and
        /// a failed OnExport reset it to null.
        /// </summary>
        static ProgressBar s_exportProgress = null;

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

        /// <summary>
        /// Set to true after an error answer is sent, either from OnExport's catch or from one of
        /// OnExport2's early returns.
        /// </summary>
        public bool onExportReceive = false;

        /// <summary>
        /// The Export built by the latest OnExport2. Finish, CreateViewPoints and CreateSheet read
        /// it, so they need an export to have started.
        /// </summary>
        static Export m_export = null;

        /// <summary>
        /// Host callbacks are stored by ShowExportDialog, and the marker-view and location ones are
        /// also stored by the issue-tracker entry points. Being static, they stay set for all later
        /// calls.
        /// </summary>
        public static ExportCallback exportCallback;
        public static ITOnMarkerViewCallback itOnMarkerViewCallback;

        public static GetSheetCallback getSheets_Callback;

        public static OpenSheetCallback openSheetCallback;

        public static IsSheetOpenCallback isSheetOpenCallback;

        /// <summary>
        /// The marker coordinate conversions read the X, Y, Z and ANGLE keys from the JSON this
        /// returns.
        /// </summary>
        public static GetProjectLocationCallback GetProjectLocation;

        /// <summary>
        /// Hash of the scene file name, set in ShowExportDialog.
        /// </summary>
        static string m_docId;
        /// <summary>
        /// Meshes added since OnExport2 last reset it; CreateMesh and CreateRoom count them, and
        /// Finish logs the total.
        /// </summary>
        static uint m_objects_count = 0;
        /// <summary>
        /// Scene id passed to every sheet added by CreateSheet.
        /// </summary>
        static ulong m_sceneId = 0;
        /// <summary>
        /// Sheet tree built by CreateSheetsArray. While it is null, OnExport2 uses the explicit
        /// sheet list even for all-sheets exports, and OnSheets sends no answer.
        /// </summary>
        static SheetContainer m_root_container = null;

        /// <summary>
        /// Arguments of the current export, replaced on every OnExport2 call.
        /// </summary>
        ExportArgs export_args;
        /// <summary>
        /// Result handed to the bar when the host sends the END progress command.
        /// </summary>
        ResultInfo exportRes;

        public BridgeVIM5() { }

        // AssemblyResolve handling to deal with Loc5Resources.dll installed in the side-by-side folder
        private static class ResolveEmbeddedLocAssembly
        {
            /// <summary>
            /// Stores the plugin folder, the assembly folder plus EvvirelPlugins\pluginName, in a
            /// static field that the returned handler reads. A later call replaces that folder for
            /// every handler returned earlier.
            /// </summary>
            public static ResolveEventHandler GetEventHandler(string pluginName)
            {
                s_AssemblyFolderPath = Path.Combine(getCurrentAssemblyFolderPath(), "EvvirelPlugins\\" + pluginName);
                return resolveAssembly;
            }

            /// <summary>
            /// Turns the assembly's CodeBase URI into a local directory, unescaping it so that, for
            /// example, %20 becomes a space before the directory name is taken.
            /// </summary>
            private static string getCurrentAssemblyFolderPath()
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                UriBuilder uri = new UriBuilder(assembly.CodeBase);
                var path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }

            /// <summary>
            /// Answers only names that start with the LocResources prefix. For example, a request
            /// for LocResources.de loads LocResources.de.dll from the plugin folder if that file
            /// exists. Any other name, or a missing file, returns null and leaves resolution to
            /// other handlers.
            /// </summary>
            private static Assembly resolveAssembly(Object sender, ResolveEventArgs e)
            {
                AssemblyName requestedAssemblyName = new AssemblyName(e.Name);

                if (requestedAssemblyName.Name.StartsWith(SharedResourcesName))
                {
                    string assemblyPath = Path.Combine(s_AssemblyFolderPath, requestedAssemblyName.Name + ".dll");
                    if (File.Exists(assemblyPath))
                        return Assembly.LoadFrom(assemblyPath);
                }
                return null;
            }

            private static string s_AssemblyFolderPath = string.Empty;
            /// <summary>
            /// nameof yields the plain identifier, so the prefix matched is LocResources.
            /// </summary>
            private static string SharedResourcesName = nameof(LocResources).ToString();
        }

        /// <summary>
        /// Host entry point; info is JSON with releaseVersion, mainVersion and language. The
        /// resolver is hooked before logging and locale setup so that localized resources can load
        /// for them. The method then captures the calling thread's dispatcher, sets Instance,
        /// creates appMaster, gives it to the service client, and registers the connect handler
        /// before calling Begin.
        /// </summary>
        [ComVisible(true)]
        public void OnStartUp(string info)
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("BridgeVIM5");
            Logging.InitializeTraceListener();
            Log.Write("Archicad plugin revizion: {0}", typeof(vib.Utils).Assembly.GetName().Version);
            LocaleUtils.InitLocale();

            var jsonData = JsonMapper.ToObject(info);
            var releaseVersion = jsonData["releaseVersion"].GetInt();
            var mainVersion = jsonData["mainVersion"].GetInt();
            var language = jsonData["language"].GetString();
            version_archiCAD = $"ArchiCAD version {mainVersion} release {releaseVersion}, language {language}";

            Log.Write($"OnStartUp {version_archiCAD}");

            dispatcher = Dispatcher.CurrentDispatcher;

            Instance = this;

            appMaster = new AppArchiCADMaster(AppType.Archicad, version_archiCAD);
            ServiceClient.Singleton.Init(appMaster, null);

            appMaster.ActionOnConnected += (app) =>
            {
                // Reacts only to this instance's master, and moves the log write onto the captured
                // dispatcher's thread.
                if (app == appMaster)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new Action(
                            () =>
                            {
                                SLog.Write("ArchiCAD try to connect");
                            }));
                }
            };

            ServiceClient.Singleton.Begin(30);
        }
        /// <summary>
        /// Stops the service client started in OnStartUp.
        /// </summary>
        [ComVisible(true)]
        public void OnShutdown()
        {
            ServiceClient.Singleton.End();
            System.Diagnostics.Trace.WriteLine($"OnShutdown");
        }

        /// <summary>
        /// Tells the connected apps that the document is active, with result 0, and remembers its
        /// path as the scene name.
        /// </summary>
        [ComVisible(true)]
        public void OnDocumentOpen(string fileName)
        {
            // Broadcast
            appMaster.PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.NCODE_DOCUMENT_ACTIVE,
                file_name = fileName,
                result = 0
            });
            SLog.Write("EvvirelMarkersApp.OnConnected DocumentActivated: '{0}'", fileName);
            m_scene_name = fileName;
        }

        /// <summary>
        /// Receives serialized ExportArgs and an answer channel. The work runs on a new task so the
        /// calling thread is not held. If anything escapes OnExport2, it is logged, the bar is
        /// cleared so a later export passes the busy check, and error -3 with the exception text is
        /// sent back.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, vib.ProgressAsyncInterface progress)
        {
            Log.Write($"ArchiCAD thread: {Thread.CurrentThread.ManagedThreadId.ToString()}");
            Task.Factory.StartNew(() =>
            {
                try
                {
                    OnExport2(from, data, answer, progress);
                }
                catch (Exception e)
                {
                    Log.WriteError("OnExport", e);
                    exportProgress = null;
                    answer(ExportArgs.SerializeToBytes(new ExportArgs
                    {
                        res = -3,
                        error_message = e.ToString(),
                    }));
                    onExportReceive = true;
                }
            });
        }
        /// <summary>
        /// Drives one export on the worker thread. Before the ProgressBar exists, errors are
        /// answered directly through answer; after that, progress and the final result go through
        /// the bar. Sheets come either from the whole tree in m_root_container, when all_sheets is
        /// set and the tree exists, or from the explicit guid list, which is appended after the
        /// leading "none" entry.
        /// </summary>
        public void OnExport2(AppCommon from, byte[] data, Action<byte[]> answer, vib.ProgressAsyncInterface progress)
        {
            Log.Write($"Wroking thread: {Thread.CurrentThread.ManagedThreadId.ToString()}");
            // Reset per export so that Finish logs only this export's meshes.
            m_objects_count = 0;
            SLog.Flush();
            // A bar left from an earlier export makes this request answer error -3 and return
            // before export_args is touched.
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs
                {
                    res = -3,
                    error_message = "Protocol conflict",
                }));
                onExportReceive = true;
                return;
            }

            export_args = null;

            try
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                var error_msg = e.ToString();
                SLog.Write(error_msg);
                answer(ExportArgs.SerializeToBytes(new ExportArgs
                {
                    res = -3,
                    error_message = error_msg,
                }));
                onExportReceive = true;
                return;
            }

            // The bar wraps answer and the caller's progress interface; from here on, results are
            // reported through it.
            exportProgress = new ProgressBar(this, answer, progress);

            JsonData jArgsExport = new JsonData();
            jArgsExport["sheets"] = new JsonData();

            List<string> sheets_to_export = new List<string>();
            jArgsExport["sheets"].Add("none");

            if (export_args.export_params.all_sheets && m_root_container != null)
            {
                jArgsExport = Utilites.GetSheetNamesFromNode(m_root_container, jArgsExport, sheets_to_export);
            }
            else
            {
                if (export_args.export_params.sheets)
                {
                    if (export_args.export_params.string_sheets != null)
                    {
                        foreach (var guid in export_args.export_params.string_sheets)
                        {
                            jArgsExport["sheets"].Add(guid);
                            sheets_to_export.Add(guid);
                        }
                    }
                }
            }

            m_export_rooms = export_args.export_params.rooms;

            m_export = new Export(export_args, exportProgress);
            m_export.Init();
            // A project that can't be opened ends the export with the error (Init has logged it).
            if (m_export.project == null)
            {
                // Finish is not reached on this path, so nothing is saved and the Export is not
                // closed.
                exportProgress.End(new ResultInfo(amazon.lib.Result.ERROR, "The project can't be opened: " + export_args.project_folder_name));
                return;
            }

            // The sheet set belongs to this export's project. CreateSheet and CreateViewPoints add
            // to it, and Finish attaches it to the project as planesExp.
            m_export.vsheets = new VSHEETS(m_export.project);

            // Sheets are written under the project's sheet folder and thumbnails under its
            // .thumbnails subfolder; both paths go to the host in the JSON.
            var sheets_loc = m_export.project.GetSheetFolderPath();
            var sheets_thumbs = Path.Combine(sheets_loc, ".thumbnails");
            jArgsExport["sheets_location"] = sheets_loc;
            jArgsExport["thumbs_location"] = sheets_thumbs;
            // Create the folders if they don't exist
            if (!Directory.Exists(sheets_loc))
            {
                Directory.CreateDirectory(sheets_loc);
            }
            if (!Directory.Exists(sheets_thumbs))
            {
                Directory.CreateDirectory(sheets_thumbs);
            }

            jArgsExport["isSheetExport"] = export_args.export_params.sheets;
            jArgsExport["is3dExport"] = export_args.export_params.model3d;
            jArgsExport["isViewpoints"] = export_args.export_params.views;
            jArgsExport["isRoomExport"] = export_args.export_params.rooms;
            // Read from the flag bits and also kept statically so that CreateSheet can use it.
            IsSheetBindingOnly = export_args.export_params.exportFlags.HasFlag(ExportParams.ExportFlags.EF_SHEET_BINDING_ONLY);
            jArgsExport["IsSheetBindingOnly"] = IsSheetBindingOnly;

            // The host callback runs on the markers app dispatcher, and only when the 3D model or
            // sheet binding is requested; a sheets-only export skips it and goes on to printing.
            MarkersApp.Instance.dispatcher.InvokeOnHost(DispatcherPriority.Normal, new Action(() =>
            {
                if (export_args.export_params.model3d || IsSheetBindingOnly)
                {
                    exportCallback(jArgsExport.ToJson());
                }
            }));

            int sheets_printed = 0;

            // Printing is skipped in binding-only mode, or when Export's own bar reports a cancel.
            if (!IsSheetBindingOnly && !Export.exportProgress.isCanceled)
            {
                if (export_args.export_params.sheets)
                {
                    Log.Write($"Sheets selected to export {sheets_to_export.Count.ToString()} ");

                    // The bar counts one step per selected sheet; for example, 4 sheets give
                    // Maximum 4.
                    exportProgress.Maximum = sheets_to_export.Count;
                    exportProgress.Value = 0;

                    // A separate JSON holding only the two locations is sent on each poll, with
                    // force_export set for each attempt.
                    var jArgsExport2 = new JsonData();
                    jArgsExport2["sheets_location"] = sheets_loc;
                    jArgsExport2["thumbs_location"] = sheets_thumbs;

                    foreach (string sheet_for_open in sheets_to_export)
                    {
                        int res = 0;

                        var sheet_name = Utilites.GetNameByGuid(m_root_container, sheet_for_open);

                        // PerformStep returns true on cancel, which stops printing before the next
                        // sheet is opened.
                        if (exportProgress.PerformStep(string.Format("Printing : {0}", sheet_name)))
                        {
                            Log.Write("Sheet export was canceled");
                            break;
                        }

                        // res is read right after this call, so the open result set inside the
                        // action decides whether polling starts.
                        MarkersApp.Instance.dispatcher.InvokeOnHost(DispatcherPriority.Normal, new Action(() =>
                        {
                            res = VSHEETS.OpenSheetInCAD(sheet_for_open);
                        }));
                        if (res == 0)
                        {
                            var timeout = 30; // attempts of 10 sec, about 5 minutes
                            // i runs from 0 to 30, giving 31 waits of 10 s (310 s at most);
                            // force_export is true only on the last one, where i == 30.
                            for (int i = 0; i <= timeout; i++)
                            {
                                Thread.Sleep(10000);
                                jArgsExport2["force_export"] = timeout == i;
                                MarkersApp.Instance.dispatcher.InvokeOnHost(DispatcherPriority.Normal, new Action(() =>
                                {
                                        // Poll results: 1 means printed, -1 means still waiting,
                                        // and anything below -1 is an error; any other value just
                                        // waits again.
                                        res = isSheetOpenCallback(jArgsExport2.ToJson());
                                    }));

                                if (res < -1)
                                {
                                    Log.Write("Cant'open sheet {0} , ERROR:{1}", sheet_name, res.ToString());
                                    break;
                                }

                                if (res == 1)
                                {
                                    Log.Write("Sheet {0} was printed", sheet_name);
                                    sheets_printed++;
                                    break;
                                }

                                if (res == -1)
                                {
                                    if (timeout == i)
                                    {
                                        Log.Write("sheet {0} was not updated and skipp", sheet_name);
                                    }
                                    else
                                    {
                                        Log.Write("Waiting sheet {0} for update", sheet_name);
                                    }
                                }

                                if (exportProgress.isCanceled)
                                    break;
                            }
                        }
                        else
                            Log.Write("Can't open sheet {0} OpenSheetInCAD return {1}", sheet_name, res.ToString());

                        // The bar is static and other methods reset it, so it is checked again
                        // before isCanceled is read.
                        if (exportProgress == null)
                            break;

                        if (exportProgress.isCanceled)
                            break;
                    }

                    Log.Write("Sheets were printed {0} ", sheets_printed.ToString());

                }
            }

            // Reached after printing, whether it completed or was canceled; Finish saves only when
            // nothing was canceled.
            Finish();
        }

        /// <summary>
        /// Host entry point for the export flow. It stores every host callback and the scene name,
        /// derives m_docId from the hash of the file name, and clears the bar so that the next
        /// OnExport2 passes its busy check. It then asks the service client to run its export
        /// command. Exceptions are logged, not rethrown, including a failed cast when the master is
        /// not an AppCadMasterClient.
        /// </summary>
        [ComVisible(true)]
        public void ShowExportDialog(ExportCallback _exportCallback, ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback, OpenSheetCallback _OpenSheetCallback, IsSheetOpenCallback _IsSheetOpenCallback, string scene_name)
        {
            try
            {
                string document_location = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                exportCallback = _exportCallback;
                openSheetCallback = _OpenSheetCallback;
                isSheetOpenCallback = _IsSheetOpenCallback;
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                m_scene_name = scene_name;
                m_docId = Hash.Long(Path.GetFileName(scene_name)).ToString();
                exportProgress = null;
                ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdExport(null);
            }
            catch (Exception e)
            {
                Log.WriteError("ShowExportDialog", e);
            }
        }

        /// <summary>
        /// Ends the export started by OnExport2 and needs m_export to be set. The sheet set is
        /// attached to the project first. Objects are saved and preview thumbnails awaited only
        /// when the bar exists and was not canceled. Close always runs and is told whether Export's
        /// own bar was canceled.
        /// </summary>
        [ComVisible(true)]
        public void Finish()
        {
            Log.Write("Objects was created: {0}", m_objects_count);

            m_export.project.planesExp = m_export.vsheets;

            if (exportProgress != null)
            {
                if (!exportProgress.isCanceled)
                {
                    Export.CurrentScenePart.SaveObjects();
                    Previews_WaitUntilFinished(null);
                }
            }

            m_export.Close(Export.exportProgress.isCanceled);
        }

        [ComVisible(true)]
        public void ExportCamera(object obj_array)
        {

        }

        /// <summary>
        /// Blocks the calling thread. After a fixed 500 ms it asks the service client to wait for
        /// previews, then polls once a second until the completion callback sets finished, with no
        /// time limit. With pb null, as Finish passes, no progress is shown while waiting.
        /// </summary>
        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            var finished = false;
            Thread.Sleep(500); // hardcoded delay to let thumbnails appear (sheets)
            ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdWaitPreview(() => { finished = true; });
            while (!finished)
            {
                Thread.Sleep(1000);
                if (pb != null) pb.Step(0f, Resources.WaitingForThumbnails);
            }
        }

        /// <summary>
        /// Passes the texture to Materials by index; a failure is logged and not reported back to
        /// the host.
        /// </summary>
        [ComVisible(true)]
        public void ExportTexture(string texture_path, int index)
        {
            try
            {
                Materials.ExportTexture(texture_path, index);
            }
            catch (Exception e)
            {
                Log.WriteError("ExportTexture", e);
            }
        }
        /// <summary>
        /// The material name is logged before export so that a logged failure can be matched to it.
        /// </summary>
        [ComVisible(true)]
        public void ExportMaterial(string name, object obj_array, int index)
        {
            Log.Write("Material name: {0}", name);
            try
            {
                Materials.ExportMaterial(name, obj_array, index);
            }
            catch (Exception e)
            {
                Log.WriteError("ExportMaterial", e);
            }
        }

        /// <summary>
        /// jstring holds a levels array whose items have name and elevation. The name serves as
        /// both id and name, and elevation is narrowed to float. Parse errors are not caught here.
        /// </summary>
        [ComVisible(true)]
        public void ExportLevels(string jstring)
        {
            List<vim.LevelDef> LevelsList = new List<vim.LevelDef>();
            foreach (JsonData item in JsonMapper.ToObject(jstring)["levels"])
            {
                LevelsList.Add(new vim.LevelDef
                {
                    id = item["name"].GetString(),
                    name = item["name"].GetString(),
                    elevation = (float)item["elevation"].GetDouble()
                });
            }
            var levels = new vim.LevelDefCollection
            {
                levels = LevelsList
            };
            Export.CurrentScenePart.AddLevels(levels);

        }

        /// <summary>
        /// Replaces the current scene part's container with one built from the host's transform; if
        /// construction throws, the error is logged and the old container stays.
        /// </summary>
        [ComVisible(true)]
        public void CreateMeshPos(object obj_transform)
        {
            try
            {
                Export.CurrentScenePart.m_cont = new MeshContainer(obj_transform);
            }
            catch (Exception e)
            {
                Log.WriteError("CreateMeshPos", e);
            }
        }
        /// <summary>
        /// v_ahash must hold a boxed int: it is unboxed as int and then widened to long, so any
        /// other boxed type throws and is logged. A mesh with no positions is skipped and not
        /// counted; any other mesh is added under level_name with its properties.
        /// </summary>
        [ComVisible(true)]
        public void CreateMesh(object obj_pos, object obj_uv, object obj_surf, object obj_prop, object v_objType, object v_ahash, string level_name)
        {
            try
            {
                long ahash = (int)v_ahash;
                var mesh = new Mesh(obj_pos, obj_uv, obj_surf, ahash);
                if (mesh.Positions.Count > 0)
                {
                    m_objects_count++;
                    Export.CurrentScenePart.Add(mesh, level_name, obj_prop);
                }
                else
                {
                    Log.Write("Mesh has 0 Points. Skipping");
                }
            }
            catch (Exception e)
            {
                Log.WriteError("CreateMesh", e);
            }
        }

        [ComVisible(true)]
        public void CreateLight(object obj_light)
        {
        }

        /// <summary>
        /// Material 0 is added on first use, even when rooms are not exported. With rooms enabled,
        /// the room's transform becomes the current container, and an empty Mesh is added under the
        /// "Rooms" level with the room properties, counting as one object.
        /// </summary>
        [ComVisible(true)]
        public void CreateRoom(object obj_transform, object obj_prop)
        {
            if (!Export.CurrentScenePart.m_materials.ContainsKey(0))
            {
                MaterialDesc desc = new MaterialDesc(0.0f);
                Export.CurrentScenePart.Add(desc, 0);
            }
            if (m_export_rooms)
            {
                Export.CurrentScenePart.m_cont = new MeshContainer(obj_transform);
                var mesh = new Mesh();
                m_objects_count++;
                Export.CurrentScenePart.Add(mesh, "Rooms", obj_prop);
            }
        }

        /// <summary>
        /// Adds the host's viewpoints to the current export's sheet set; errors are logged.
        /// </summary>
        [ComVisible(true)]
        public void CreateViewPoints(object obj_viewpoints, object obj_names)
        {
            try
            {
                ViewPoints.AddViewpoints(obj_viewpoints, obj_names, m_export.vsheets);
            }
            catch (Exception e)
            {
                Log.WriteError("CreateViewPoints", e);
            }
        }

        /// <summary>
        /// Adds one sheet described by JSON to the current sheet set, together with the scene id,
        /// the scene name and this export's binding-only flag.
        /// </summary>
        [ComVisible(true)]
        public void CreateSheet(string jstring)
        {
            try
            {
                m_export.vsheets.AddSheet(jstring, m_sceneId, m_scene_name, m_export, IsSheetBindingOnly);
            }
            catch (Exception e)
            {
                Log.WriteError("CreateSheet", e);
            }
        }

        public void ExitApp(bool isOk) { }

        /// <summary>
        /// Switchback handler: it passes the request to the matching view method inside a timed log
        /// scope and reports Success even when that method throws, which happens for example when
        /// no marker-view callback has been stored.
        /// </summary>
        public PlainResponse From3d(From3d_Request request)
        {
            using (new vib.Utils.LogStopwatch("Processing From3d switchback:"))
            {
                try
                {
                    SetViewFromRequest(request);
                }
                catch (Exception e)
                {
                    SLog.Write("On SwitchbackSupporter, From3d exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        /// <summary>
        /// Issue switchbacks take the same 3D view path as From3d.
        /// </summary>
        public PlainResponse FromIssue(From3d_Request request)
        {
            using (new vib.Utils.LogStopwatch("Processing FromIssue switchback:"))
            {
                try
                {
                    SetViewFromRequest(request);
                }
                catch (Exception e)
                {
                    SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        public PlainResponse FromClash(FromClash_Request request)
        {
            using (new vib.Utils.LogStopwatch("Processing FromClash switchback:"))
            {
                try
                {
                    SetViewFromClashRequest(request);
                }
                catch (Exception e)
                {
                    SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        /// <summary>
        /// 2D issue switchbacks go to OnIssue2DShow, with the same error handling.
        /// </summary>
        public PlainResponse From2d(From2d_Request request)
        {
            using (new vib.Utils.LogStopwatch("Processing From2d switchback:"))
            {
                try
                {
                    OnIssue2DShow(request);
                }
                catch (Exception e)
                {
                    SLog.Write("On SwitchbackSupporter, From2d exception: {0}", e.ToString());
                }
            }
            return new PlainResponse { Result = vim.Switchback.Result.Success };
        }

        /// <summary>
        /// Only positioning mode 0 converts. The project location's X, Y, Z and ANGLE build a
        /// ProjectLocation, and the marker is converted on the markers app dispatcher, with Wait
        /// blocking until that is done. Any other mode leaves the marker unchanged.
        /// </summary>
        private void markerConvertToWorld(SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0) // to Project
            {
                JsonData location = JsonMapper.ToObject(GetProjectLocation());  // To retreive the ELEVATION and ANGLE of PLLOBAL COORDINATES
                double x = location["X"].GetDouble(), y = location["Y"].GetDouble(), rot = location["ANGLE"].GetDouble(), elevation = location["Z"].GetDouble();
                double[] matrix = new double[12];
                ProjectLocation ConvertLocation = new ProjectLocation(x, y, rot, elevation);
                MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    marker.ConvertPositioning(ConvertLocation, false);
                })).Wait();
            }
        }

        /// <summary>
        /// Converts a version-1 request in place, using the project location from the host. Only
        /// the camera position is transformed, in the direction given by fromWorld. Section cuts
        /// are rebuilt one by one through Plane3d into new SPlane5 values with the same normal and
        /// distance, and the list is replaced. Requests of other versions are left as they are.
        /// </summary>
        private void markerConvertToLocal(From3d_Request request, bool fromWorld)
        {
            // Convert Clipping planes to Local coordinates
            JsonData location = JsonMapper.ToObject(GetProjectLocation());  // To retreive the ELEVATION and ANGLE of PLLOBAL COORDINATES
            double x = location["X"].GetDouble(), y = location["Y"].GetDouble(), rot = location["ANGLE"].GetDouble(), elevation = location["Z"].GetDouble();
            double[] matrix = new double[12];
            ProjectLocation ConvertLocation = new ProjectLocation(x, y, rot, elevation);
            var camera = request.CommonArgs.Camera;
            if (request.CommonArgs.Version == MarkerVersion.V1 && ConvertLocation != null)  // For version 1 only
            {
                if (camera != null)
                {
                    Log.Write("markerConvertPositioning fromWorld = {0} : marker campos:[{1}]", fromWorld, JsonMapper.ToJson(camera.Position));
                    camera.Position = ConvertLocation.PointConvert(camera.Position, fromWorld);
                    Log.Write("  campos after transform:[{0}]", JsonMapper.ToJson(camera.Position));
                }

                if (request.CommonArgs.SectionCuts != null)
                {
                    Log.Write("Issue has {0} section planes", request.CommonArgs.SectionCuts.Count.ToString());
                    var planes = new List<SPlane5>(request.CommonArgs.SectionCuts.Count);
                    foreach (var plane5 in request.CommonArgs.SectionCuts)
                    {
                        Plane3d p3d = new Plane3d
                        {
                            normal = plane5.normal.ToVector3d(),
                            dist = plane5.dist
                        };

                        var p3dToPlane = new SPlane5
                        {
                            dist = (float)p3d.dist,
                            normal = p3d.normal.ToVector3(),
                        };
                        planes.Add(p3dToPlane);
                    }
                    request.CommonArgs.SectionCuts = planes;
                }
            }
        }

        /// <summary>
        /// COM progress channel for the host, acting on the shared bar. START sets the range to
        /// progress and begins; END closes with exportRes; NOMESHES closes with a nothing-to-export
        /// result; STEP advances one step; any other command only reports state. It returns 1 when
        /// the bar is canceled and 0 otherwise, so the host can stop.
        /// </summary>
        [ComVisible(true)]
        public int ProgressBar(string message, int progress, int command)
        {
            ProgressBar pb = s_exportProgress;
            switch ((PB_command)command)
            {
                case PB_command.START:
                    pb.Maximum = progress;
                    pb.Value = 0;
                    pb.Begin(message);
                    break;
                case PB_command.END:
                    pb.End(exportRes, "ArchiCad");
                    break;
                case PB_command.NOMESHES:
                    pb.End(new ResultInfo(amazon.lib.Result.NothingToExport, message, null), null);
                    break;
                case PB_command.STEP:
                    pb.PerformStep(message);
                    break;
            }
            if (!pb.isCanceled)
                return 0;
            return 1;
        }
    }

    #endregion
}
