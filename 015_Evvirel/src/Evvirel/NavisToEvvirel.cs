/*
 * Runs as a Navisworks event-watcher plugin that links the host to an external client through a
 * service channel. On load it starts that link, then follows each document's renames, saves and
 * model-collection changes, broadcasting file names and recording model file timestamps. Client
 * requests are answered here: clash tests read through ClashManager become SMarker records, with
 * Navisworks coordinates mapped to the client's axes and units, and viewpoints, exports and merge
 * data are passed back as bytes. Switchback requests from 3D, issue, clash or 2D views reset the
 * active tool, change sheet, camera, visibility and section cuts inside a document transaction,
 * and share one cancellation source so a newer request cancels the older one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using DorviLin;
using Switchback = vim.Switchback;
using System.Threading;
using vim;
using SheetInfo = Autodesk.Navisworks.Api.SheetInfo;

namespace Evvirel
{
    [Plugin("RalroTec.0.EvvirelPlugin", "DaltaliaLLC",
    DisplayName = "EvvirelPluginApp")]
    public partial class NavisToEvvirel : EventWatcherPlugin, IProgressBarHolder, ICadExporter, Switchback.ISwitchbackSupporter, Switchback.ISwitchbackCancellable, ICancellable, IServiceRequestCancellable
    {
        /// <summary>
        /// Short maps to 1, Full to 2 and Update to 3. OpClashesGet answers Short with the short
        /// message code and both Full and Update with the full code; only Short skips cameras and
        /// section boxes, and only Full builds the guid map, unhides all items and attaches
        /// snapshots.
        /// </summary>
        public enum ClashesGetPass { Short = 1, Full, Update };
        internal delegate void ProcessSectionBoxPlaneDelegate(Vector3D basis, double magnitude);

        /// <summary>
        /// Set by the first DoStartup call; any later instance finds it non-null and skips startup.
        /// It stays null until OnLoaded has run, so Instance returns null before then.
        /// </summary>
        internal static NavisToEvvirel InternalInstance = null;

        public static ICadExporter Instance { get { return InternalInstance; } }

        /// <summary>
        /// Passed to ClashManager.ExportClashes as one more than this value, that is 8001.
        /// </summary>
        private const int MAX_CLASHES_IN_GROUP = 8000;

        /// <summary>
        /// Source for the switchback operation now running; StartNewOperation replaces it and
        /// Cancel signals it.
        /// </summary>
        private CancellationTokenSource cancellationSource;

        /// <summary>
        /// ISwitchbackCancellable implementation
        /// </summary>
        public void Cancel()
        {
            // The null-conditional call makes a Cancel before any operation has started do
            // nothing.
            cancellationSource?.Cancel();
        }

        /// <summary>
        /// Every switchback handler calls this first, so a new request cancels the token handed to
        /// the previous one; a handler still running on the old token can see
        /// IsCancellationRequested at its next check and return Cancelled.
        /// </summary>
        private CancellationToken StartNewOperation()
        {
            // cancel previous operation
            Cancel();

            cancellationSource = new CancellationTokenSource();
            return cancellationSource.Token;
        }

        /// <summary>
        /// Captured from whichever thread runs DoStartup.
        /// </summary>
        public Dispatcher dispatcher { get; private set; }
        public AppCadMasterClient appMaster { get; private set; }

        /// <summary>
        /// While this is non-null OnExport refuses a new export with res -3; OnExport sets it just
        /// before starting the export.
        /// </summary>
        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// True only when both bits of the mask in OpIssueTrackerState were set in the last
        /// system-state notification.
        /// </summary>
        public bool IsIssueTrackerReady;

        /// <summary>
        /// Maps each tracked model to the UTC write time of its file, or of the matching .nwc when
        /// NWC cache reading is on. UpdateDocumentState keeps it in step with the model collection;
        /// models whose file name starts with bim360 or whose timestamp cannot be read are never
        /// entered.
        /// </summary>
        private readonly Dictionary<Model, DateTime> _modelsUpdateTimestamps = new Dictionary<Model, DateTime>();

        #region Plugin start code
        private void DoStartup()
        {
            // Guard so startup runs once per process even if several plugin instances are loaded.
            if (InternalInstance != null)
            {
                return;
            }
            InternalInstance = this;

            dispatcher = Dispatcher.CurrentDispatcher;
            // The host app is set before logging starts and before the client objects below are
            // created.
            HostApp.set(HostApp.Runtime.Esko, HostApp.Id.Navisworks);

            Logging.InitializeTraceListener();
            SLog.Write("Navis plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
            SLog.Write(Autodesk.Navisworks.Api.Application.Version.RuntimeProductName);

            // The app type becomes NavisworksCompat only when a plugin record with exactly this Id
            // is present; a null Plugins or PluginRecords leaves it as plain Navisworks.
            var isCompat = false;
            if (Application.Plugins != null)
            {
                if (Application.Plugins.PluginRecords != null)
                {
                    if (Application.Plugins.PluginRecords.Any(pr =>
                    {
                        return pr.Id == "NativeExportPluginAdaptor_lcodpclash_Export.Navisworks";
                    }))
                    {
                        isCompat = true;
                    }
                }
            }

            // The master has to exist before Init receives it, and Init runs before Begin starts
            // the service client; DoShutdown ends it again.
            appMaster = new AppNavisMaster(isCompat ? AppType.NavisworksCompat : AppType.Navisworks);
            ServiceClient.Singleton.Init(appMaster, null);
            ServiceClient.Singleton.Begin(30, false);

            // Only documents added after this subscription get the per-document handlers attached
            // in Application_DocumentAdded.
            Application.DocumentAdded += Application_DocumentAdded;

            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("NavisExport");

            LocaleUtils.InitLocale();
        }

        private void DoShutdown()
        {
            Application.DocumentAdded -= Application_DocumentAdded;

            ServiceClient.Singleton.End();
        }

        public override void OnLoaded()
        {
            DoStartup();
        }

        public override void OnUnloading()
        {
            // Instance is the static set by the first DoStartup, so shutdown runs only once
            // startup has passed its guard.
            if (Instance != null)
            {
                DoShutdown();
            }
        }
        #endregion

        public void ExitApp(bool isOk)
        {
        }
        /// <summary>
        /// Reads the name from the active document rather than from the sender, whose name is only
        /// logged. A blank active name sends nothing; a broadcast outside a save also clears
        /// selectedClashNodes first.
        /// </summary>
        private void ActiveDocument_FileNameChanged(object sender, EventArgs e)
        {
            String filename = (sender as Document)?.FileName;

            SLog.Write("ActiveDocument_FileNameChanged " + filename);
            if (Autodesk.Navisworks.Api.Application.ActiveDocument != null)
            {
                var cur = Autodesk.Navisworks.Api.Application.ActiveDocument.FileName;

                if (!ignoreFileNameChanged)
                {
                    if (!string.IsNullOrWhiteSpace(cur))
                    {

                        if (selectedClashNodes != null)
                        {
                            selectedClashNodes = null;
                        }

                        appMaster.PostAsBroadcast(new SMarkerApi() { code = SMarkerApi.Code.AP_IPC_CMD_CLASH_FILENAME_CHANGED, file_name = cur, result = 0 });
                    }

                }
            }

            // The flag set by FileSaving suppresses the rename broadcast of that save and is cleared
            // on every rename event and when the save ends. The save path sends its own broadcast
            // from FileSaved instead.
            ignoreFileNameChanged = false;
        }

        /// <summary>
        /// Public list that this class only clears, when the active document gets a new non-blank
        /// name outside a save.
        /// </summary>
        public List<KeyValuePair<String, List<String>>> selectedClashNodes;

        /// <summary>
        /// Raised by Document_FileSaving and lowered by Document_FileSaved and by every rename
        /// event.
        /// </summary>
        private bool ignoreFileNameChanged = false;

        /// <summary>
        /// Runs before a save; its effect here is raising the flag that mutes the rename broadcast.
        /// </summary>
        private void Document_FileSaving(object sender, FileSaveEventArgs e)
        {
            ignoreFileNameChanged = true;

            if (Autodesk.Navisworks.Api.Application.ActiveDocument != null)
            {
                var cur = Autodesk.Navisworks.Api.Application.ActiveDocument.FileName;
            }
        }

        /// <summary>
        /// Lowers the flag and broadcasts the saved active document's name, provided it is not
        /// blank; this is the one name broadcast a save produces.
        /// </summary>
        private void Document_FileSaved(object sender, FileSaveEventArgs e)
        {
            ignoreFileNameChanged = false;
            if (Autodesk.Navisworks.Api.Application.ActiveDocument != null)
            {
                var cur = Autodesk.Navisworks.Api.Application.ActiveDocument.FileName;

                if (!string.IsNullOrWhiteSpace(cur))
                {
                    appMaster.PostAsBroadcast(new SMarkerApi() { code = SMarkerApi.Code.AP_IPC_CMD_CLASH_FILENAME_CHANGED, file_name = cur, result = 0 });
                }

            }
        }

        /// <summary>
        /// Attaches rename, save and model-collection handlers to each new document; a document
        /// with a null file name is logged differently but still gets all four handlers.
        /// </summary>
        private void Application_DocumentAdded(object sender, DocumentEventArgs e)
        {
            if (e.Document == null)
            {
                return;
            }

            if (e.Document.FileName == null)
            {
                SLog.Write("File name is null");
            }
            else
            {
                SLog.Write("Application_DocumentAdded: {0}", e.Document.FileName);
            }
            // Handlers are attached per document, so each added document reports its own renames
            // and saves.
            e.Document.FileNameChanged += ActiveDocument_FileNameChanged;
            e.Document.FileSaving += Document_FileSaving;
            e.Document.FileSaved += Document_FileSaved;
            // Model additions and removals reach UpdateDocumentState through OnCollectionChanged.
            e.Document.Models.CollectionChanged += OnCollectionChanged;
        }

        /// <summary>
        /// If the sender is not a Document the cast yields null, and UpdateDocumentState then
        /// clears every stored timestamp.
        /// </summary>
        private void OnCollectionChanged(object sender, EventArgs eventArgs)
        {
            var document = sender as Document;

            UpdateDocumentState(document);
        }

        /// <summary>
        /// Returns null for any model not in the map: bim360 models, models whose timestamp read
        /// failed, and models not yet seen by a collection change.
        /// </summary>
        public DateTime? GetUpdatedModelFileModificationDate(Model model)
        {
            DateTime timestamp;
            var isModelTimestampStored = _modelsUpdateTimestamps.TryGetValue(model, out timestamp);

            return isModelTimestampStored ? timestamp : (DateTime?)null;
        }

        /// <summary>
        /// Reads the boolean option model.nwc.caching.read_enable from the Navisworks option tree;
        /// the root set is fetched while an option lock is held.
        /// </summary>
        public bool GetReadNwCacheEnabled()
        {
            Autodesk.Navisworks.Api.Interop.LcUOptionSet OptionSetRoot;
            using (var Lock = new Autodesk.Navisworks.Api.Interop.LcUOptionLock())
            {
                OptionSetRoot = Autodesk.Navisworks.Api.Interop.LcUOption.GetRoot(Lock);
            }

            return OptionSetRoot.GetBoolean("model.nwc.caching.read_enable");
        }

        /// <summary>
        /// Picks the file whose UTC write time stands for the model. With cache reading off, or for
        /// a model already in .nwd or .nwc form, it is the model file itself; otherwise it is the
        /// .nwc beside it if that exists, else the model file, so with caching on model.rvt yields
        /// the time of model.nwc when present. Any exception is logged and returns false with a
        /// default timestamp.
        /// </summary>
        private bool TryGetModelTimestamp(Model model, bool isReadFromNwCacheEnabled, out DateTime timestamp)
        {
            var modelFilePath = model.FileName;

            try
            {
                // Read first so it can serve as the fallback in every branch below.
                var lastModificationDateUtc = File.GetLastWriteTimeUtc(modelFilePath);
                var extension = Path.GetExtension(modelFilePath);

                // NWD or NWC files are timestamped directly
                var isNwdOrNwcFile = extension == ".nwd" || extension == ".nwc";
                // The extension test compares exact strings, so only lower-case .nwd and .nwc take
                // this direct branch.
                if (!isReadFromNwCacheEnabled || isNwdOrNwcFile)
                {
                    timestamp = lastModificationDateUtc;
                    return true;
                }

                // if reading from NWC cache is enabled, the model can be opened from the corresponding nwc, which may be missing
                var nwdFilePath = Path.ChangeExtension(modelFilePath, ".nwc");

                // File.Exists returns false instead of throwing for a missing or unreachable path,
                // so the model file time is used then.
                if (File.Exists(nwdFilePath))
                {
                    timestamp = File.GetLastWriteTimeUtc(nwdFilePath);
                }
                else
                {
                    timestamp = lastModificationDateUtc;
                }
                return true;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write($"{nameof(TryGetModelTimestamp)}: {e}");
                timestamp = default(DateTime);
                return false;
            }
        }

        /// <summary>
        /// Compares the document's models with the stored keys: keys not in this document are
        /// dropped and models new to the map get a timestamp. A model already present keeps its
        /// first timestamp, so later changes to its file are not picked up here. A null document
        /// clears the whole map.
        /// </summary>
        private void UpdateDocumentState(Document document)
        {
            if (document != null)
            {
                // Read once per call so every new model in this pass uses the same setting.
                var isReadFromNwCacheEnabled = GetReadNwCacheEnabled();

                var models = document.Models;

                // List of models newly added to the document
                var addedModels = models.Except(_modelsUpdateTimestamps.Keys).ToList();
                // List of models removed from the document
                var removedModels = _modelsUpdateTimestamps.Keys.Except(models).ToList();

                // Removal runs first; both lists were materialised with ToList, so the dictionary
                // can be changed while they are looped over.
                foreach (var removedModel in removedModels)
                {
                    _modelsUpdateTimestamps.Remove(removedModel);
                }

                // Models whose file name starts with bim360, in any letter case, are skipped and
                // never get a timestamp.
                foreach (var model in addedModels.Where(m => !m.FileName.StartsWith("bim360", StringComparison.InvariantCultureIgnoreCase)))
                {
                    DateTime modificationDateUtc;

                    // On failure the model stays out of the map and so counts as added again at
                    // the next collection change.
                    if (TryGetModelTimestamp(model, isReadFromNwCacheEnabled, out modificationDateUtc))
                    {
                        _modelsUpdateTimestamps[model] = modificationDateUtc;
                    }
                }
            }
            else
            {
                _modelsUpdateTimestamps.Clear();
            }
        }

        /// <summary>
        /// Builds the request for a new issue from the active document. It fails only when there is
        /// no active document, its file name is blank, or the link is null. Capture errors after
        /// that are logged and the request is still returned, lacking whichever of camera, section
        /// cuts or sheet was not set.
        /// </summary>
        private bool TryCreateNewIssueRequest(SwitchbackLink switchbackLink, out Switchback.ToIssue_Request result)
        {
            result = null;
            if (Autodesk.Navisworks.Api.Application.ActiveDocument == null || string.IsNullOrWhiteSpace(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName))
            {
                SLog.Write("TryCreateNewIssueRequest Document == null");
                return false;
            }

            if (switchbackLink == null)
            {
                SLog.Write("TryCreateNewIssueRequest switchbackLink == null");
                return false;
            }

            // The host id is NavisworkClashes_i only when the client config type is
            // NavisworksClashes; every request gets a fresh Guid and version 1.
            result = new Switchback.ToIssue_Request() { CadHostAppId = (int)(appMaster.config.type == AppType.NavisworksClashes ? HostApp.Id.NavisworkClashes_i : HostApp.Id.Navisworks_i), Guid = Guid.NewGuid().ToString(), Version = 1, Snapshot = Utils.GetSnapshot(), SwitchbackLink = switchbackLink, VisualOperations = Utils.CreateVisualOperations(switchbackLink) };

            try
            {
                // A 3D sheet contributes camera and section cuts; any other sheet type contributes
                // a sheet record instead.
                if (Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveSheet.SheetType == SheetType.Sheet3d)
                {
                    // Unit info is set up right before the scale is read, the same order
                    // OpClashesGet uses.
                    vimexp.Utils.UnitInfo.Create<Utils.UnitInfo>();
                    double unitScale = Utils.GetScale();
                    result.Camera = Utils.GetCamera(unitScale);
                    result.SectionCuts = Utils.GetSectionsForIssue();
                }
                else
                {
                    result.Sheet = Utils.GetSheet();
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }

            return true;
        }

        /// <summary>
        /// The reply is always null; the only effect is updating IsIssueTrackerReady from the bits
        /// in the message's result field.
        /// </summary>
        private void OpIssueTrackerState(int bits, Action<SMarkerApi> answer)
        {
            const int mask = 3;//bits 'DeskNav_IssueData_Ready' and 'DeskNav_IssueEditor_Ready'
            // Both bits must be set: 3 or 7 give true, while 1 or 2 give false.
            var ready = (bits & mask) == mask;
            this.IsIssueTrackerReady = ready;
            answer(null);
        }

        /// <summary>
        /// Handles incoming client messages; every code, known or not, is answered with null, and
        /// only the system-state notification also changes state.
        /// </summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.AP_IPC_CMD_AVAILABILITY_NOTIFY:
                    answer(null);
                    break;

                case SMarkerApi.Code.AP_IPC_CMD_PASS_PARAM_SYSTEM_STATE_NOTIFY:
                    OpIssueTrackerState(In.result, answer);
                    break;

                default:
                    answer(null);
                    break;
            }
        }

        /// <summary>
        /// Turns the clash tests reported by ClashManager into one reply. Each test adds a
        /// ClashTest entry, one marker per clash group and one per clash in the test's own list,
        /// each with items, status, assignment and comments. Lengths are divided by the unit scale
        /// and axes map (x, y, z) to (-x, z, -y), so point (2, 3, 4) at scale 2 becomes (-1, 2,
        /// -1.5). A failed export answers with result -1 and empty lists.
        /// </summary>
        public void OpClashesGet(ClashesGetPass pass, List<SMarker> mclashes, bool import_xml, bool box_height_as_level, float clash_box_scale, Action<SMarkerApi> answer)
        {
            Dictionary<String, SMarker> setGuidClashes = null;
            // Full pass only: incoming markers are indexed by clash guid, which later decides
            // which clashes get snapshots; Dictionary.Add throws on a duplicate guid. Short and
            // Update leave the map null.
            if (pass == ClashesGetPass.Full)
            {
                setGuidClashes = new Dictionary<string, SMarker>();

                foreach (SMarker mclash in mclashes)
                {
                    setGuidClashes.Add(mclash.clash.guid, mclash);
                }

                // All items are made visible before the full export starts.
                NavisworksApiWrapper.UnhideAllItems();
            }

            // The callback receives a success flag and the tests; the reply is sent from inside
            // it.
            ClashManager.ExportClashes(pass, setGuidClashes, NavisToEvvirel.MAX_CLASHES_IN_GROUP + 1, import_xml, box_height_as_level, clash_box_scale, (res, tests) =>
            {
                // Result 0 marks success and -1 failure; the lists start empty so a failed export
                // still sends valid collections.
                SMarkerApi sapi = new SMarkerApi { code = pass == ClashesGetPass.Short ? SMarkerApi.Code.AP_IPC_MSG_PASS_PARAM_CLASHES_SHORT : SMarkerApi.Code.AP_IPC_MSG_PASS_PARAM_CLASHES_FULL, markers = new List<SMarker>(), clash_tests = new List<vim.ClashTest>(), result = res ? 0 : -1 };
                if (!res)
                {
                    answer(sapi);
                    return;
                }

                vimexp.Utils.UnitInfo.Create<Utils.UnitInfo>();
                double unitScale = Utils.GetScale();

                foreach (var mtest in tests)
                {
                    // Tolerance is scaled like every other length: 0.05 at scale 0.5 becomes 0.1.
                    sapi.clash_tests.Add(new vim.ClashTest
                    {
                        name = mtest.m_testName,
                        tolerance = (float)(mtest.m_tolerance / unitScale),
                        guid = mtest.m_guid
                    });

                    Dictionary<String, SMarker> mmm = new Dictionary<String, SMarker>();
                    foreach (var mgr in mtest.m_groups)
                    {
                        SMarker m0 = new SMarker();
                        // Each marker gets a new GUID on every export; the id that stays the same
                        // across exports is the clash guid set below.
                        m0.GUID = System.Guid.NewGuid();
                        m0.version = 1;
                        m0.title = mtest.m_testName + ": " + mgr.m_name;
                        // Titles are cut to their first 255 characters, so a 300-character test
                        // and group name loses its last 45.
                        if (m0.title.Length > 255) m0.title = m0.title.Substring(0, 255);

                        // Group markers carry version 2 clash data with the group name as both
                        // name and group.
                        m0.clash = new SMarker.Clash { name = mgr.m_name, group = mgr.m_name, test = mtest.m_testName, items = new List<SMarker.ClashItem>(), guid = mgr.m_guid, test_guid = mgr.m_test_guid, navisworks_status = mgr.m_status, version = 2, assigned = mgr.m_assigned };
                        // The stored status is cast to the COM test-result status enum before
                        // being mapped to a marker status.
                        m0.status = NavisworksApiWrapper.toMarkerStatus((Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus)mgr.m_status);
                        m0.assigned = mgr.m_assigned;

                        // The Short pass skips cameras and section boxes.
                        if (pass != ClashesGetPass.Short)
                        {
                            try
                            {
                                if (mgr.m_cam_axis == null) continue;
                                Autodesk.Navisworks.Api.Vector3D up = new Vector3D();
                                Autodesk.Navisworks.Api.Vector3D forward = new Vector3D();
                                // Up and forward vectors are derived from the stored axis and
                                // angle through a rotation.
                                Geometry.GetCameraVectors(new Rotation3D(new UnitVector3D(mgr.m_cam_axis.X, mgr.m_cam_axis.Y, mgr.m_cam_axis.Z), mgr.m_cam_angle), out up, out forward);

                                m0.camera = new SMarker.CameraTransform
                                {
                                    type = mgr.m_cam_projection == 1 ? SMarker.CameraTransform.CameraType.Orthogonal : SMarker.CameraTransform.CameraType.Perspective,
                                    position_bind = new Vector3d { x = -(mgr.m_cam_pos.X / unitScale), y = (mgr.m_cam_pos.Z / unitScale), z = -(mgr.m_cam_pos.Y / unitScale) },
                                    forward_bind = new Vector3 { x = -(float)up.X, y = (float)up.Z, z = -(float)up.Y },
                                    up_bind = new Vector3 { x = -(float)forward.X, y = (float)forward.Z, z = -(float)forward.Y },
                                    fov = 45.0f,
                                    viewToWorldScale = 1.0f
                                };
                                // The bound values are copied to the plain camera fields so both
                                // sets agree.
                                m0.camera.exist_bind = true;
                                m0.camera.position = m0.camera.position_bind.ToVector3();
                                m0.camera.forward = m0.camera.forward_bind;
                                m0.camera.up = m0.camera.up_bind;

                                // Parallel views use half the scaled height field, so 10 at scale
                                // 1 gives 5; perspective views use the scaled length of the
                                // group's bounding-box diagonal.
                                if (m0.camera.type == SMarker.CameraTransform.CameraType.Orthogonal)
                                    m0.camera.viewToWorldScale = (float)(mgr.m_cam_HeightField / 2 / unitScale);
                                else
                                    m0.camera.viewToWorldScale = (float)((mgr.bb_max - mgr.bb_min).Length / 1.0 / unitScale);

                                // Only perspective views overwrite fov here, converting the height
                                // field from radians to degrees. Parallel views keep the 45 set
                                // above.
                                if (m0.camera.type != SMarker.CameraTransform.CameraType.Orthogonal)
                                    m0.camera.fov = (float)(mgr.m_cam_HeightField * 180.0 / Math.PI);

                                // A section box is added only when both bounding corners are
                                // present.
                                if (mgr.bb_min != null && mgr.bb_max != null)
                                    NavisworksApiWrapper.addSectionBox(m0, mgr.bb_min, mgr.bb_max, unitScale);
                            }
                            catch (Exception e)
                            {
                                // Errors in camera setup are logged and the marker is still added,
                                // without whatever was not yet set.
                                SLog.Write($"ExportClashes, in test: {mtest.m_testName}, group: { mgr.m_name},  exception: {e.ToString()} ");
                            }
                        }

                        // Snapshots are attached only in the Full pass, only for clashes
                        // IsSnapshotRequired approves from the guid map, and only when both the
                        // picture and thumbnail paths are non-empty.
                        if (pass == ClashesGetPass.Full && ClashManager.IsSnapshotRequired(setGuidClashes, mgr.m_guid) && !string.IsNullOrEmpty(mgr.m_picture) && !string.IsNullOrEmpty(mgr.m_thumb_picture))
                        {
                            // Both picture links are stored; the file name is always snapshot.jpg.
                            m0.snapshot = new SMarker.Snapshot { filename = "snapshot.jpg", links = new SMarker.Snapshot.LinksStruct { small = mgr.m_thumb_picture, original = mgr.m_picture }, sub_markups_type = SMarker.Snapshot.SnapshotType.st_jpg | SMarker.Snapshot.SnapshotType.st_grab | SMarker.Snapshot.SnapshotType.st_link };
                        }

                        // Each clash in the group becomes one item; a null center leaves the item
                        // center at the default Vector3.
                        foreach (ClashIT mit in mgr.m_claches)
                        {
                            Vector3 mm = new Vector3();
                            if (mit.m_clash_center != null)
                            {
                                mm = new Vector3
                                {
                                    x = -(float)(mit.m_clash_center.X / unitScale),
                                    y = (float)(mit.m_clash_center.Z / unitScale),
                                    z = -(float)(mit.m_clash_center.Y / unitScale),
                                };
                            }

                            // Blank or whitespace-only strings become null; disciplines, status
                            // and guid are copied unchanged.
                            m0.clash.items.Add(new SMarker.ClashItem
                            {
                                center = mm,
                                distance = (float)(mit.m_distance / unitScale),

                                src0 = String.IsNullOrWhiteSpace(mit.m_source_file1) ? null : mit.m_source_file1,
                                src1 = String.IsNullOrWhiteSpace(mit.m_source_file2) ? null : mit.m_source_file2,

                                category0 = String.IsNullOrWhiteSpace(mit.m_category1) ? null : mit.m_category1,
                                category1 = String.IsNullOrWhiteSpace(mit.m_category2) ? null : mit.m_category2,

                                discipline0 = mit.m_discipline1,
                                discipline1 = mit.m_discipline2,

                                level = String.IsNullOrWhiteSpace(mit.m_level) ? null : mit.m_level,

                                grid1 = String.IsNullOrWhiteSpace(mit.m_gridLine1) ? null : mit.m_gridLine1,
                                grid2 = String.IsNullOrWhiteSpace(mit.m_gridLine2) ? null : mit.m_gridLine2,

                                authoring_tool_id0 = String.IsNullOrWhiteSpace(mit.m_revitElementID1) ? null : mit.m_revitElementID1,
                                authoring_tool_id1 = String.IsNullOrWhiteSpace(mit.m_revitElementID2) ? null : mit.m_revitElementID2,

                                name = String.IsNullOrWhiteSpace(mit.m_name) ? null : mit.m_name,

                                navisworks_status = mit.m_status,
                                guid = mit.m_guid,
                            });

                        }

                        // Comments are copied only for a non-null, non-empty list; each gets a new
                        // GUID and the text type.
                        if (mgr.m_comments != null && mgr.m_comments.Count > 0)
                        {
                            List<SMarker.Comment> comments = new List<SMarker.Comment>(mgr.m_comments.Count);
                            foreach (var c in mgr.m_comments)
                            {
                                SMarker.Comment cc = new SMarker.Comment()
                                {
                                    type = SMarker.Comment.CommentType.Text,
                                    GUID = Guid.NewGuid(),
                                    text = c.m_body,
                                    created = c.m_dateTime,
                                    reporter = c.m_user
                                };
                                comments.Add(cc);
                            }
                            m0.comments = comments;
                        }

                        sapi.markers.Add(m0);
                        mmm[mgr.m_name] = m0;
                    }

                    // Second loop: one marker per clash in the test's own clash list, each holding
                    // a single item that describes that clash.
                    foreach (ClashIT goo in mtest.m_clashes)
                    {
                        var m1 = new SMarker();
                        {
                            m1.GUID = System.Guid.NewGuid();
                            m1.version = 1;
                            m1.title = mtest.m_testName + ": " + goo.m_name;
                            if (m1.title.Length > 255) m1.title = m1.title.Substring(0, 255);
                        }

                        // Same Short-pass rule as for groups.
                        if (pass != ClashesGetPass.Short)
                        {
                            try
                            {
                                Autodesk.Navisworks.Api.Vector3D up = new Vector3D();
                                Autodesk.Navisworks.Api.Vector3D forward = new Vector3D();
                                Geometry.GetCameraVectors(new Rotation3D(new UnitVector3D(goo.m_cam_axis.X, goo.m_cam_axis.Y, goo.m_cam_axis.Z), goo.m_cam_angle), out up, out forward);

                                m1.camera = new SMarker.CameraTransform
                                {
                                    type = goo.m_cam_projection == 1 ? SMarker.CameraTransform.CameraType.Orthogonal : SMarker.CameraTransform.CameraType.Perspective,
                                    position_bind = new Vector3d { x = -(goo.m_cam_pos.X / unitScale), y = (goo.m_cam_pos.Z / unitScale), z = -(goo.m_cam_pos.Y / unitScale) },
                                    forward_bind = new Vector3 { x = -(float)up.X, y = (float)up.Z, z = -(float)up.Y },
                                    up_bind = new Vector3 { x = -(float)forward.X, y = (float)forward.Z, z = -(float)forward.Y },
                                    fov = 45.0f,
                                    viewToWorldScale = (float)(goo.m_clash_center.Subtract(goo.m_cam_pos).Length / 3.0 / unitScale)
                                };
                                m1.camera.exist_bind = true;
                                m1.camera.position = m1.camera.position_bind.ToVector3();
                                m1.camera.forward = m1.camera.forward_bind;
                                m1.camera.up = m1.camera.up_bind;

                                // Parallel views use twice the scaled height field, so 10 at scale
                                // 1 gives 20. Perspective views keep the scale set above, a third
                                // of the camera-to-center distance (30 gives 10 at scale 1), and
                                // turn the height field from radians into degrees for fov, so
                                // 0.785398 gives about 45.
                                if (m1.camera.type == SMarker.CameraTransform.CameraType.Orthogonal)
                                    m1.camera.viewToWorldScale = ((float)(goo.m_cam_HeightField / unitScale)) * 2;
                                else
                                    m1.camera.fov = (float)(goo.m_cam_HeightField * 180.0 / Math.PI);

                                if (goo.m_bound_min != null && goo.m_bound_max != null)
                                    NavisworksApiWrapper.addSectionBox(m1, goo.m_bound_min, goo.m_bound_max, unitScale);
                            }
                            catch (Exception e)
                            {
                                // Errors are logged and the marker is still added; a null clash
                                // center makes the Subtract above throw, so the marker then has no
                                // camera.
                                SLog.Write(String.Format("ExportClashes exception: {0}", e));
                            }
                        }

                        // Same snapshot rule as for groups, using this clash's own picture paths.
                        if (pass == ClashesGetPass.Full && ClashManager.IsSnapshotRequired(setGuidClashes, goo.m_guid) && !string.IsNullOrEmpty(goo.m_clash_pic_path) && !string.IsNullOrEmpty(goo.m_thumb_pic_path))
                        {
                            m1.snapshot = new SMarker.Snapshot { filename = "snapshot.jpg", links = new SMarker.Snapshot.LinksStruct { small = goo.m_thumb_pic_path, original = goo.m_clash_pic_path }, sub_markups_type = SMarker.Snapshot.SnapshotType.st_jpg | SMarker.Snapshot.SnapshotType.st_grab | SMarker.Snapshot.SnapshotType.st_link };
                        }

                        // Unlike group markers, no group name is set.
                        m1.clash = new SMarker.Clash { name = goo.m_name, test = mtest.m_testName, items = new List<SMarker.ClashItem>(), guid = goo.m_guid, test_guid = goo.m_test_guid, navisworks_status = goo.m_status, version = 2, assigned = goo.m_assigned };

                        // When the clash has no center the item center stays (1, 1, 1).
                        Vector3 center = new Vector3 { x = 1f, y = 1f, z = 1f };
                        if (goo.m_clash_center != null)
                        {
                            center = new Vector3
                            {
                                x = -(float)(goo.m_clash_center.X / unitScale),
                                y = (float)(goo.m_clash_center.Z / unitScale),
                                z = -(float)(goo.m_clash_center.Y / unitScale),
                            };
                        }

                        {//fill item 0
                            // Same blank-to-null rules as for group items.
                            m1.clash.items.Add(new SMarker.ClashItem
                            {
                                center = center,
                                distance = (float)(goo.m_distance / unitScale),

                                src0 = String.IsNullOrWhiteSpace(goo.m_source_file1) ? null : goo.m_source_file1,
                                src1 = String.IsNullOrWhiteSpace(goo.m_source_file2) ? null : goo.m_source_file2,

                                category0 = String.IsNullOrWhiteSpace(goo.m_category1) ? null : goo.m_category1,
                                category1 = String.IsNullOrWhiteSpace(goo.m_category2) ? null : goo.m_category2,

                                discipline0 = goo.m_discipline1,
                                discipline1 = goo.m_discipline2,

                                level = String.IsNullOrWhiteSpace(goo.m_level) ? null : goo.m_level,

                                grid1 = String.IsNullOrWhiteSpace(goo.m_gridLine1) ? null : goo.m_gridLine1,
                                grid2 = String.IsNullOrWhiteSpace(goo.m_gridLine2) ? null : goo.m_gridLine2,

                                authoring_tool_id0 = String.IsNullOrWhiteSpace(goo.m_revitElementID1) ? null : goo.m_revitElementID1,
                                authoring_tool_id1 = String.IsNullOrWhiteSpace(goo.m_revitElementID2) ? null : goo.m_revitElementID2,

                                name = String.IsNullOrWhiteSpace(goo.m_name) ? null : goo.m_name,

                                navisworks_status = goo.m_status,
                                guid = goo.m_guid,
                            });
                        }

                        m1.status = NavisworksApiWrapper.toMarkerStatus((Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus)goo.m_status);
                        m1.assigned = goo.m_assigned;

                        // Comments are copied the same way as for groups.
                        if (goo.m_comments != null && goo.m_comments.Count > 0)
                        {
                            List<SMarker.Comment> comments = new List<SMarker.Comment>(goo.m_comments.Count);
                            foreach (var c in goo.m_comments)
                            {
                                SMarker.Comment cc = new SMarker.Comment()
                                {
                                    type = SMarker.Comment.CommentType.Text,
                                    GUID = Guid.NewGuid(),
                                    text = c.m_body,
                                    created = c.m_dateTime,
                                    author = c.m_user
                                };
                                comments.Add(cc);
                            }
                            m1.comments = comments;
                        }
                        sapi.markers.Add(m1);
                    }
                }

                // Sent once, after every test has been processed.
                answer(sapi);
            });
        }

        /// <summary>
        /// Applies the client's clash edits, optionally reruns chosen tests, then answers through
        /// an Update pass of OpClashesGet. A null marker list answers at once with result 0, a
        /// failed update answers with -1, and a failed rerun answers with the update code and
        /// result 0.
        /// </summary>
        public void OpClashesUpdate(List<SMarker> mclashes, List<vim.ClashTest> mtests, Action<SMarkerApi> answer)
        {
            SMarkerApi sapi = new SMarkerApi { code = SMarkerApi.Code.AP_IPC_MSG_PASS_PARAM_CLASH_PARAM_UPDATE, result = 0 };
            if (mclashes != null)
            {
                Dictionary<String, SMarker> m = new Dictionary<String, SMarker>();
                foreach (var _in in mclashes)
                {
                    // Markers without clash data or with an empty guid are skipped; a duplicate
                    // guid makes Dictionary.Add throw.
                    if (_in.clash != null && !string.IsNullOrEmpty(_in.clash.guid))
                        m.Add(_in.clash.guid, _in);
                }
                ClashUtils.UpdateClashes(m, res =>
                {
                    sapi.result = res ? 0 : -1;
                    if (res)
                    {
                        //select tests
                        var set = new HashSet<Guid>();
                        if (mtests != null && mtests.Count > 0)
                        {
                            foreach (var mg in mtests)
                            {
                                Guid g;
                                // Test guids that do not parse are dropped and the set removes
                                // repeats.
                                if (Guid.TryParse(mg.guid, out g) && !set.Contains(g))
                                    set.Add(g);
                            }
                        }

                        // With no valid test guid nothing is rerun and the Update pass reads the
                        // current results.
                        if (set.Count > 0)
                        {
                            if (ClashUtils.RunTests(set))
                            {
                                // On this path the xml import and box-height flags are false and
                                // the box scale is 1.
                                OpClashesGet(ClashesGetPass.Update, mclashes, false, false, 1.0f, answer);
                            }
                            else answer(sapi);
                        }
                        else
                        {
                            OpClashesGet(ClashesGetPass.Update, mclashes, false, false, 1.0f, answer);
                        }
                    }
                    else answer(sapi);
                }); //update clashes
            }
            else
                answer(sapi);
        }

        /// <summary>
        /// Lists saved viewpoints by name and guid for the client; the request bytes are not read.
        /// The current view is always a placeholder named Default view with no uuid.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write($"OnGetViews");

            var viewpoints = ViewPoints.GetViewpointsData();

            var currnetView = new ExportWorkset();
            currnetView.name = "Default view";

            ExportNightViewsAndWorksets data_out = new ExportNightViewsAndWorksets();

            data_out.current_view = currnetView;

            data_out.views = new List<ExportWorkset>();
            // Views keep the order GetViewpointsData returns.
            foreach (var v in viewpoints)
            {
                var w = new ExportWorkset();
                w.name = v.Name;
                w.uuid = v.Guid.ToString();
                data_out.views.Add(w);
            }

            answer(vim.ExportNightViewsAndWorksets.SerializeToBytes(data_out));
        }

        /// <summary>
        /// Refuses a second export while exportProgress is set, and answers -3 with the exception
        /// text when the arguments cannot be deserialised. Otherwise a progress object wrapping
        /// answer and progress is stored and the export runs with it.
        /// </summary>
        public async void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            SLog.Flush();
            var remotepath = AppCadMasterClient.GetClientRegistryName();

            if (exportProgress != null)
            {
                // The busy check comes before parsing, so while an export runs even malformed
                // requests get the conflict message.
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs parameters = null;
            try
            {
                parameters = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string message = e.ToString();
                SLog.Write(message);
                // The full exception text goes back to the client as error_message.
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = message }));
                return;
            }

            exportProgress = new ProgressBar2(this, answer, progress);
            // Nothing follows the await, so the method ends once the export task completes.
            await NavisExport.DoExportAsync(parameters, exportProgress).ConfigureAwait(false);
        }

        /// <summary>
        /// Export, night and clash commands are sent only for a saved document; project link and
        /// activate are sent regardless.
        /// </summary>
        public void OnButtonExport()
        {
            if (Utils.IsDocumentUnsaved())
                return;

            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport();
        }
        public void OnButtonProjectLink()
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdProjectLink();
        }

        public void OnButtonNight()
        {
            if (Utils.IsDocumentUnsaved())
                return;

            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNight();
        }

        public void OnButtonActivate()
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdActivate();
        }

        /// <summary>
        /// Does nothing when the master is not an AppCadMasterClient or a command is still
        /// outstanding. The issue is built in the callback, once the client returns the switchback
        /// link, and sent only if TryCreateNewIssueRequest succeeds.
        /// </summary>
        public void OnButtonNewIssue()
        {
            var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            if (client != null)
            {
                if (client.isCmdBusy) return;//wait for client to return result of cmd

                client.RequestGetSwitchbackLink(switchbackLink =>
                {
                    Switchback.ToIssue_Request m;
                    if (TryCreateNewIssueRequest(switchbackLink, out m))
                    {
                        client.CommandNewIssueExecuted(m);
                    }
                });
            }
        }

        public void OnButtonClashes()
        {
            if (Utils.IsDocumentUnsaved())
                return;
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdClashes();
        }

        /// <summary>
        /// Answers with serialized merge data, or with null after logging and reporting any
        /// exception from the merger.
        /// </summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            CadMergeData mdata;
            try
            {
                mdata = NavisworksLinkMerger.GetMergeData();
            }
            catch (Exception e)
            {
                mdata = null;
                var msg = e.ToString();
                SLog.Write("OnGetMergeData exception: {0}", msg);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("DoGetMergeData exception:");
                sb.AppendLine(msg);

                ralveto.ExceptionSubmit.SendReport(sb.ToString(), false);
            }
            answer(mdata != null ? CadMergeData.SerializeToBytes(mdata) : null);
        }

        /// <summary>
        /// Asks for a target file and writes the dump there; cancelling the dialog writes nothing.
        /// </summary>
        public void OnDumpModelNodes()
        {
            Microsoft.Win32.SaveFileDialog file_save_dialog = new Microsoft.Win32.SaveFileDialog();
            // ShowDialog returns a nullable bool and only true continues; the using block closes
            // the stream after writing.
            bool? ret = file_save_dialog.ShowDialog();
            if (ret != true)
            {
                return;
            }

            using (var file = file_save_dialog.OpenFile())
            {
                DumpModelNodes(file);
            }
        }

        /// <summary>
        /// Writes a tab-separated table, header first, of every model item under the active
        /// document's root items. Each row is indented one space per level below the roots: roots
        /// get none, their children one. An item whose Model is null is skipped with its whole
        /// subtree. The text is UTF-8 encoded and written in one call.
        /// </summary>
        private void DumpModelNodes(System.IO.Stream stream)
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("ModelItem.DisplayName\tModelItem.InstanceHashCode\tModelItem.InstanceGuid\tModel.Guid\tModel.SourceGuid");

            void dump(Autodesk.Navisworks.Api.ModelItem modelItem, int depth)
            {
                // Depth is raised on entry, so a root passed 0 prints at depth 1 with no leading
                // spaces.
                depth++;
                Autodesk.Navisworks.Api.Model model = modelItem.Model;
                if (model == null)
                {
                    return;
                }

                for (int i = 1; i < depth; i++)
                {
                    sb.Append(' ');
                }

                sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}", modelItem.DisplayName, modelItem.InstanceHashCode, modelItem.InstanceGuid, model.Guid, model.SourceGuid));

                foreach (var child in modelItem.Children)
                {
                    dump(child, depth);
                }
            }

            foreach (var c in Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems)
            {
                dump(c, 0);
            }

            var data = System.Text.Encoding.UTF8.GetBytes(sb.ToString());

            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Shows a 3D marker: resets the tool, opens a transaction, switches to the 3D sheet,
        /// applies the camera to a copy of the current viewpoint, changes visibility, writes the
        /// copy back, commits and then applies section cuts. Returns Error when no 3D sheet is
        /// found, Cancelled when a newer request took over at either check, and Success otherwise,
        /// including after a logged exception.
        /// </summary>
        public Switchback.PlainResponse From3d(Switchback.From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From3d switchback:"))
            {
                try
                {
                    CancellationToken cancellationToken = StartNewOperation();

                    Document currentDocument = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    // The active tool is reset before any view change.
                    NavisworksApiWrapper.ResetTool(currentDocument.Tool);

                    using (Transaction docTransaction = new Transaction(currentDocument, "View marker"))
                    {
                        // Changes go to a copy that is written back only near the end, so an early
                        // return leaves the current viewpoint untouched.
                        Viewpoint overlayView = currentDocument.CurrentViewpoint.Value.CreateCopy();

                        // Returns inside the using block skip Commit.
                        if (!NavisworksApiWrapper.Select3dSheet(cancellationToken))
                        {
                            return new Switchback.PlainResponse
                            {
                                Result = Switchback.Result.Error,
                                ErrorMessage = "3d sheet was not found"
                            };
                        }

                        // A null camera keeps the copied viewpoint's camera.
                        if (request.CommonArgs.Camera != null)
                        {
                            NavisworksApiWrapper.ApplyCamera(overlayView, request.CommonArgs.Camera);
                        }

                        // First cancellation check, before visibility changes.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return new Switchback.PlainResponse { Result = Switchback.Result.Cancelled };
                        }

                        try
                        {
                            bool isAnyItemVisible = false;
                            // ShowOnly and the isolate cases start from everything visible, while
                            // ShowExceptThis works on the current visibility; other operations
                            // change nothing here.
                            switch (request.VisualOperation)
                            {
                                case Switchback.VisualOperation.ShowOnly:
                                    NavisworksApiWrapper.UnhideAllItems();
                                    isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, Switchback.VisualOperation.ShowOnly, cancellationToken);
                                    break;
                                case Switchback.VisualOperation.ShowExceptThis:
                                    isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, Switchback.VisualOperation.ShowExceptThis, cancellationToken);
                                    break;
                                case Switchback.VisualOperation.IsolateThisOnly:
                                case Switchback.VisualOperation.IsolateIsolatedOnly:
                                    NavisworksApiWrapper.UnhideAllItems();
                                    // Isolation targets Selected when IsolateSelected is true and
                                    // Isolated otherwise; Selected is then shown on top after the
                                    // selection is cleared.
                                    isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.IsolateSelected ? request.Selected : request.Isolated, request.VisualOperation, cancellationToken);

                                    // Deselect all models
                                    Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.Clear();

                                    isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, Switchback.VisualOperation.ShowOnly, cancellationToken);
                                    break;
                            }

                            // Shaded rendering is set on the copy only when some pass reports a
                            // visible item.
                            if (isAnyItemVisible)
                            {
                                overlayView.RenderStyle = ViewpointRenderStyle.Shaded;
                            }
                        }
                        catch (Exception e)
                        {
                            SLog.Write(e.ToString());
                        }

                        // Second check, before the viewpoint is overwritten.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return new Switchback.PlainResponse { Result = Switchback.Result.Cancelled };
                        }

                        currentDocument.CurrentViewpoint.CopyFrom(overlayView);
                        docTransaction.Commit();

                        // Section cuts run after the commit, still inside the using block.
                        using (new ralveto.Utils.LogStopwatch("On SectionsExecute:"))
                        {
                            ViewPoints.SectionsExecute(request.CommonArgs.SectionCuts);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions anywhere in the handler, such as no active document, are logged
                    // and the method still returns Success.
                    SLog.Write(e.ToString());
                }
            }

            return new Switchback.PlainResponse { Result = Switchback.Result.Success };
        }

        /// <summary>
        /// Shows an issue. Without a camera in the request, sheet, visibility and viewpoint are
        /// left alone and only the commit and section cuts run. With one it selects the 3D sheet,
        /// checks for cancellation, then makes every item visible before applying operations to a
        /// copy of the viewpoint.
        /// </summary>
        public Switchback.PlainResponse FromIssue(Switchback.From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:"))
            {
                try
                {
                    CancellationToken cancellationToken = StartNewOperation();

                    Document currentDocument = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    NavisworksApiWrapper.ResetTool(currentDocument.Tool);

                    using (Transaction docTransaction = new Transaction(currentDocument, "FromIssue"))
                    {
                        if (request.CommonArgs.Camera != null)
                        {
                            if (!NavisworksApiWrapper.Select3dSheet(cancellationToken))
                            {
                                return new Switchback.PlainResponse
                                {
                                    Result = Switchback.Result.Error,
                                    ErrorMessage = "3d sheet is not found"
                                };
                            }

                            if (cancellationToken.IsCancellationRequested)
                            {
                                return new Switchback.PlainResponse { Result = Switchback.Result.Cancelled };
                            }

                            // Here the copy is taken after the sheet switch.
                            Viewpoint overlayView = currentDocument.CurrentViewpoint.Value.CreateCopy();
                            NavisworksApiWrapper.ApplyCamera(overlayView, request.CommonArgs.Camera);


                            try
                            {
                                // Every item is made visible first, whatever the operation.
                                NavisworksApiWrapper.UnhideAllItems();

                                bool isAnyItemVisible = false;
                                // ShowOnly is not applied in this pass because the pass below
                                // performs it anyway.
                                if (request.VisualOperation != Switchback.VisualOperation.ShowOnly)
                                {
                                    // Apply visual operation to selected model item(s)
                                    isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, request.VisualOperation, cancellationToken);
                                }

                                // Show selected model item(s)
                                isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, Switchback.VisualOperation.ShowOnly, cancellationToken);

                                if (isAnyItemVisible)
                                {
                                    overlayView.RenderStyle = ViewpointRenderStyle.Shaded;
                                }
                            }
                            catch (Exception e)
                            {
                                SLog.Write(e.ToString());
                            }

                            if (cancellationToken.IsCancellationRequested)
                            {
                                return new Switchback.PlainResponse { Result = Switchback.Result.Cancelled };
                            }

                            currentDocument.CurrentViewpoint.CopyFrom(overlayView);
                        }

                        // Commit also runs when no camera was given.
                        docTransaction.Commit();

                        using (new ralveto.Utils.LogStopwatch("On SectionsExecute:"))
                        {
                            ViewPoints.SectionsExecute(request.CommonArgs.SectionCuts);
                        }
                    }
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    // Continue, no need to terminate process
                }
            }

            return new Switchback.PlainResponse { Result = Switchback.Result.Success };
        }

        /// <summary>
        /// Shows a clash. The sheet switch and camera happen only when a camera is given, but
        /// visibility changes and the viewpoint write-back run in both cases. Only IsolateClashed
        /// and IsolateAllModels get their own pass before Selected is shown.
        /// </summary>
        public Switchback.PlainResponse FromClash(Switchback.FromClash_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromClash switchback:"))
            {
                try
                {
                    CancellationToken cancellationToken = StartNewOperation();

                    Document currentDocument = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    NavisworksApiWrapper.ResetTool(currentDocument.Tool);

                    using (Transaction docTransaction = new Transaction(currentDocument, "View marker"))
                    {
                        Viewpoint overlayView = currentDocument.CurrentViewpoint.Value.CreateCopy();

                        // Without a camera the sheet is not checked and the copy keeps the current
                        // camera.
                        if (request.CommonArgs.Camera != null)
                        {
                            if (!NavisworksApiWrapper.Select3dSheet(cancellationToken))
                            {
                                return new Switchback.PlainResponse
                                {
                                    Result = Switchback.Result.Error,
                                    ErrorMessage = "3d sheet was not found"
                                };
                            }

                            NavisworksApiWrapper.ApplyCamera(overlayView, request.CommonArgs.Camera);
                        }

                        try
                        {
                            NavisworksApiWrapper.UnhideAllItems();

                            bool isAnyItemVisible = false;
                            if (request.VisualOperation == Switchback.VisualOperation.IsolateClashed ||
                                request.VisualOperation == Switchback.VisualOperation.IsolateAllModels)
                            {
                                isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, request.VisualOperation, cancellationToken);
                            }

                            // Show selected model item(s)
                            isAnyItemVisible |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, Switchback.VisualOperation.ShowOnly, cancellationToken);

                            if (isAnyItemVisible)
                            {
                                overlayView.RenderStyle = ViewpointRenderStyle.Shaded;
                            }
                        }
                        catch (Exception e)
                        {
                            SLog.Write(e.ToString());
                        }

                        // The single cancellation check, after visibility changes and before the
                        // viewpoint is overwritten.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return new Switchback.PlainResponse { Result = Switchback.Result.Cancelled };
                        }

                        currentDocument.CurrentViewpoint.CopyFrom(overlayView);
                        docTransaction.Commit();

                        using (new ralveto.Utils.LogStopwatch("On SectionsExecute:"))
                        {
                            ViewPoints.SectionsExecute(request.CommonArgs.SectionCuts);
                        }
                    }
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                }
            }

            return new Switchback.PlainResponse { Result = Switchback.Result.Success };
        }

        /// <summary>
        /// Activates the sheet the request names, inside a transaction, and always returns Success;
        /// a null sheet leaves the document unchanged.
        /// </summary>
        public Switchback.PlainResponse From2d(Switchback.From2d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From2d switchback :"))
            {
                try
                {
                    CancellationToken cancellationToken = StartNewOperation();

                    Document currentDocument = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    NavisworksApiWrapper.ResetTool(currentDocument.Tool);

                    if (request.Sheet != null)
                    {
                        using (Transaction docTransaction = new Transaction(Autodesk.Navisworks.Api.Application.ActiveDocument, "From2d"))
                        {
                            DocumentInfo documentInfo = currentDocument.DocumentInfo;

                            using (new ralveto.Utils.LogStopwatch("On searching SheetInfo (for sheets):"))
                            {
                                // Scans saved items in order and activates the first matching
                                // sheet; cancellation stops the scan but the transaction is still
                                // committed.
                                foreach (SavedItem item in documentInfo.Children)
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    if (item is SheetInfo sheetInfo)
                                    {
                                        // Both sides of the guid and id tests are lower-cased, so
                                        // letter case never blocks those matches.
                                        var guid = sheetInfo.Guid.ToString().ToLower();
                                        var id = sheetInfo.Id.ToLower();
                                        // Three tests: the request guid contains the sheet Guid,
                                        // the sheet Id contains the first 36 characters of the
                                        // request guid (the length of a hyphenated GUID string),
                                        // or the display name equals Sheet: with number and name,
                                        // so number A101 and name Plan match Sheet: A101 - Plan.
                                        if (request.Sheet.guid.ToLower().Contains(guid) ||
                                            id.Contains(request.Sheet.guid.Substring(0, 36).ToLower()) ||
                                            sheetInfo.DisplayName == ("Sheet: " + request.Sheet.number + " - " + request.Sheet.name))
                                        {
                                            currentDocument.SetActiveSheet(sheetInfo.Id);
                                            break;
                                        }
                                    }
                                }
                            }
                            // Committed even when no sheet matched.
                            docTransaction.Commit();
                        }
                    }
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                }
            }

            return new Switchback.PlainResponse { Result = Switchback.Result.Success };
        }
    }
}
